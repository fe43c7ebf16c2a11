/*
 * Unit tests for node-side pieces that need no network: the idle gate that decides whether the
 * node takes jobs, parsing and summarising GPU probe rows, small JSON state stores, the background
 * telemetry sampler, the watchdog rule evaluator, and model provisioning against an in-memory file
 * server. Each test builds its object directly, feeds fixed inputs and asserts the decision or the
 * files left behind, with TempDir holding whatever a test writes. The sampler test pairs a
 * counting hardware source with a hand-driven clock, so it can tell a fresh probe from a cached
 * answer.
 */
using LLMProxy2.Abstractions;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace Tests.LLMProxy2;

public class NodeTests
{
    [Fact]
    public void IdleGateAdmitsOnlyWhatTheModeAllows()
    {
        // In On mode with 600 as the third argument the gate accepts and reports ReadyIdle. In
        // Auto the second argument is weighed against that 600: 700 with one job accepts as
        // AcceptingJob, 30 pauses as UserActive, and NaN pauses as IdleUnavailable.
        var gate = new IdleGate();
        Assert.Equal(new GateDecision(true, GateState.ReadyIdle, true, PauseReason.None), gate.Evaluate(ProvideMode.On, 0, 600, 0, true, false));
        Assert.Equal(GateState.AcceptingJob, gate.Evaluate(ProvideMode.Auto, 700, 600, 1, true, false).State);
        Assert.Equal(PauseReason.UserActive, gate.Evaluate(ProvideMode.Auto, 30, 600, 0, true, false).Reason);
        Assert.Equal(PauseReason.IdleUnavailable, gate.Evaluate(ProvideMode.Auto, double.NaN, 600, 0, true, false).Reason);
        // A true sixth flag pauses with ExternalLoad even in On mode. A false fifth argument with
        // two jobs gives Problem, yet still lets accepted work finish.
        Assert.Equal(PauseReason.ExternalLoad, gate.Evaluate(ProvideMode.On, 0, 600, 0, true, true).Reason);
        Assert.Equal((GateState.Problem, true), (gate.Evaluate(ProvideMode.On, 0, 600, 2, false, false) is var d ? (d.State, d.FinishAcceptedWork) : default));
        // Off refuses new jobs, and the optional TimeSpan decides whether accepted work may still
        // finish: after 5 minutes it may, after 20 it may not.
        var off = gate.Evaluate(ProvideMode.Off, 0, 600, 0, true, false, TimeSpan.FromMinutes(5));
        Assert.Equal((false, true, PauseReason.Disabled), (off.AcceptNewJobs, off.FinishAcceptedWork, off.Reason));
        Assert.False(gate.Evaluate(ProvideMode.Off, 0, 600, 0, true, false, TimeSpan.FromMinutes(20)).FinishAcceptedWork);
        // A negative third argument throws rather than being read as zero.
        Assert.Throws<ArgumentOutOfRangeException>(() => gate.Evaluate(ProvideMode.On, 0, -1, 0, true, false));
    }

    [Fact]
    public void BenchParsesNvidiaSmiAndSummarises()
    {
        // The first row has ten fields: max clock 2790 comes from the seventh, temperature 64 from
        // the eighth and total VRAM 12282 from the last. The second row has nine fields, so its
        // max clock stays 0 and its seventh field, 72, is read as the temperature. The trailing
        // blank lines add no entries.
        var gpus = HardwareBench.ParseSmiCsv("0, NVIDIA GeForce RTX 4070, 71, 180.5, 200, 2610, 2790, 64, 9400, 12282\n1, Display, 1, 10, 50, 300, 72, 100, 2048\n\n");
        Assert.Equal(2, gpus.Count);
        Assert.Equal(("NVIDIA GeForce RTX 4070", 2790.0, 64.0, 12282L), (gpus[0].Name, gpus[0].MaxClockMhz, gpus[0].TempC, gpus[0].VramTotalMb));
        Assert.Equal((0.0, 72.0), (gpus[1].MaxClockMhz, gpus[1].TempC));
        // The idle display adapter drops out of the summary.
        Assert.Equal([0], HardwareBench.Summarize([gpus]).Select(g => g.Index));
    }

