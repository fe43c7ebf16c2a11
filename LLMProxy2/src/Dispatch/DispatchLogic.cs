namespace LLMProxy2.Dispatch;

/// <summary>The fleet's model categories as the node receives them.</summary>
public static class DispatchLogic
{
    public sealed class CategoryRegistry
    {
        public Dictionary<string, List<CategoryCandidate>> Categories { get; } = new();
    }

    /// <summary>A model that serves a category, with an optional condition.</summary>
    public sealed record CategoryCandidate(string Model, string? Condition);
}
