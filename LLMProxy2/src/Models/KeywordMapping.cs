/*
 * One keyword replacement rule for a customer, serialized under camelCase JSON names.
 * BuildRegexPattern turns its literal pattern into a regex string.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LLMProxy2.Models;

public class KeywordMapping
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("customerId")]
    public string CustomerId { get; set; } = "";

    [JsonPropertyName("originalPattern")]
    public string OriginalPattern { get; set; } = "";

    [JsonPropertyName("replacement")]
    public string Replacement { get; set; } = "";

    [JsonPropertyName("caseSensitive")]
    public bool CaseSensitive { get; set; } = true;

    [JsonPropertyName("matchWholeWord")]
    public bool MatchWholeWord { get; set; } = true;

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("category")]
    public string Category { get; set; } = "";

    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; } = true;

    public string BuildRegexPattern()
    {
        // Sonderzeichen im Pattern müssen escaped werden, damit etwa ein '.'
        // im Substring nicht als Wildcard wirkt.
        var escaped = Regex.Escape(OriginalPattern);
        // \b needs a word character on one side. For "C++", whole-word matching needs a word
        // character right after the '+', so "C++ code" does not match.
        var core = MatchWholeWord ? $@"\b{escaped}\b" : escaped;
        // An inline (?i:...) group limits case-insensitivity to this pattern. For example, "a.b"
        // as whole word and case-insensitive becomes (?i:\ba\.b\b).
        return CaseSensitive ? core : $"(?i:{core})";
    }
}
