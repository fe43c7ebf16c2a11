using System.Text;

namespace BRIRARO.Connector.Platform;

/// <summary>
/// Splits the autostart arguments and quotes each one for the entry it goes into: the Windows Run
/// value (read back by CommandLineToArgvW) or the Exec line of an XDG .desktop file.
/// </summary>
public static class AutostartCommandLine
{
    /// <summary>Splits like CommandLineToArgvW: blanks separate, quotes group, backslashes escape only before a quote.</summary>
    public static IEnumerable<string> ParseArguments(string args)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, started = false;
        for (var i = 0; i < (args ?? "").Length; i++)
        {
            var c = args![i];
            if (c == '\\')
            {
                var slashes = 0;
                while (i < args.Length && args[i] == '\\') { slashes++; i++; }
                if (i < args.Length && args[i] == '"')
                {
                    // 2n backslashes before a quote give n and a quote toggle; 2n+1 give n and a literal quote.
                    current.Append('\\', slashes / 2);
                    if (slashes % 2 == 1) current.Append('"'); else quoted = !quoted;
                }
                else
                {
                    current.Append('\\', slashes);
                    i--;
                }
                started = true;
            }
            else if (c == '"') { quoted = !quoted; started = true; }
            else if (!quoted && char.IsWhiteSpace(c))
            {
                if (started) result.Add(current.ToString());
                current.Clear();
                started = false;
            }
            else { current.Append(c); started = true; }
        }
        if (started) result.Add(current.ToString());
        return result;
    }

    /// <summary>Quotes one argument so that CommandLineToArgvW gives it back unchanged.</summary>
    public static string QuoteWindows(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return argument;
        var quoted = new StringBuilder("\"");
        for (var i = 0; i < argument.Length; i++)
        {
            var slashes = 0;
            while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
            if (i == argument.Length) { quoted.Append('\\', slashes * 2); break; }
            if (argument[i] == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
            else quoted.Append('\\', slashes).Append(argument[i]);
        }
        return quoted.Append('"').ToString();
    }

    /// <summary>
    /// Quotes one argument for an Exec key: reserved characters need double quotes, inside which
    /// '"', '`', '$' and '\' take a backslash; the key's own string escaping then doubles every
    /// backslash, and a literal '%' is written "%%".
    /// </summary>
    public static string QuoteDesktop(string argument)
    {
        const string reserved = " \t\n\"'\\><~|&;$*?#()`";
        var value = argument.Length > 0 && argument.IndexOfAny(reserved.ToCharArray()) < 0
            ? argument
            : "\"" + new StringBuilder(argument).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`").Replace("$", "\\$") + "\"";
        return value.Replace("\\", "\\\\").Replace("%", "%%");
    }
}
