/*
 * Drives AccountSessionManager against a FleetHost test server through three account flows:
 * browser sign-in with restore and sign-out, enrollment-code redemption, and restore while the
 * server is gone or does not know the session. Every test builds its managers through one helper
 * over a shared data directory, so a later manager reads the session.json that an earlier one
 * wrote. The helper's drain callback logs whether session.json still exists when it runs, which
 * lets a test check that draining comes before a session is replaced.
 */
using System.Net;
using System.Net.Http.Json;
using BRIRARO.Connector.Application.Accounts;
using BRIRARO.Connector.Platform;

namespace Tests.Application;

public class AccountTests
{
    /// <summary>
    /// Points the api/ and account/ paths at one fleet base URL; the returned log gains one entry
    /// per drain callback, holding whether session.json existed at that moment.
    /// </summary>
    private static (AccountSessionManager Manager, ConnectorApiClient Api, List<string> Log) Manager(HttpClient http, Uri fleet, string dataDir)
    {
        var endpoints = new ConnectorEndpoints(new Uri(fleet, "api/"), new Uri(fleet, "account/"), fleet);
        var api = new ConnectorApiClient(http, endpoints.Api, endpoints.Account);
        var log = new List<string>();
        var store = new SessionStore(dataDir);
        var manager = new AccountSessionManager(new TbAccountSignIn(http, api, new BrowserAuthorization(null)), api, store, _ =>
        {
            // The worker is drained while the old session still exists.
            log.Add("drain:" + File.Exists(Path.Combine(dataDir, "session.json")));
            return Task.CompletedTask;
        });
        return (manager, api, log);
    }

    [Fact]
    public async Task BrowserSignInRestoresAndSignsOut()
    {
        await using var fleet = new FleetHost();
        using var dir = new TempDir();
        using var http = new HttpClient();
        // The shell hands the URL to the stand-in browser, which follows the sign-in back to the callback.
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(FleetHost.Repo, "stubs", "browser"));
        var (manager, api, log) = Manager(http, fleet.Base, dir.Path);
        await manager.SignInAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30));
        var session = manager.Session!;
        Assert.Equal(("Mia Muster", fleet.Base + "v1"), (session.Account.Name, session.Account.Address.BaseUrl));
        // The session file must be readable and writable by its owner alone; any group or other
        // permission bit makes this equality fail.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(dir.Combine("session.json")));
        Assert.Equal(new ConnectorStats(0, 0), await api.StatsAsync(session, CancellationToken.None));

        // A second manager over the same directory starts empty and has to load the session from
        // disk, so a matching NodeId shows that the file round-trips.
        var (restored, _, _) = Manager(http, fleet.Base, dir.Path);
        await restored.RestoreAsync(CancellationToken.None);
        Assert.Equal(session.NodeId, restored.Session!.NodeId);

        await restored.SignOutAsync(CancellationToken.None);
        Assert.Null(restored.Session);
        Assert.False(File.Exists(dir.Combine("session.json")));
    }

    [Fact]
    public async Task CodeRedemptionTakesOnlyIssuedCodesOnce()
    {
        await using var fleet = new FleetHost();
        using var dir = new TempDir();
        using var http = new HttpClient();
        var (manager, _, log) = Manager(http, fleet.Base, dir.Path);
        var issued = await (await http.PostAsync(new Uri(fleet.Base, "account/enroll-code"), null)).Content.ReadFromJsonAsync<Dictionary<string, string>>();
        // The code is padded with spaces and lower-cased, so this passes only if redemption trims
        // the input and ignores case.
        await manager.RedeemAsync(" " + issued!["code"].ToLowerInvariant() + " ", CancellationToken.None);
        Assert.NotNull(manager.Session);
        // Redeeming the same code again is refused with this message, even though the first
        // redemption used a different casing.
        var wrong = await Assert.ThrowsAsync<HttpRequestException>(() => manager.RedeemAsync(issued["code"], CancellationToken.None));
        Assert.Equal("Der Code ist ungültig oder schon eingelöst.", wrong.Message);

        // A second account replaces the first only after the worker has drained.
        var again = await (await http.PostAsync(new Uri(fleet.Base, "account/enroll-code"), null)).Content.ReadFromJsonAsync<Dictionary<string, string>>();
        await manager.RedeemAsync(again!["code"], CancellationToken.None);
        // Exactly one drain ran, and session.json still existed at that point: the first
        // redemption had no earlier session to drain, and the second drained before it replaced
        // the first.
        Assert.Equal(["drain:True"], log);
    }

    [Fact]
    public async Task RestoreKeepsASessionOnlyWhileTheServerIsAway()
    {
        using var dir = new TempDir();
        using var http = new HttpClient();
        ConnectorSession stored;
        await using (var fleet = new FleetHost())
        {
            var (manager, _, _) = Manager(http, fleet.Base, dir.Path);
            var issued = await (await http.PostAsync(new Uri(fleet.Base, "account/enroll-code"), null)).Content.ReadFromJsonAsync<Dictionary<string, string>>();
            await manager.RedeemAsync(issued!["code"], CancellationToken.None);
            stored = manager.Session!;
            // The server is gone: the stored session stays in use and the restore is retried later.
            await fleet.DisposeAsync();
            var (offline, _, _) = Manager(http, fleet.Base, dir.Path);
            await offline.RestoreAsync(CancellationToken.None);
            // RestorePending true means the manager kept the stored token and will try the restore
            // again later.
            Assert.Equal((stored.Token, true), (offline.Session?.Token, offline.RestorePending));
        }
        // Another server does not know the session: it is deleted.
        await using var other = new FleetHost();
        var (refused, _, _) = Manager(http, other.Base, dir.Path);
        await refused.RestoreAsync(CancellationToken.None);
        // A fresh FleetHost never issued this session, so its refusal clears both the session and
        // the pending flag.
        Assert.Equal((null, false), (refused.Session, refused.RestorePending));
        Assert.False(File.Exists(dir.Combine("session.json")));
    }
}
