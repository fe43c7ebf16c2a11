namespace BRIRARO.Connector.Application.Accounts;

/// <summary>The code and the redirect URI it was issued for; the exchange must send both.</summary>
public sealed record AuthorizationCode(string Code, string RedirectUri);

/// <summary>
/// Runs the authorization in the user's browser: builds the URI from the redirect URI it listens
/// on and waits for the callback with the expected state.
/// </summary>
public interface IDesktopAuthorization
{
    Task<AuthorizationCode> AuthorizeAsync(Func<string, Uri> createAuthorizationUri, string expectedState, CancellationToken ct);
}
