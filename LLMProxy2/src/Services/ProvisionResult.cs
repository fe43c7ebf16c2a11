namespace LLMProxy2.Services;

public enum ProvisionOutcome { Skipped, Installed, Failed }

/// <summary>One manifest item's result.</summary>
public sealed class ProvisionResult {
    public string ModelId = "";
    public ProvisionOutcome Outcome;
    public string Message = "";
    /// <summary>
    /// Skip, Ok and Fail are the only factories. Each one sets Outcome together with a matching
    /// Message.
    /// </summary>
    public static ProvisionResult Skip(string id) => new() { ModelId = id, Outcome = ProvisionOutcome.Skipped, Message = "already present" };
    public static ProvisionResult Ok(string id) => new() { ModelId = id, Outcome = ProvisionOutcome.Installed, Message = "installed" };
    public static ProvisionResult Fail(string id, string why) => new() { ModelId = id, Outcome = ProvisionOutcome.Failed, Message = why };
}