    [Fact]
    public void SmallStoresRememberStateOnDisk()
    {
        using var dir = new TempDir();
        // The store path lies in a folder that does not exist yet. Load returns null both when
        // there is no file and for malformed JSON such as "{", and Clear deletes the file.
        var updates = new AutoUpdateStateStore(dir.Combine("state", "update.json"));
        Assert.Null(updates.Load());
        updates.Save(new AutoUpdateState { Version = "1.2.0", DownloadUrl = "https://downloads.example/a.zip" });
        Assert.Equal("1.2.0", updates.Load()!.Version);
        File.WriteAllText(dir.Combine("state", "update.json"), "{");
        Assert.Null(updates.Load());
        updates.Clear();
        Assert.False(File.Exists(dir.Combine("state", "update.json")));

        // Admin state is kept under the given folder, so a new instance sees what an earlier one
        // saved.
        var admin = new AdminSessionService(dir.Path);
        Assert.False(admin.IsAdmin());
        admin.Save(true);
        Assert.True(new AdminSessionService(dir.Path).IsAdmin());
        admin.Save(false);
        Assert.False(admin.IsAdmin());
    }

    /// <summary>
    /// Calls is counted with Interlocked because the sampler probes on a background thread while
    /// the test reads the field.
    /// </summary>
    private sealed class CountingSource : IHardwareInfo
    {
        public int Calls;
        public HostTelemetry Sample() { Interlocked.Increment(ref Calls); return new HostTelemetry { Name = "probe", CpuAvailable = true, CpuPercent = 12 }; }
    }

    /// <summary>
    /// Time moves only when the test sets Now, so the sampler's interval can be crossed without
    /// waiting.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task SamplerProbesInTheBackgroundAtMostOncePerInterval()
    {
        var source = new CountingSource();
        var clock = new ManualClock();
        var sampler = new TelemetrySampler(source, TimeSpan.FromSeconds(2), clock);
        // RunContinuationsAsynchronously keeps the awaiting test body from running inline inside
        // the sampler's Updated event.
        var updated = new TaskCompletionSource<HostTelemetry>(TaskCreationOptions.RunContinuationsAsynchronously);
        sampler.Updated += t => updated.TrySetResult(t);
        // The first call answers at once with the name-only stand-by sample.
        Assert.Null(sampler.Sample().SampledAtUtc);
        // Waits up to 5 s for the background probe. Its timestamp must equal the manual clock, and
        // later Sample calls return its CPU value of 12.
        var fresh = await updated.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((clock.Now, 12.0), (fresh.SampledAtUtc, sampler.Sample().CpuPercent));
        // Inside the 2 s interval a further Sample is answered from the cached sample, so the
        // source has still been probed only once.
        sampler.Sample();
        Assert.Equal(1, source.Calls);
        // Moving the clock 3 s past the 2 s interval makes the next Sample start a new probe. The
        // loop polls up to 500 × 10 ms for the second call.
        clock.Now = clock.Now.AddSeconds(3);
        sampler.Sample();
        for (var i = 0; i < 500 && source.Calls < 2; i++) await Task.Delay(10);
        Assert.Equal(2, source.Calls);
    }

    [Fact]
    public void WatchdogRulesHoldOnlyForRequiredFailures()
    {
        // Disk and GPU temperature are required rules and RAM is not. In the first snapshot, disk
        // 50 against 10 and GPU 70 against 90 pass, while RAM 2 against 4 fails only as a warning,
        // so work passes through with a warning summary. In the second, disk 3 fails a required
        // rule and holds the node, RAM 8 passes, and the missing GPU reading counts as Unknown.
        var settings = new WatchdogSettings
        {
            Enabled = true,
            Disk = new() { Enabled = true, Required = true, Threshold = 10 },
            Ram = new() { Enabled = true, Required = false, Threshold = 4 },
            GpuTemp = new() { Enabled = true, Required = true, Threshold = 90 },
        };
        var fine = WatchdogEvaluator.Evaluate(settings, new WatchdogSnapshot { DiskFreeGb = 50, RamFreeGb = 2, GpuMaxTempC = 70 });
        Assert.True(fine.Passthrough && fine.HasWarnings);
        Assert.StartsWith("läuft mit Warnung: ", fine.Summary);
        var full = WatchdogEvaluator.Evaluate(settings, new WatchdogSnapshot { DiskFreeGb = 3, RamFreeGb = 8, GpuMaxTempC = null });
        Assert.False(full.Passthrough);
        Assert.StartsWith("hält an: ", full.PauseReason);
        // An unmeasured temperature is shown as unknown, never as a silent pass.
        Assert.Single(full.Conditions, c => c.Status == WatchdogStatus.Unknown);
        // With the watchdog disabled, even the failing disk value of 3 passes through.
        settings.Enabled = false;
        Assert.True(WatchdogEvaluator.Evaluate(settings, new WatchdogSnapshot { DiskFreeGb = 3 }).Passthrough);
    }
}

