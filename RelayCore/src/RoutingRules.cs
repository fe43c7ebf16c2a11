/*
 * Turns a JSON rule list into RoutingRule objects, writes such a list back as JSON, and maps an
 * incoming model name to candidate target names. ResolveTargets walks the rules in order and
 * returns the targets of the first rule with a source that SourceMatches accepts. TargetMatches is
 * the separate test of a target pattern against a concrete model id. In both tests a pattern
 * containing '*' goes to Wildcard.MatchesWildcard. Otherwise sources need an exact
 * case-insensitive match, while targets go to NodePick.ContainsEitherWay on lower-cased text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace RelayCore {
    /* Routing-Regeln: pro eingehendem Source-Modellnamen (exakt oder
       Wildcard wie "gpt-4o*") die Ziel-Modell-Kandidaten. */
    public static class RoutingRules {
        /* Regelwerk aus JSON: [{"sources":["..."],"targets":["..."]}] */
        public static List<RoutingRule> ParseRulesJson(string json) {
            List<RoutingRule> o = new List<RoutingRule>();
            if (string.IsNullOrEmpty(json)) return o;
            try {
                // Each object is taken as a brace pair with no braces inside it, so the outer
                // array brackets are never matched and each rule object is scanned on its own.
                MatchCollection objs = Regex.Matches(json, "\\{[^{}]*\\}");
                foreach (Match om in objs) {
                    RoutingRule r = new RoutingRule();
                    r.Sources = new List<string>();
                    r.Targets = new List<string>();
                    Match s = Regex.Match(om.Value, @"""sources""\s*:\s*\[([^\]]*)\]");
                    Match t = Regex.Match(om.Value, @"""targets""\s*:\s*\[([^\]]*)\]");
                    if (s.Success) {
                        MatchCollection es = Regex.Matches(s.Groups[1].Value, "\"([^\"]*)\"");
                        // Entries are trimmed and empty ones dropped, e.g. "targets":["llama"," "]
                        // yields only llama.
                        foreach (Match e in es) { string v = e.Groups[1].Value.Trim(); if (v.Length > 0) r.Sources.Add(v); }
                    }
                    if (t.Success) {
                        MatchCollection et = Regex.Matches(t.Groups[1].Value, "\"([^\"]*)\"");
                        foreach (Match e in et) { string v = e.Groups[1].Value.Trim(); if (v.Length > 0) r.Targets.Add(v); }
                    }
                    // A rule is kept only with at least one source and one target; other objects
                    // are skipped silently.
                    if (r.Sources.Count > 0 && r.Targets.Count > 0) o.Add(r);
                }
            } catch { }
            // Any exception during parsing is swallowed, so the rules gathered up to that point
            // are returned; a null or empty input gives an empty list.
            return o;
        }

        /// <summary>
        /// A null list gives "[]"; each rule's Sources and Targets must be non-null, and every
        /// string goes through JsonText.EscapeMinimal before being quoted.
        /// </summary>
        public static string RulesToJson(List<RoutingRule> rs) {
            StringBuilder sb = new StringBuilder("[");
            if (rs != null) {
                for (int i = 0; i < rs.Count; i++) {
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"sources\":[");
                    for (int j = 0; j < rs[i].Sources.Count; j++) { if (j > 0) sb.Append(','); sb.Append('"').Append(JsonText.EscapeMinimal(rs[i].Sources[j])).Append('"'); }
                    sb.Append("],\"targets\":[");
                    for (int j = 0; j < rs[i].Targets.Count; j++) { if (j > 0) sb.Append(','); sb.Append('"').Append(JsonText.EscapeMinimal(rs[i].Targets[j])).Append('"'); }
                    sb.Append("]}");
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        /* Quelle matcht den Source-Modellnamen: exakt (case-insensitiv) oder Wildcard */
        public static bool SourceMatches(string pattern, string model) {
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(model)) return false;
            if (pattern.IndexOf('*') >= 0) return Wildcard.MatchesWildcard(pattern, model);
            return string.Equals(pattern, model, StringComparison.OrdinalIgnoreCase);
        }

        /* Ziel-Pattern vs. konkrete Node-modelId: Wildcard oder Teilstring (case-insensitiv) */
        public static bool TargetMatches(string pattern, string modelId) {
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(modelId)) return false;
            if (pattern.IndexOf('*') >= 0) return Wildcard.MatchesWildcard(pattern, modelId);
            string low = pattern.ToLowerInvariant();
            return NodePick.ContainsEitherWay(modelId.ToLowerInvariant(), low);
        }

        /* Passende Target-Kandidaten fuer ein eingehendes Source-Modell, oder null wenn
           keine Regel matcht. Reihenfolge = Regelreihenfolge (erste Quelle gewinnt). */
        public static List<string> ResolveTargets(List<RoutingRule> rules, string model) {
            if (string.IsNullOrEmpty(model)) return null;
            // rules must not be null. The list returned is the matching rule's own Targets object,
            // not a copy, so a caller's changes alter the rule itself.
            foreach (RoutingRule rule in rules)
                foreach (string src in rule.Sources)
                    if (SourceMatches(src, model)) return rule.Targets;
            return null;
        }
    }
}
