namespace BRIRARO.Connector.Application.Accounts;

/// <summary>The signed-in account as the fleet describes it.</summary>
public sealed record ConnectorAccount(bool Active, string UserRef, string Email, string Name,
    ConnectorAddress Address, ConnectorNode Node, ConnectorEconomy Economy);

/// <summary>The user's own AI address: an OpenAI-style endpoint with its key and models.</summary>
public sealed record ConnectorAddress(string BaseUrl, string Key, List<string> Models, string TitleHeader);

/// <summary>Where this computer fetches its jobs: the relay, the tenant and the node's secret.</summary>
public sealed record ConnectorNode(string RelayUrl, string Tenant, string Secret);

public sealed record ConnectorEconomy(bool Enabled);

/// <summary>A signed-in session: the token for the account API, this computer's node id and the account.</summary>
public sealed record ConnectorSession(string Token, string NodeId, ConnectorAccount Account);

/// <summary>The account's points and the tokens its computers served in all.</summary>
public sealed record ConnectorStats(long Points, long TotalTokens);

/// <summary>
/// The fleet's addresses. The production hosts are not part of the source; BRIRARO_FLEET_URL
/// points all three at another fleet, for example the stand-in on this machine.
/// </summary>
public sealed record ConnectorEndpoints(Uri Api, Uri Account, Uri Web)
{
    public static ConnectorEndpoints Production => For(Environment.GetEnvironmentVariable("BRIRARO_FLEET_URL") is { Length: > 0 } fleet
        ? new Uri(fleet.TrimEnd('/') + "/")
        : new Uri("https://fleet.example/"));

    private static ConnectorEndpoints For(Uri web) => new(new Uri(web, "api/"), new Uri(web, "account/"), web);
}
