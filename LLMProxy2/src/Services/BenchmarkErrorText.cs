using System.Text.RegularExpressions;

namespace LLMProxy2.Services;

/// <summary>
/// Turns a backend failure (routing 404, HTTP 429/503, JSON error
/// message, timeout, connection refused) into a short, named cause
/// (e.g. "Das Backend bedient das Modell «…» nicht" instead of the raw
/// JSON/stack text). Pure string helpers.
/// </summary>
public static class BenchmarkErrorText
{
    /// <summary>
    /// Compresses benchmark error text (phases separated by " · ", each
    /// optionally prefixed "Einlesen: " / "Ausgabe: ") into one short named
    /// cause per phase, dropping duplicates.
    /// </summary>
    public static string Short(string? raw)
    {
        // Whitespace-only or null input gives an empty string, not a placeholder.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Split the phase layers BEFORE explaining each one: the human explanations contain
        // colons/commas ("Modell '…' am Backend unbekannt: …") which would otherwise eat the
        // phase-marker split below.
        var parts = new System.Collections.Generic.List<string>();
        foreach (var piece in raw.Split(new[] { " · " }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var segment = piece.Trim();
            // Only one prefix is removed per segment, and only at its start.
            foreach (var prefix in PhasePrefixes)
            {
                if (segment.StartsWith(prefix, System.StringComparison.Ordinal))
                {
                    segment = segment.Substring(prefix.Length);
                    break;
                }
            }
            var friendly = Explain(segment);
            // Deduplication compares the explained text, so two phases with the same cause show
            // once.
            if (friendly.Length > 0 && !parts.Contains(friendly)) parts.Add(friendly);
        }
        return string.Join(" · ", parts);
    }

    /// <summary>Phase markers the executors already use, "Einlesen: HTTP 404…" / "Ausgabe: HTTP 404…".</summary>
    private static readonly string[] PhasePrefixes = new[] { "Einlesen: ", "Ausgabe: " };

    /// <summary>
    /// Turns one backend failure string ("HTTP 404 from backend: {"error":
    /// {"message": ...}}", "request timed out", ...) into the named cause.
    /// Anything unrecognised comes back trimmed (capped at 200 characters).
    /// </summary>
    public static string Explain(string? s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        var message = JsonMessage(s);

        // Routing "not served/found" codes are checked before the HTTP status, so a 404 that
        // carries them names the model instead of giving the generic 404 text.
        if (s.IndexOf("model_not_served", System.StringComparison.OrdinalIgnoreCase) >= 0
            || s.IndexOf("model_not_found", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            var match = Regex.Match(message ?? s, @"Modell '([^']*)'|model '([^']*)'", RegexOptions.IgnoreCase);
            // Group 1 matches the German form and group 2 the English one; an empty name falls to
            // the unnamed message.
            var name = match.Success ? (match.Groups[1].Success && match.Groups[1].Length > 0 ? match.Groups[1].Value : match.Groups[2].Value) : "";
            if (name == "local-model")
            {
                return "Kein Modell gewählt: das Feld «Modell» war leer, und das Backend kennt den Platzhalter «local-model» nicht. Im Feld «Modell» das geladene Modell wählen.";
            }
            return name.Length > 0
                ? $"Das Backend bedient das Modell «{name}» nicht. Im Feld «Modell» das geladene Modell wählen."
                : "Das Backend bedient das gewählte Modell nicht. Im Feld «Modell» das geladene Modell wählen.";
        }

        // Anchored at the start with Singleline, so the tail may span lines; only text that begins
        // with "HTTP nnn" is treated as a status.
        var httpMatch = Regex.Match(s, @"^HTTP (\d{3})\b\s*(.*)$", RegexOptions.Singleline);
        if (httpMatch.Success)
        {
            int code = int.Parse(httpMatch.Groups[1].Value);
            // A JSON "message" is preferred over the raw tail; the raw tail is capped at 140
            // characters.
            var body = message ?? Trim(httpMatch.Groups[2].Value, 140);
            string tail = body.Length > 0 ? $": {body}" : "";
            // Arm order matters: 429 and 503 must come before ">= 500", or 503 would report a
            // backend fault instead of load.
            return code switch
            {
                429 or 503 => $"Das Backend ist gerade ausgelastet (HTTP {code}){tail}",
                >= 500 => $"Fehler im Backend (HTTP {code}){tail}",
                400 => $"Das Backend hat die Anfrage abgelehnt (HTTP 400){tail}",
                401 or 403 => $"Das Backend verlangt eine Anmeldung oder verweigert den Zugriff (HTTP {code}){tail}",
                404 => $"Adresse oder Modell am Backend nicht gefunden (HTTP 404){tail}",
                413 => $"Der Prompt ist zu gross für das Backend (HTTP 413){tail}",
                _ => $"Unerwartete Antwort vom Backend (HTTP {code}){tail}",
            };
        }

        if (s.Equals("keine Ausgabe", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Das Backend hat geantwortet, aber kein einziges Token geliefert.";
        }
        // Connection-refused texts are checked before timeouts, so a message mentioning both reads
        // as unreachable.
        if (Contains(s, "actively refused", "verweigert", "No connection could be made", "Connection refused", "No such host", "Host nicht"))
        {
            return "Backend nicht erreichbar: am Backend-Port antwortet niemand. Läuft die Bridge bzw. LM Studio?";
        }
        if (Contains(s, "Timeout", "timed out", "canceled", "abgebrochen", "HttpClient.Timeout"))
        {
            return "Zeitüberschreitung: das Backend hat nicht rechtzeitig geantwortet.";
        }
        return Trim(s, 200);
    }

    /// <summary>Pulls the unescaped message out of an OpenAI-style error body, if present.</summary>
    private static string? JsonMessage(string s)
    {
        // Takes the first "message" string only, allowing escaped quotes within it.
        var match = Regex.Match(s, "\"message\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
        if (!match.Success) return null;
        // Regex.Unescape throws on sequences it cannot read; the raw capture is returned instead.
        try { return Regex.Unescape(match.Groups[1].Value); }
        catch { return match.Groups[1].Value; }
    }

    private static bool Contains(string s, params string[] needles) =>
        System.Linq.Enumerable.Any(needles, n => s.IndexOf(n, System.StringComparison.OrdinalIgnoreCase) >= 0);

    private static string Trim(string s, int max)
    {
        s = (s ?? "").Trim();
        // Output can be up to max plus two characters because of the added " …".
        return s.Length <= max ? s : s.Substring(0, max) + " …";
    }
}
