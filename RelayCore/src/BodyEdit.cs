using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RelayCore
{
    // Pure, I/O-free chat-body edits.
    //
    // A reasoning model counts its <think> block against max_tokens and can omit `content` when
    // the budget is spent, so small client budgets are raised for reasoning-capable requests.
    public static class BodyEdit
    {
        // Minimum output budget placed into a forwarded chat request whose max_tokens is below it.
        public const int MinReasoningOutputTokens = 4096;

        // True when the body carries real output (non-empty content / reasoning, or tool_calls).
        private static readonly Regex _rxOutput = new Regex(
            @"""(content|reasoning_content|reasoning)""\s*:\s*""[^""]|""tool_calls""\s*:\s*\[",
            RegexOptions.Compiled);
        public static bool HasOutput(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            // Needs at least one character after the opening quote, so "content":"" does not count
            // as output.
            return _rxOutput.IsMatch(body);
        }

        // Rewrite max_tokens AND max_completion_tokens in one chat-completions body to `value`. Both keys:
        // a client may send only one. When max_tokens is not present, insert it right after the
        // opening brace.
        public static string SetMaxTokens(string body, int value)
        {
            if (string.IsNullOrEmpty(body)) return body;
            try
            {
                string v = value.ToString(CultureInfo.InvariantCulture);
                // The presence check ignores case, matching how the replacements below match.
                bool hadMax = body.IndexOf("\"max_tokens\"", StringComparison.OrdinalIgnoreCase) >= 0;
                // Only unsigned integer values are rewritten; a null or quoted value stays as it
                // is.
                string edited = Regex.Replace(body, @"(""max_tokens""\s*:\s*)\d+", "${1}" + v, RegexOptions.IgnoreCase);
                edited = Regex.Replace(edited, @"(""max_completion_tokens""\s*:\s*)\d+", "${1}" + v, RegexOptions.IgnoreCase);
                // Insertion depends only on max_tokens being absent. A body carrying only
                // max_completion_tokens gets that key rewritten and max_tokens added as well.
                if (!hadMax)
                {
                    int brace = edited.IndexOf('{');
                    if (brace >= 0)
                        edited = edited.Substring(0, brace + 1) + "\"max_tokens\":" + v + "," + edited.Substring(brace + 1);
                }
                return edited;
            }
            catch { return body; }
        }

        // Raise-only: a chat-completions body with an explicit budget below MinReasoningOutputTokens
        // gets that budget raised to MinReasoningOutputTokens. Returns the body UNCHANGED when:
        //   - it is not a messages (chat-completions) body
        //   - thinking is explicitly turned off (enable_thinking false, reasoning_effort none/minimal)
        //   - there is no max_tokens / max_completion_tokens, or it is already at/above the minimum.
        // Only the key the client used is rewritten (max_tokens preferred).
        public static string EnsureReasoningOutputBudget(string body, out int raisedFrom, out int raisedTo)
        {
            raisedFrom = 0;
            raisedTo = 0;
            if (string.IsNullOrEmpty(body)) return body;
            // Checking for the "messages" key tells chat bodies apart from other request shapes.
            if (body.IndexOf("\"messages\"", StringComparison.OrdinalIgnoreCase) < 0) return body;
            // A request that explicitly turns thinking off has no reasoning tokens to budget.
            if (Regex.IsMatch(body, @"""enable_thinking""\s*:\s*false", RegexOptions.IgnoreCase))
                return body;
            // Explicit opt-out through reasoning_effort 'none' / 'minimal'.
            if (Regex.IsMatch(body, @"""reasoning_effort""\s*:\s*""(none|minimal)""", RegexOptions.IgnoreCase))
                return body;
            int mt = ExtractInt(body, "max_tokens");
            int mc = ExtractInt(body, "max_completion_tokens");
            // max_tokens takes priority; max_completion_tokens is used only when max_tokens is
            // missing or zero.
            int maxTokens = mt > 0 ? mt : mc;
            if (maxTokens <= 0) return body;       // no cap
            if (maxTokens >= MinReasoningOutputTokens) return body;

            // Raise the present key only - do not inject a second key when the client sent only
            // one (that would create a duplicate-key body).
            string which = mt > 0 ? "max_tokens" : "max_completion_tokens";
            string edited = Regex.Replace(body,
                "(\"" + which + "\"\\s*:\\s*)([0-9]+)",
                "${1}" + MinReasoningOutputTokens.ToString(CultureInfo.InvariantCulture),
                RegexOptions.IgnoreCase);
            // The out values are set only when the text actually changed.
            if (!ReferenceEquals(edited, body) && edited != body)
            {
                raisedFrom = maxTokens;
                raisedTo = MinReasoningOutputTokens;
                return edited;
            }
            return body;
        }

        // Replace the first "model" value. Dollar signs in the replacement are escaped
        // so they are not read as group references.
        public static string ReplaceModel(string body, string newModel)
        {
            if (string.IsNullOrEmpty(body)) return body;
            try
            {
                var rx = new Regex("(\"model\"\\s*:\\s*\")([^\"]*)(\")");
                // Backslash and quote are escaped so the result stays a valid JSON string. "$"
                // becomes "$$" so Regex.Replace emits a literal dollar.
                string escaped = newModel.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "$$");
                // A count of 1 limits the change to the first match, which is normally the
                // top-level model.
                return rx.Replace(body, "${1}" + escaped + "${3}", 1);
            }
            catch { return body; }
        }

        // True when the payload contains finish_reason==<reason>.
        public static bool HasFinishReason(string body, string reason)
        {
            if (string.IsNullOrEmpty(body)) return false;
            // reason is inserted into the pattern unescaped. The catch falls back to a plain
            // search for the compact form without spaces.
            try { return Regex.IsMatch(body, "\"finish_reason\"\\s*:\\s*\"" + reason + "\"", RegexOptions.IgnoreCase); }
            catch { return body.IndexOf("\"finish_reason\":\"" + reason + "\"", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        // An error status (4xx/5xx) whose body says the requested model is not loaded.
        // Only the first 4000 characters are inspected.
        public static bool IsModelNotLoadedError(int status, string body)
        {
            if (status < 400 || status > 599 || string.IsNullOrEmpty(body)) return false;
            // Capping the scan keeps very large error bodies cheap to check.
            string head = body.Length > 4000 ? body.Substring(0, 4000) : body;
            return head.IndexOf("No models loaded", StringComparison.OrdinalIgnoreCase) >= 0
                || head.IndexOf("model is not loaded", StringComparison.OrdinalIgnoreCase) >= 0
                || head.IndexOf("model not loaded", StringComparison.OrdinalIgnoreCase) >= 0;
        }


        // Diagnostic extractors.
        public static int ExtractInt(string body, string key)
        {
            if (string.IsNullOrEmpty(body)) return 0;
            try
            {
                // Takes the first occurrence anywhere in the body, nested or not. Returns 0 for no
                // match or for a value too large for an int.
                var m = Regex.Match(body, "\"" + Regex.Escape(key) + "\"\\s*:\\s*([0-9]+)");
                int v; if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return v;
            }
            catch { }
            return 0;
        }
        public static void ExtractPromptInfo(string body, out int chars, out string preview)
        {
            chars = 0; preview = "";
            if (string.IsNullOrEmpty(body)) return;
            chars = body.Length;
            try
            {
                // The last content value is usually the latest message in the prompt.
                var ms = Regex.Matches(body, "\"content\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (ms.Count > 0)
                    preview = JsonText.TruncPreview(JsonText.UnescapeJsonStr(ms[ms.Count - 1].Groups[1].Value), 600);
            }
            catch { }
        }
        public static void ExtractRespInfo(string body, out int chars, out string preview)
        {
            chars = 0; preview = "";
            if (string.IsNullOrEmpty(body)) return;
            chars = body.Length;
            try
            {
                // Streamed bodies have their content deltas joined in order to rebuild the full
                // reply text.
                if (body.TrimStart().StartsWith("data:") || body.IndexOf("chat.completion.chunk", StringComparison.Ordinal) >= 0)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (Match m in Regex.Matches(body, "\"content\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                        sb.Append(JsonText.UnescapeJsonStr(m.Groups[1].Value));
                    if (sb.Length > 0) { preview = JsonText.TruncPreview(sb.ToString(), 600); return; }
                }
                var mm = Regex.Match(body, "\"content\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (mm.Success) preview = JsonText.TruncPreview(JsonText.UnescapeJsonStr(mm.Groups[1].Value), 600);
                else preview = JsonText.TruncPreview(body, 300);
            }
            catch { }
        }
    }
}
