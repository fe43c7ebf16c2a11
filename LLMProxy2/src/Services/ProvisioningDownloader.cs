namespace LLMProxy2.Services;

/// <summary>Phases reported by the revision provisioning downloader.</summary>
public enum ProvisionPhase
{
    Header,
    Resume,
    Running,
    Extracting,
    Ready,
    Failed,
    Checking,
    Downloading,
    Retrying,
    Verifying,
    Installing,
    Complete
}

/// <summary>A progress snapshot for the admin UI / API.
/// <c>Attempt</c> is the 1-based download attempt currently in flight (0 before it starts).</summary>
public sealed record ProvisionProgress(ProvisionPhase Phase, string Message, long Done = 0, long Total = 0, int Attempt = 0);

/// <summary>Tuning for the provisioning downloader.</summary>
public sealed class ProvisioningOptions
{
    /// <summary>Total attempts (initial try + retries) before giving up.</summary>
    public int MaxAttempts { get; init; } = 5;

    /// <summary>Bound on establishing the connection + response headers.</summary>
    public TimeSpan HeaderTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Max wait for the next server event — a headers packet or a body byte.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>Base delay between attempts.</summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(3);
}