public class ProvisioningTests
{
    /// <summary>
    /// The URL, size and hash are all taken from the bytes, so by default the manifest matches what
    /// FileServer serves at that URL.
    /// </summary>
    private static ManifestModel Model(string id, string format, byte[] data, string? target = null, List<string>? expect = null, string? extractTo = null) => new()
    {
        Id = id, Format = format, Url = "https://models.example/" + id, SizeBytes = data.Length, Sha256 = FileServer.Sha256(data),
        Target = target, ExpectFiles = expect, ExtractTo = extractTo,
    };

    [Fact]
    public async Task ModelsAreDownloadedVerifiedAndPlaced()
    {
        using var dir = new TempDir();
        // FileServer is the HttpClient's handler, so every download is answered from its Files
        // dictionary, keyed by URL.
        var server = new FileServer();
        using var http = new HttpClient(server);
        var service = new ModelProvisioningService(http);
        var models = dir.Combine("models");

        var gguf = "GGUF-weights"u8.ToArray();
        // A gguf is placed at models/<Target>. IsPresent then holds, and a second run returns
        // Skipped instead of downloading again.
        var single = Model("tiny", "gguf", gguf, target: "pub/tiny.gguf");
        server.Files[single.Url] = gguf;
        Assert.Equal(ProvisionOutcome.Installed, (await service.ProvisionAsync(single, models, dir.Combine("tmp"), null, CancellationToken.None)).Outcome);
        Assert.Equal(gguf, File.ReadAllBytes(Path.Combine(models, "pub", "tiny.gguf")));
        Assert.True(ModelProvisioningService.IsPresent(single, models));
        Assert.Equal(ProvisionOutcome.Skipped, (await service.ProvisionAsync(single, models, dir.Combine("tmp"), null, CancellationToken.None)).Outcome);

        // A zip is extracted under ExtractTo, and ExpectFiles lists the resulting paths relative
        // to the models folder.
        var zipPath = Packages.WriteZip(dir.Combine("v.zip"), new() { ["model.gguf"] = [1, 2], ["mmproj.gguf"] = [3] });
        var zipBytes = File.ReadAllBytes(zipPath);
        var vision = Model("vision", "zip", zipBytes, expect: ["v/model.gguf", "v/mmproj.gguf"], extractTo: "v");
        server.Files[vision.Url] = zipBytes;
        Assert.Equal(ProvisionOutcome.Installed, (await service.ProvisionAsync(vision, models, dir.Combine("tmp"), null, CancellationToken.None)).Outcome);
        Assert.Equal([3], File.ReadAllBytes(Path.Combine(models, "v", "mmproj.gguf")));

        // A tampered download is removed and never placed.
        var tampered = Model("bad", "gguf", gguf, target: "bad.gguf");
        tampered.Sha256 = new string('0', 64);
        server.Files[tampered.Url] = gguf;
        var failed = await service.ProvisionAsync(tampered, models, dir.Combine("tmp"), null, CancellationToken.None);
        Assert.Equal(ProvisionOutcome.Failed, failed.Outcome);
        Assert.StartsWith("sha256-Prüfung fehlgeschlagen", failed.Message);
        // Both folders are checked, so a download left behind in tmp would also fail this test.
        Assert.False(File.Exists(Path.Combine(models, "bad.gguf")) || File.Exists(dir.Combine("tmp", "bad.gguf")));

        // An id holding a parent-folder segment fails, and an unknown format such as tar fails
        // with its own catalogue message.
        Assert.Equal(ProvisionOutcome.Failed, (await service.ProvisionAsync(Model("../x", "gguf", gguf, target: "x"), models, dir.Combine("tmp"), null, CancellationToken.None)).Outcome);
        Assert.Equal("Unbekanntes Modellformat im Katalog.", (await service.ProvisionAsync(Model("x", "tar", gguf, target: "x"), models, dir.Combine("tmp"), null, CancellationToken.None)).Message);
    }
}
