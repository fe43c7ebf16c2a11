using System.Net;

namespace BRIRARO.Connector.Application.Accounts;

/// <summary>
/// Owns the session: restores it at start, signs in or redeems a code, signs out. Every change of
/// account first drains the worker through the function it is handed.
/// </summary>
public sealed class AccountSessionManager(TbAccountSignIn signIn, ConnectorApiClient api, SessionStore store,
    Func<CancellationToken, Task> stopWorker)
{
    public ConnectorSession? Session { get; private set; }

    /// <summary>Set while a stored session could not be checked for a passing reason (offline, server down).</summary>
    public bool RestorePending { get; private set; }

    /// <summary>
    /// Restores the stored session. A refused session is deleted; while the server cannot be
    /// reached the stored one stays in use and RestorePending asks for another try.
    /// </summary>
    public async Task RestoreAsync(CancellationToken ct)
    {
        var stored = store.Load();
        RestorePending = false;
        if (stored is null) { Session = null; return; }
        try
        {
            Session = await api.RestoreAsync(stored, ct);
            store.Save(Session);
        }
        catch (HttpRequestException error) when (error.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            store.Delete();
            Session = null;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            Session = stored;
            RestorePending = true;
        }
    }

    public async Task SignInAsync(CancellationToken ct) => await ReplaceAsync(await signIn.SignInAsync(ct), ct);

    public async Task RedeemAsync(string code, CancellationToken ct) => await ReplaceAsync(await api.RedeemAsync(code, ct), ct);

    public async Task SignOutAsync(CancellationToken ct)
    {
        await stopWorker(ct);
        store.Delete();
        Session = null;
        RestorePending = false;
    }

    private async Task ReplaceAsync(ConnectorSession session, CancellationToken ct)
    {
        if (Session is not null) await stopWorker(ct);
        store.Save(session);
        Session = session;
        RestorePending = false;
    }
}
