/*
 * Tests the platform services of the connector: the single-instance wake-up, autostart entries on
 * Linux, macOS and Windows, command-line quoting, the loopback browser sign-in, and the startup
 * log. The class sits in the "Serial" collection, so xUnit does not run it in parallel with other
 * tests of that collection. This matters because the last test changes XDG_DATA_HOME for the whole
 * process.
 */
using System.Diagnostics;
using System.Net;
using BRIRARO.Connector;
using BRIRARO.Connector.Platform;
using BRIRARO.Connector.Platform.Updates;

namespace Tests.Platform;

[Collection("Serial")]
public class PlatformTests
{
    [Fact]
    public async Task SecondInstanceWakesTheFirst()
    {
        using var dir = new TempDir();
        using var first = new ConnectorInstance(dir.Path);
        // RunContinuationsAsynchronously stops the awaiting test code from running inline on the
        // thread that raises OpenRequested.
        var woken = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        first.OpenRequested += () => woken.TrySetResult();
        using var second = new ConnectorInstance(dir.Path);
        // Both instances use the same directory, so the first one created claims the primary role
        // and the second does not.
        Assert.True(first.IsPrimary);
        Assert.False(second.IsPrimary);
        // ActivatePrimaryAsync returns true once the primary was reached. The five-second
        // WaitAsync turns a lost wake-up into a TimeoutException instead of a hung test.
        Assert.True(await second.ActivatePrimaryAsync());
        await woken.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void AutostartWritesQuotedEntriesPerPlatform()
    {
        using var dir = new TempDir();
        var linux = new ConnectorAutostart(AutostartPlatform.Linux, dir.Path);
        // The path contains a space and the arguments contain a percent sign, which are the two
        // cases the Exec line must escape.
        linux.Enable("/opt/BRIRARO Connector/BRIRARO.Connector", "--tray \"50% load\"");
        Assert.True(linux.IsEnabled());
        // The path is quoted because of its space, and the percent sign is doubled to %% as
        // desktop-entry Exec values require. The trailing newline shows that the key ends its
        // line.
        Assert.Contains("Exec=\"/opt/BRIRARO Connector/BRIRARO.Connector\" --tray \"50%% load\"\n", File.ReadAllText(linux.EntryPath!));
        linux.Disable();
        Assert.False(linux.IsEnabled() || File.Exists(linux.EntryPath));

        // A foreign file under the same name is neither claimed nor overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(linux.EntryPath)!);
        // This file was not written by Enable. IsEnabled ignores it, and Enable refuses with an
        // IOException rather than replacing it.
        File.WriteAllText(linux.EntryPath!, "[Desktop Entry]\nExec=other\n");
        Assert.False(linux.IsEnabled());
        Assert.Throws<IOException>(() => linux.Enable("/opt/c/BRIRARO.Connector", "--tray"));

        var mac = new ConnectorAutostart(AutostartPlatform.MacOS, dir.Path);
        mac.Enable("/Applications/BRIRARO.app/Contents/MacOS/BRIRARO.Connector", "--tray");
        // The macOS entry is only checked for its XML declaration, plus that IsEnabled recognises
        // it afterwards.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", File.ReadAllText(mac.EntryPath!));
        Assert.True(mac.IsEnabled());

        var registry = new MemoryRegistry();
        // Passing a registry object keeps the Windows case in memory, so the test runs the same
        // way on any host.
        var windows = new ConnectorAutostart(AutostartPlatform.Windows, dir.Path, registry: registry);
        windows.Enable(@"C:\Program Files\BRIRARO\BRIRARO.Connector.exe", "--tray");
        // The executable path is quoted because of its spaces, and the arguments follow unchanged.
        Assert.Equal("\"C:\\Program Files\\BRIRARO\\BRIRARO.Connector.exe\" --tray", registry.Value);
        Assert.True(windows.IsEnabled());
        windows.Disable();
        Assert.False(windows.IsEnabled());
    }

    /// <summary>
    /// Holds the single autostart command in a field: Read returns it, Write replaces it, and
    /// Delete sets it to null, which IsEnabled then reports as disabled.
    /// </summary>
    private sealed class MemoryRegistry : IConnectorAutostartRegistry
    {
        public string? Value;
        public string? Read() => Value;
        public void Write(string command) => Value = command;
        public void Delete() => Value = null;
    }

    [Fact]
    public void CommandLineQuotingRoundTrips()
    {
        // Each argument is a hard case for Windows quoting: a space, an embedded quote, a trailing
        // backslash before the closing quote, an empty argument, and backslashes followed by a
        // quote. Joining the quoted forms and parsing them back must return the same six strings.
        string[] args = ["plain", "with space", "quote\"inside", @"C:\path\", "", @"a\\""b"];
        var windows = string.Join(" ", args.Select(AutostartCommandLine.QuoteWindows));
        Assert.Equal(args, AutostartCommandLine.ParseArguments(windows));
        Assert.Equal("--tray", AutostartCommandLine.QuoteDesktop("--tray"));
        // A bare word stays unquoted. Traced: a\b$ becomes "a\\\\b\\$", with each backslash
        // written as four and the dollar sign preceded by two backslashes.
        Assert.Equal(@"""a\\\\b\\$""", AutostartCommandLine.QuoteDesktop(@"a\b$"));
    }

    [Fact]
    public async Task BrowserSignInTakesOnlyTheRightCallback()
    {
        using var http = new HttpClient();
        var state = "s-" + Guid.NewGuid().ToString("N");
        var pages = new List<(HttpStatusCode, string)>();
        // The opener callback plays the browser. It takes redirect_uri out of the authorize URL
        // and sends three requests in the background, so the opener returns at once while
        // AuthorizeAsync waits.
        var auth = new BrowserAuthorization(async uri =>
        {
            var redirect = Uri.UnescapeDataString(uri.Query.Split("redirect_uri=")[1]);
            _ = Task.Run(async () =>
            {
                // The requests arrive in order: a wrong path, a wrong state, then the right path
                // and state. Only the last may complete sign-in, and the first two must be
                // answered with 400.
                foreach (var target in new[] { "/elsewhere?state=" + state + "&code=x", "/callback?state=wrong&code=x", "/callback?state=" + state + "&code=c1" })
                {
                    var r = await http.GetAsync(new Uri(new Uri(redirect), target));
                    lock (pages) pages.Add((r.StatusCode, target));
                }
            });
            await Task.CompletedTask;
        });
        var code = await auth.AuthorizeAsync(r => new Uri("https://account.example/authorize?redirect_uri=" + Uri.EscapeDataString(r)), state, CancellationToken.None);
        Assert.Equal("c1", code.Code);
        // The code arrives before the background loop has recorded its last response, so the short
        // delay lets the list fill before it is counted.
        await Task.Delay(200);
        lock (pages) Assert.Equal(2, pages.Count(p => p.Item1 == HttpStatusCode.BadRequest));
        // The redirect URI is the IPv4 loopback address with a chosen port and the /callback path.
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/callback$", code.RedirectUri);

        Task<string>? page = null;
        var denied = new BrowserAuthorization(uri =>
        {
            var redirect = Uri.UnescapeDataString(uri.Query.Split("redirect_uri=")[1]);
            // This callback carries the right state and even a code, but also error=access_denied.
            // AuthorizeAsync must throw, and the page sent back must not contain the text checked
            // below.
            page = http.GetStringAsync(redirect + "?state=" + state + "&code=c2&error=access_denied");
            return Task.CompletedTask;
        });
        await Assert.ThrowsAsync<InvalidOperationException>(() => denied.AuthorizeAsync(r => new Uri("https://account.example/authorize?redirect_uri=" + Uri.EscapeDataString(r)), state, CancellationToken.None));
        Assert.DoesNotContain("Angemeldet", await page!);
    }

    [Fact]
    public void StartupDiagnosticsLogsInTheDataFolderAndNeverThrows()
    {
        using var dir = new TempDir();
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // DataDir is taken from XDG_DATA_HOME here, so the log lands in the temporary folder. The
        // previous value is restored in the finally block.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Path);
        try
        {
            // Four writes run at once on pool threads. The assertion below requires that none of
            // them throws and that none of their entries is lost.
            var done = Task.WhenAll(Enumerable.Range(0, 4).Select(i => Task.Run(() => StartupDiagnostics.Write(new InvalidOperationException("Fehler " + i)))));
            done.Wait();
            var log = File.ReadAllText(new ConnectorPaths().DataDir + "/startup.log");
            // Splitting on the marker text yields one more piece than there are occurrences, hence
            // the minus one.
            Assert.Equal(4, log.Split("InvalidOperationException: Fehler").Length - 1);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
    }
}
