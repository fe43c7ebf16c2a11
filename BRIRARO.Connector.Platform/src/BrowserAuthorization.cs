/*
 * Runs the loopback-redirect step of a browser sign-in. It listens on a free local port, passes
 * the matching redirect URI to the caller's builder and opens the resulting address in a browser.
 * It then answers incoming GET requests until one carries the expected state, and it returns that
 * request's code together with the redirect URI.
 */
using BRIRARO.Connector.Application.Accounts;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace BRIRARO.Connector.Platform;

public sealed class BrowserAuthorization : IDesktopAuthorization
{
    private readonly Func<Uri, Task>? _openBrowser;
    public BrowserAuthorization(Func<Uri, Task>? openBrowser = null) => _openBrowser = openBrowser;
    public async Task<AuthorizationCode> AuthorizeAsync(Func<string, Uri> createAuthorizationUri, string expectedState, CancellationToken ct)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caps the whole wait at five minutes on top of the caller's token; when it fires, the
        // pending accept or read throws OperationCanceledException to the caller.
        lifetime.CancelAfter(TimeSpan.FromMinutes(5));
        var innerCt = lifetime.Token;
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var redirectUri = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/callback";
        var authorizationUri = createAuthorizationUri(redirectUri);
        if (_openBrowser is not null) await _openBrowser(authorizationUri);
        else Process.Start(new ProcessStartInfo(authorizationUri.AbsoluteUri) { UseShellExecute = true });
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(innerCt);
            using var requestCt = CancellationTokenSource.CreateLinkedTokenSource(innerCt);
            // Each connection gets five seconds, so a client that never sends a request line
            // cannot stall the loop.
            requestCt.CancelAfter(TimeSpan.FromSeconds(5));
            // A per-request timeout, a broken connection or an unparseable target drops only that
            // client; cancelling the whole wait, or the rejection thrown below, leaves the loop.
            try
            {
                await using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                // Anything but a three-part GET with a target of at most 8192 characters, or a
                // target that is no URI, is dropped without a reply.
                var requestLine = await reader.ReadLineAsync(requestCt.Token);
                var parts = requestLine?.Split(' ');
                if (parts is not { Length: 3 } || parts[0] != "GET" || parts[1].Length > 8192) continue;
                // The request target is usually only a path and query, so it is resolved against
                // the redirect URI to get an absolute address.
                var target = new Uri(new Uri(redirectUri), parts[1]);
                var query = HttpUtility.ParseQueryString(target.Query);
                var isValid = target.AbsolutePath == "/callback" && query["state"] == expectedState;
                var code = query["code"];
                var error = query["error"];
                var body = isValid && !string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(error) ? "Angemeldet. Du kannst dieses Fenster schliessen und zum BRIRARO Connector zurückkehren." : "Diese Anmeldung konnte nicht übernommen werden. Kehre zum BRIRARO Connector zurück.";
                var bodyBytes = Encoding.UTF8.GetBytes(body);
                var header = Encoding.ASCII.GetBytes($"HTTP/1.1 {(isValid ? "200 OK" : "400 Bad Request")}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(header, requestCt.Token);
                await stream.WriteAsync(bodyBytes, requestCt.Token);
                // A wrong path or state gets a 400 and the wait goes on; a valid request with
                // neither code nor error also falls through to the next connection.
                if (!isValid) continue;
                if (!string.IsNullOrWhiteSpace(error)) throw new InvalidOperationException("Die Anmeldung wurde im Browser abgelehnt oder abgebrochen.");
                if (!string.IsNullOrWhiteSpace(code)) return new AuthorizationCode(code, redirectUri);
            }
            catch (OperationCanceledException) when (!innerCt.IsCancellationRequested) { }
            catch (IOException) { }
            catch (UriFormatException) { }
        }
    }
}
