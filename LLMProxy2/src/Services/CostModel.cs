namespace LLMProxy2.Services;

/// <summary>Cost estimate from token counters (USD per 1M tokens).</summary>
public static class CostModel
{
    public const double PromptUsdPerMillion = 0.14;
    public const double CompletionUsdPerMillion = 0.28;

    /// <summary>
    /// Example: 1,000,000 prompt plus 500,000 completion tokens give 0.14 + 0.14 = 0.28 USD. Cached
    /// tokens are not priced here.
    /// </summary>
    public static double EstimateUsd(long promptTokens, long completionTokens)
    {
        return (promptTokens / 1_000_000.0) * PromptUsdPerMillion
             + (completionTokens / 1_000_000.0) * CompletionUsdPerMillion;
    }
}
