using System;
using System.Text.RegularExpressions;

namespace RelayCore
{
    /// <summary>
    /// Pure helpers for the synthetic "fast" provider: when a caller requests model
    /// "auto:fast", the relay swaps in a real OpenAI-compatible upstream provider you
    /// configure (Cerebras by default — https://www.cerebras.ai — an OpenAI-compatible
    /// API as of late 2025, so it drops in the same way every other node backend does).
    /// Kept free of IIS/static-state dependencies so it can be unit-tested.
    /// </summary>
    public static class Upstream
    {
        /// <summary>The synthetic model id that activates the fast path.</summary>
        public const string FastId   = "auto:fast";
        /// <summary>Shown in the portal/logs in place of the raw id.</summary>
        public const string FastName = "fast";
        /// <summary>Identifies the relay to the upstream provider in its own logs.</summary>
        public const string UserAgent = "TB-LLMProxy/1.0";

        /// <summary>
        /// Used when the configured base URL is null or empty; the path segment is appended by
        /// ChatCompletionsUrl.
        /// </summary>
        public const string DefaultBaseUrl  = "https://api.cerebras.ai/v1";
        public const string DefaultModel    = "qwen-3.8-27b";
        public const int    DefaultContext  = 64000;
        /// <summary>
        /// Floor for max_tokens on every upstream-bound request. When the caller omits the
        /// field the upstream model's own default is used — possibly as small as 20 tokens,
        /// which is useless for qwen-3.8-27b reasoning output. Client-supplied max_tokens is
        /// raised if it falls below this floor; values above it pass through unchanged.
        /// </summary>
        public const int    DefaultMinMaxTokens = 2000;

