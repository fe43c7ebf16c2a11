/*
 * Tests the update path. First, the feed check and a resumable download are run against an
 * in-memory file server. Next come staging of portable and Windows packages and the portable
 * transaction: the install folder is swapped, the new version must confirm it started, and
 * otherwise it is rolled back. Last, the system host's wait for the old process is covered.
 * FakeHost and FakeProcess replace real process start and stop, so a whole transaction runs inside
 * the test, and confirmation is simply the ready file that the fake host writes.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BRIRARO.Connector.Application.Updates;
using BRIRARO.Connector.Platform.Updates;

namespace Tests.Platform;

public class UpdateTests
{
    private static readonly Uri Feed = new("https://downloads.example/connector/feed.json");

    /// <summary>
    /// Builds a feed with one platform entry whose package URL is relative. The default sha is
    /// empty, so callers pass a real hash whenever the feed should be accepted.
    /// </summary>
    private static string FeedJson(string version, string product = "briraro-connector", string platform = "linux-x64", string sha = "", long size = 10) =>
        "{\"product\":\"" + product + "\",\"version\":\"" + version + "\",\"platforms\":{\"" + platform +
        "\":{\"update\":{\"url\":\"pkg/c.zip\",\"file\":\"c.zip\",\"sha256\":\"" + sha + "\",\"sizeBytes\":" + size + "}}}}";

    [Fact]
    public async Task ClientChecksTheFeedAndDownloadsWithResume()
    {
        var package = Encoding.UTF8.GetBytes("0123456789abcdefghij");
        var sha = FileServer.Sha256(package);
        var server = new FileServer();
        var client = new ConnectorUpdateClient(new HttpClient(server));
        var current = new Version(0, 4, 1);

        server.Files[Feed.AbsoluteUri] = Encoding.UTF8.GetBytes(FeedJson("0.4.2", sha: sha, size: package.Length));
        var update = await client.CheckAsync(Feed, current, "linux-x64", CancellationToken.None);
        // The relative pkg/c.zip is resolved against the feed URL, giving the package address
        // under the feed's folder.
        Assert.Equal((new Version(0, 4, 2), "https://downloads.example/connector/pkg/c.zip"), (update!.Version, update.Package.Url.AbsoluteUri));
        // The feed lists only linux-x64, so another platform gets no update rather than an error.
        Assert.Null(await client.CheckAsync(Feed, current, "windows-x64", CancellationToken.None));

        server.Files[Feed.AbsoluteUri] = Encoding.UTF8.GetBytes(FeedJson("0.4.1", sha: sha));
        // A feed version equal to the current 0.4.1 is not an update.
        Assert.Null(await client.CheckAsync(Feed, current, "linux-x64", CancellationToken.None));
        // Each feed offers the newer 0.5, so the InvalidDataException comes from its faults alone:
        // a foreign product, a hash that is not 64 characters, and a size of zero.
        foreach (var bad in new[] { FeedJson("0.5", product: "other", sha: sha), FeedJson("0.5", sha: "abc"), FeedJson("0.5", sha: sha, size: 0) })
        {
            server.Files[Feed.AbsoluteUri] = Encoding.UTF8.GetBytes(bad);
            await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync(Feed, current, "linux-x64", CancellationToken.None));
        }
        // A feed fetched over plain http is refused as well.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync(new Uri("http://downloads.example/feed.json"), current, "linux-x64", CancellationToken.None));

        // Half the package is already there from an earlier run: only the rest is fetched.
        using var dir = new TempDir();
        server.Files[update.Package.Url.AbsoluteUri] = package;
        var partial = dir.Combine("c.zip.partial");
        File.WriteAllBytes(partial, package[..8]);
        // The source record matches the package's URL, size 20 and hash. This is what lets
        // DownloadAsync keep the eight bytes already on disk.
        File.WriteAllText(partial + ".source.json", "{\"Url\":\"" + update.Package.Url.AbsoluteUri + "\",\"Size\":20,\"Hash\":\"" + sha + "\"}");
        server.Requests.Clear();
        var path = await client.DownloadAsync(update, dir.Path, null, CancellationToken.None);
        Assert.Equal(package, File.ReadAllBytes(path));
        // Exactly one request was sent, and it asked for the bytes from offset 8 on.
        Assert.Equal(8, server.Requests.Single().Headers.Range!.Ranges.Single().From);
        // After verification the hash is written beside the package as a .sha256 file.
        Assert.Equal(sha, File.ReadAllText(path + ".sha256"));

        // VerifyAsync is given a hash that differs from the file's content and must reject it.
        await Assert.ThrowsAsync<InvalidDataException>(() => ConnectorUpdateClient.VerifyAsync(path, new string('0', 64), CancellationToken.None));
    }

    /// <summary>
    /// The plan needs its id and install directory before Sibling can name the stage, backup and
    /// helper folders, so it is built first and then completed with a with expression. A fresh id
    /// per call keeps several plans in the same folder apart.
    /// </summary>
    private static PortableUpdatePlan Plan(TempDir dir, string install)
    {
        var id = Guid.NewGuid().ToString("N");
        var plan = new PortableUpdatePlan(id, "linux-x64", 4242, DateTime.UtcNow.Ticks, install, "", "", "");
        return plan with
        {
            StageDirectory = PortableUpdateTransaction.Sibling(plan, "stage"),
            BackupDirectory = PortableUpdateTransaction.Sibling(plan, "backup"),
            HelperDirectory = PortableUpdateTransaction.Sibling(plan, "helper"),
        };
    }

    [Fact]
    public async Task PortableUpdateIsStagedSwappedAndRolledBack()
    {
        using var dir = new TempDir();
        var data = dir.Combine("data");
        var install = dir.Combine("apps", "connector");
        Packages.WriteFolder(install, Packages.PortableFiles("0.4.1"));

        // The package is checked against its sidecar hash and unpacked with the executable bit.
        var plan = Plan(dir, install);
        var zip = Packages.WriteZip(dir.Combine("c.zip"), Packages.PortableFiles("0.4.2"));
        // Staging reads the version from the unpacked package, and the check below shows that the
        // executable kept its user execute bit.
        var staged = await PortableUpdatePackageStager.StageAsync(zip, plan.StageDirectory, "linux-x64", CancellationToken.None);
        Assert.Equal(new Version(0, 4, 2), staged.Version);
        Assert.True((File.GetUnixFileMode(Path.Combine(plan.StageDirectory, "BRIRARO.Connector")) & UnixFileMode.UserExecute) != 0);

        var confirming = new FakeHost(confirm: true);
        // The confirming host writes the ready file as soon as the new executable is started, so
        // the swap is kept.
        var applied = await PortableUpdateTransaction.RunAsync(plan, data, confirming, Fast);
        Assert.True(applied.Applied);
        Assert.Contains("\"0.4.2\"", File.ReadAllText(Path.Combine(install, "briraro-package.json")));
        // The new version is started with a ready path named after the plan id, so confirmations
        // from different attempts cannot be mixed up.
        Assert.EndsWith("ready-" + plan.Id + ".txt", confirming.Started.Single().Ready);

        // A version that never confirms is moved aside and the old one starts again.
        var second = Plan(dir, install);
        await PortableUpdatePackageStager.StageAsync(Packages.WriteZip(dir.Combine("d.zip"), Packages.PortableFiles("0.4.3")), second.StageDirectory, "linux-x64", CancellationToken.None);
        var silent = new FakeHost(confirm: false);
        // The silent host never writes the ready file. After the one-second ReadyTimeout the new
        // folder is moved to the failed sibling, the backup is put back, and the old version is
        // started again.
        var result = await PortableUpdateTransaction.RunAsync(second, data, silent, Fast);
        Assert.Equal((false, true, true), (result.Applied, result.RolledBack, result.Restarted));
        Assert.Contains("\"0.4.2\"", File.ReadAllText(Path.Combine(install, "briraro-package.json")));
        // The restart of the old version is given no ready path, since nothing waits for its
        // confirmation.
        Assert.Null(silent.Started.Last().Ready);
        Assert.True(Directory.Exists(PortableUpdateTransaction.Sibling(second, "failed")));

        // Not newer, or corrupted: refused before anything moves.
        var same = Plan(dir, install);
        // The 0.9 package carries a hash sidecar that does not match it. It is refused during
        // staging, and the stage folder is never created.
        await Assert.ThrowsAsync<InvalidDataException>(() => PortableUpdatePackageStager.StageAsync(WithWrongHash(Packages.WriteZip(dir.Combine("e.zip"), Packages.PortableFiles("0.9"))), same.StageDirectory, "linux-x64", CancellationToken.None));
        Assert.False(Directory.Exists(same.StageDirectory));
    }

    private static string WithWrongHash(string zip)
    {
        File.WriteAllText(zip + ".sha256", new string('a', 64));
        return zip;
    }

    /// <summary>
    /// Short waits keep the unconfirmed case to about one second of ready timeout, checked every 20
    /// ms.
    /// </summary>
    private static readonly PortableUpdateTiming Fast = new() { ReadyTimeout = TimeSpan.FromSeconds(1), PollInterval = TimeSpan.FromMilliseconds(20) };

    /// <summary>
    /// Records each start with its ready path, and writes the ready file only when confirm is set
    /// and a path was given. Waiting for the old process returns at once.
    /// </summary>
    private sealed class FakeHost(bool confirm) : IPortableUpdateHost
    {
        public List<(string Executable, string? Ready)> Started { get; } = new();
        public Task WaitForOldProcessAsync(int processId, long processStartUtcTicks, TimeSpan timeout, CancellationToken ct) => Task.CompletedTask;
        public IPortableUpdateProcess Start(string executable, string? readyPath)
        {
            Started.Add((executable, readyPath));
            if (confirm && readyPath is not null) File.WriteAllText(readyPath, "ready");
            return new FakeProcess();
        }
    }

    /// <summary>
    /// StopAsync marks the process as exited and reports success without any real process behind
    /// it.
    /// </summary>
    private sealed class FakeProcess : IPortableUpdateProcess
    {
        public bool HasExited { get; private set; }
        public Task<bool> StopAsync(CancellationToken ct) { HasExited = true; return Task.FromResult(true); }
        public void Dispose() { }
    }

    [Fact]
    public async Task HelperWaitsForTheOldConnectorToExit()
    {
        // The helper reads the old process's start time itself; both readings differ slightly.
        using var old = Process.Start("sleep", "1");
        // The extra 3000 ticks (0.3 ms) imitate the small gap between two readings of the same
        // start time, which the helper must still accept as a match.
        var ticks = old.StartTime.ToUniversalTime().Ticks + 3000;
        // The host type is a non-public nested type, so it is reached by reflection and created
        // through its parameterless constructor.
        var hostType = typeof(PortableUpdateApplier).GetNestedType("SystemPortableUpdateHost", BindingFlags.NonPublic)!;
        var host = (IPortableUpdateHost)Activator.CreateInstance(hostType)!;
        // The wait must end once sleep exits after about a second, well inside the ten-second
        // timeout.
        await host.WaitForOldProcessAsync(old.Id, ticks, TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.True(old.HasExited);
        // Another process under the same id (start time far off) is not waited for.
        using var other = Process.Start("sleep", "5");
        var clock = Stopwatch.StartNew();
        // A start time a minute earlier than the real one marks this as a different process. The
        // wait must return within two seconds although sleep keeps running for five.
        await host.WaitForOldProcessAsync(other.Id, other.StartTime.ToUniversalTime().Ticks - TimeSpan.TicksPerMinute, TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(2));
        other.Kill();
    }

    [Fact]
    public async Task WindowsPackageIsStagedAndItsHelperShips()
    {
        using var dir = new TempDir();
        var files = new Dictionary<string, byte[]>
        {
            ["briraro-package.json"] = """{"product":"briraro-connector","platform":"windows-x64","version":"0.4.2"}"""u8.ToArray(),
            ["BRIRARO.Connector.exe"] = [0x4D, 0x5A],
        };
        await UpdatePackageStager.StageAsync(Packages.WriteZip(dir.Combine("w.zip"), files), dir.Combine("stage"), CancellationToken.None);
        Assert.True(File.Exists(dir.Combine("stage", "BRIRARO.Connector.exe")));

        // A package that also holds a file named unins000.exe is refused, and its stage folder is
        // removed or never created.
        files["unins000.exe"] = [1];
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackageStager.StageAsync(Packages.WriteZip(dir.Combine("u.zip"), files), dir.Combine("stage2"), CancellationToken.None));
        Assert.False(Directory.Exists(dir.Combine("stage2")));

        // The helper script ships as an embedded resource of the assembly holding
        // WindowsUpdateApplier. It must pass the --update-ready= argument on.
        using var helper = typeof(WindowsUpdateApplier).Assembly.GetManifestResourceStream("BRIRARO.Connector.Platform.Updates.apply-update.ps1");
        Assert.Contains("--update-ready=", new StreamReader(helper!).ReadToEnd());
    }

    [Fact]
    public async Task ApplierStagesTheUpdateBesideAHelperCopy()
    {
        using var dir = new TempDir();
        var install = dir.Combine("apps", "connector");
        Packages.WriteFolder(install, Packages.PortableFiles("0.4.1"));
        var zip = Packages.WriteZip(dir.Combine("c.zip"), Packages.PortableFiles("0.4.2"));
        // PrepareAsync stages the new package, copies the current payload into the helper folder,
        // and writes the plan as a JSON manifest.
        var prepared = await new PortableUpdateApplier(dir.Combine("data")).PrepareAsync(zip, install, "linux-x64", CancellationToken.None);

        // The helper runs from its own copy of the current payload, so it can replace the install folder.
        Assert.Equal(PortableUpdateTransaction.Sibling(prepared.Plan, "helper"), Path.GetDirectoryName(prepared.HelperExecutable));
        Assert.Contains("\"0.4.1\"", File.ReadAllText(Path.Combine(prepared.Plan.HelperDirectory, "briraro-package.json")));
        Assert.Contains("\"0.4.2\"", File.ReadAllText(Path.Combine(prepared.Plan.StageDirectory, "briraro-package.json")));
        var plan = System.Text.Json.JsonSerializer.Deserialize<PortableUpdatePlan>(File.ReadAllText(prepared.ManifestPath))!;
        // The manifest records the calling process's id and the install directory, which are what
        // the helper waits on and replaces.
        Assert.Equal((Environment.ProcessId, install), (plan.ProcessId, plan.InstallDirectory));

        // The same version again is no update; it leaves nothing beside the first attempt's stage and helper.
        var same = Packages.WriteZip(dir.Combine("d.zip"), Packages.PortableFiles("0.4.1"));
        await Assert.ThrowsAsync<InvalidDataException>(() => new PortableUpdateApplier(dir.Combine("data")).PrepareAsync(same, install, "linux-x64", CancellationToken.None));
        // The apps folder holds only the install folder plus the first attempt's stage and helper,
        // so the refused attempt left no folders of its own.
        Assert.Equal(3, Directory.GetDirectories(dir.Combine("apps")).Length);
    }
}
