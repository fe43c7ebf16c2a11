using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BRIRARO.Connector.Application.Accounts;

/// <summary>The account server's calls; every answer that is not a success throws.</summary>
public sealed class ConnectorApiClient(HttpClient http, Uri api, Uri account)
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The page where the user signs in; it returns to the redirect URI with the code and the state.</summary>
    public Uri AuthorizeUri(string redirectUri, string state) =>
        new(account, $"authorize?state={Uri.EscapeDataString(state)}&redirect_uri={Uri.EscapeDataString(redirectUri)}");

    /// <summary>Where the code of the browser sign-in is exchanged for a session.</summary>
    public Uri TokenUri => new(account, "token");

    /// <summary>Checks a stored session and returns its current state.</summary>
    public Task<ConnectorSession> RestoreAsync(ConnectorSession session, CancellationToken ct) =>
        SendAsync<ConnectorSession>(http, HttpMethod.Get, new Uri(api, "session"), session.Token, null, ct);

    /// <summary>Signs in with a code the user typed (from the website) instead of the browser.</summary>
    public Task<ConnectorSession> RedeemAsync(string code, CancellationToken ct) =>
        SendAsync<ConnectorSession>(http, HttpMethod.Post, new Uri(api, "redeem"), null, new { code = code.Trim() }, ct);

    public Task<ConnectorStats> StatsAsync(ConnectorSession session, CancellationToken ct) =>
        SendAsync<ConnectorStats>(http, HttpMethod.Get, new Uri(api, "stats"), session.Token, null, ct);

    internal static async Task<T> SendAsync<T>(HttpClient http, HttpMethod method, Uri uri, string? token, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, uri);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(response.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "Die Anmeldung ist nicht mehr gültig.",
                HttpStatusCode.NotFound or HttpStatusCode.BadRequest => "Der Code ist ungültig oder schon eingelöst.",
                _ => $"Der Kontodienst antwortet mit HTTP {(int)response.StatusCode}.",
            }, null, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new InvalidDataException("Der Kontodienst hat eine leere Antwort geschickt.");
    }
}