        /// <summary>True when the caller asked for the fast path, matched case-insensitively.</summary>
        public static bool IsFastModel(string model)
        {
            // Null and empty never match; surrounding whitespace is ignored, so " auto:fast "
            // still selects the fast path.
            if (String.IsNullOrEmpty(model)) return false;
            return String.Equals(model.Trim(), FastId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Full /chat/completions URL for a base URL that may or may not end in /v1.</summary>
        public static string ChatCompletionsUrl(string baseUrl)
        {
            string b = String.IsNullOrEmpty(baseUrl) ? DefaultBaseUrl : baseUrl.Trim();
            return b.TrimEnd('/') + "/chat/completions";
        }

        /// <summary>
        /// The lookbehind skips a "model" key whose opening quote is preceded by a backslash, so an
        /// escaped "model" text inside a string value is not rewritten.
        /// </summary>
        private static readonly Regex _modelRx = new Regex(
            @"(?<!\\)""model""\s*:\s*""[^""]*""", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches only an unsigned integer literal; a negative, fractional or quoted max_tokens is
        /// not seen and gets a second key inserted at the top.
        /// </summary>
        private static readonly Regex _maxTokRx = new Regex(
            @"""max_tokens""\s*:\s*(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Removes a reasoning key together with its following comma; the value must be a JSON
        /// string (escapes allowed) or null, so numeric or object values stay.
        /// </summary>
        private static readonly Regex _reasonMidRx = new Regex(
            @"(?<!\\)""(reasoning_content|reasoning)""\s*:\s*(?:""(?:\\.|[^""\\])*""|null)\s*,",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Second pass for a key that was last in its object: removes the preceding comma instead,
        /// so the result stays valid JSON like {"a":1}.
        /// </summary>
        private static readonly Regex _reasonLastRx = new Regex(
            @",\s*(?<!\\)""(reasoning_content|reasoning)""\s*:\s*(?:""(?:\\.|[^""\\])*""|null)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Only a literal true counts; "stream":false or a missing key means a non-streaming
        /// request.
        /// </summary>
        private static readonly Regex _streamRx = new Regex(
            @"""stream""\s*:\s*true", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Replaces the first "model" key in a JSON request body with the upstream provider's
        /// real model id. Every node backend does the equivalent rewrite for its own engine.
        /// </summary>
        public static string RewriteModel(string body, string targetModel)
        {
            // Empty body or empty target returns the input unchanged; a body with no "model" key
            // is also returned unchanged since Replace finds nothing.
            if (String.IsNullOrEmpty(body) || String.IsNullOrEmpty(targetModel)) return body;
            // Escape replacement-pattern metacharacters so a "$" in the model id is
            // inserted verbatim instead of being read as a group reference.
            string replacement = "\"model\":\"" + targetModel.Replace("$", "$$") + "\"";
            // Count 1 limits the rewrite to the first match, so later "model" keys (e.g. inside
            // messages) keep their values.
            return _modelRx.Replace(body, replacement, 1);
        }

        /// <summary>
        /// Ensures the body carries a max_tokens of at least <paramref name="floor"/>.
        /// Raises a sub-floor value in place; missing key gets inserted at the top.
        /// </summary>
        public static string EnsureMinMaxTokens(string body, int floor)
        {
            // A zero or negative floor disables the bump entirely.
            if (String.IsNullOrEmpty(body) || floor <= 0) return body;
            Match m = _maxTokRx.Match(body);
            if (m.Success)
            {
                int v;
                // A value too large for Int32 fails TryParse and is replaced by the floor, as is
                // any value below it; e.g. floor 2000: 512 becomes 2000, 4096 is kept.
                if (Int32.TryParse(m.Groups[1].Value, out v) && v >= floor) return body;
                // Rebuilds the key with no whitespace after the colon, replacing the whole matched
                // span including the original digits.
                return body.Substring(0, m.Index) + "\"max_tokens\":" + floor + body.Substring(m.Index + m.Length);
            }
            int brace = body.IndexOf('{');
            // Body without any '{' is not a JSON object and is left alone.
            if (brace < 0) return body;
            string rest = body.Substring(brace + 1);
            // An empty object {} gets no comma, so it becomes {"max_tokens":2000} rather than
            // {"max_tokens":2000,}.
            string sep = rest.TrimStart().StartsWith("}") ? "" : ",";
            return body.Substring(0, brace + 1) + "\"max_tokens\":" + floor + sep + rest;
        }

        /// <summary>
        /// Removes "reasoning_content" / "reasoning" keys from a JSON request body. System
        /// prompts hosted by clients (e.g. tool-mode scaffolds) sometimes declare these as
        /// placeholders; Cerebras's OpenAI-compatible API rejects them with 422 because
        /// they collide with its native reasoning fields. Stripping is safe because
        /// reasoning is an output, not an input, parameter.
        ///
        /// Two passes: mid-object commas first, then any leftover trailing comma.
        /// </summary>
        public static string StripReasoningFields(string body)
        {
            if (String.IsNullOrEmpty(body)) return body;
            // Mid-object pass must run first; running the trailing pass first on
            // {"reasoning":null,"x":1} would find no leading comma and leave it.
            string stripped = _reasonMidRx.Replace(body, "");
            stripped = _reasonLastRx.Replace(stripped, "");
            return stripped;
        }

        /// <summary>Full pipeline for the fast path: strip + rewrite model + bump max_tokens.</summary>
        public static string PrepareRequestBody(string body, string targetModel, int minMaxTokens)
            => EnsureMinMaxTokens(RewriteModel(StripReasoningFields(body), targetModel), minMaxTokens);

        /// <summary>
        /// True when the body asks for a streamed response; null or empty bodies count as
        /// non-streaming.
        /// </summary>
        public static bool WantsStream(string body)
            => !String.IsNullOrEmpty(body) && _streamRx.IsMatch(body);

        /// <summary>
        /// The synthetic catalogue row advertised on GET /v1/models: the fast id with its
        /// context length, text-only modalities.
        /// </summary>
        public static string CatalogEntryJson(int context)
        {
            // Zero or negative context falls back to DefaultContext, e.g. 0 advertises 64000.
            int ctx = context > 0 ? context : DefaultContext;
            return "{\"id\":\"" + FastId + "\",\"object\":\"model\",\"owned_by\":\"cloud\"," +
                   "\"loaded_context_length\":" + ctx + ",\"max_context_length\":" + ctx + "," +
                   "\"meta\":{\"n_ctx\":" + ctx + "}," +
                   "\"modalities\":{\"input\":[\"text\"],\"output\":[\"text\"]}}";
        }
    }
}
