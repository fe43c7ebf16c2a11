using System.Security.Cryptography;

namespace BRIRARO.Connector.Application.Accounts;

/// <summary>Browser sign-in: a fresh state, the authorization in the browser, then the code exchange.</summary>
public sealed class TbAccountSignIn(HttpClient http, ConnectorApiClient api, IDesktopAuthorization authorization)
{
    public async Task<ConnectorSession> SignInAsync(CancellationToken ct)
    {
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var code = await authorization.AuthorizeAsync(redirectUri => api.AuthorizeUri(redirectUri, state), state, ct);
        // The redirect URI goes along: the server gives out the session only for the URI the code was issued to.
        return await ConnectorApiClient.SendAsync<ConnectorSession>(http, HttpMethod.Post, api.TokenUri, null,
            new { code = code.Code, redirectUri = code.RedirectUri }, ct);
    }
}
