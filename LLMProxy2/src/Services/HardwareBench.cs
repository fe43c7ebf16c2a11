using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LLMProxy2.Services;

/// <summary>
/// One nvidia-smi sample for a single GPU.
/// </summary>
public sealed class HwGpuSample
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public double UtilPercent { get; set; }
    public double PowerW { get; set; }
    public double PowerLimitW { get; set; }
    public double ClockMhz { get; set; }
    /// <summary>Boost-clock ceiling for this card (MHz); 0 if unknown.</summary>
    public double MaxClockMhz { get; set; }
    public double TempC { get; set; }
    public long VramUsedMb { get; set; }
    public long VramTotalMb { get; set; }
}

public static class HardwareBench
{
    /// <summary>
    /// Full nvidia-smi query, including the per-card boost-clock ceiling
    /// (clocks.max.sm) after the current SM clock.
    /// </summary>
    public const string SmiQuery =
        "--query-gpu=index,name,utilization.gpu,power.draw,power.limit,clocks.sm,clocks.max.sm,temperature.gpu,memory.used,memory.total --format=csv,noheader,nounits";

    /// <summary>Query without the boost-clock ceiling.</summary>
    public const string SmiQueryBasic =
        "--query-gpu=index,name,utilization.gpu,power.draw,power.limit,clocks.sm,temperature.gpu,memory.used,memory.total --format=csv,noheader,nounits";

    /// <summary>
    /// Parse nvidia-smi CSV (noheader,nounits); also accepts the 9-column
    /// form without clocks.max.sm.
    /// </summary>
    public static List<HwGpuSample> ParseSmiCsv(string csv)
    {
        var list = new List<HwGpuSample>();
        if (string.IsNullOrWhiteSpace(csv)) return list;
        foreach (var lineRaw in csv.Split('\n'))
        {
            var parts = lineRaw.Trim().Split(',');
            // Lines with fewer than 9 fields, including blank trailing lines, are skipped. With
            // exactly 9, MaxClockMhz is 0 and the remaining fields shift one place left.
            if (parts.Length < 9) continue;
            bool has10 = parts.Length >= 10;
            int c = 0;
            var gpu = new HwGpuSample
            {
                Index = (int)D(parts[c++]),
                Name = parts[c++].Trim(),
                UtilPercent = D(parts[c++]),
                PowerW = D(parts[c++]),
                PowerLimitW = D(parts[c++]),
                ClockMhz = D(parts[c++]),
            };
            // The column index c advances only when the max-clock column exists, keeping the later
            // fields aligned in both formats.
            gpu.MaxClockMhz = has10 ? D(parts[c++]) : 0;
            gpu.TempC = D(parts[c++]);
            gpu.VramUsedMb = (long)D(parts[c++]);
            gpu.VramTotalMb = (long)D(parts[c++]);
            list.Add(gpu);
        }
        return list;
    }

    private static double D(string s)
    {
        // A field that does not parse, such as "[N/A]", becomes 0 rather than failing the row.
        double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v);
        return v;
    }

    /// <summary>
    /// Phase aggregator: per GPU, keep the peaks of power/util/temp/VRAM and
    /// the mean clock. GPUs whose utilization stays below 30% are dropped
    /// unless they still occupy at least minVramMb.
    /// </summary>
    public static List<HwGpuSample> Summarize(IEnumerable<IReadOnlyList<HwGpuSample>> samples, long minVramMb = 1024)
    {
        var grouped = new SortedDictionary<int, List<HwGpuSample>>();
        foreach (var phase in samples ?? Enumerable.Empty<IReadOnlyList<HwGpuSample>>())
            foreach (var g in phase ?? Array.Empty<HwGpuSample>())
            {
                // Samples are grouped by GPU index across all phases, and SortedDictionary keeps
                // the result ordered by index.
                if (!grouped.TryGetValue(g.Index, out var list)) grouped[g.Index] = list = new List<HwGpuSample>();
                list.Add(g);
            }
        var result = new List<HwGpuSample>();
        foreach (var kv in grouped)
        {
            var g = kv.Value;
            double peakUtil = g.Max(x => x.UtilPercent);
            long peakVram = g.Max(x => x.VramUsedMb);
            if (peakUtil < 30 && peakVram < minVramMb) continue; // display adapter etc.
            // Mean clock over the samples under load: idle samples sit at
            // the clock floor and would otherwise dilute the figure.
            var loaded = g.Where(x => x.UtilPercent >= 30).ToList();
            // When no sample reached 30% but the GPU was kept for its VRAM, the clock is averaged
            // over all samples instead.
            if (loaded.Count == 0) loaded = g;
            result.Add(new HwGpuSample
            {
                Index = kv.Key,
                Name = g[0].Name,
                UtilPercent = Math.Round(peakUtil),
                PowerW = Math.Round(g.Max(x => x.PowerW)),
                PowerLimitW = Math.Round(g.Max(x => x.PowerLimitW)),
                ClockMhz = Math.Round(loaded.Average(x => x.ClockMhz)),
                MaxClockMhz = Math.Round(g.Max(x => x.MaxClockMhz)),
                TempC = Math.Round(g.Max(x => x.TempC)),
                VramUsedMb = peakVram,
                VramTotalMb = g.Max(x => x.VramTotalMb),
            });
        }
        return result;
    }

    /// <summary>Compact one-liner: "#0 45/65 W · 1000 MHz · 63 °C | …".</summary>
    public static string Describe(IReadOnlyList<HwGpuSample> gpus)
    {
        if (gpus == null || gpus.Count == 0) return "";
        return string.Join(" | ", gpus.Select(g =>
            $"#{g.Index} {F0(g.PowerW)}/{F0(g.PowerLimitW)} W · {F0(g.ClockMhz)} MHz · {F0(g.TempC)} °C"));
    }

    public static bool HitPowerLimit(IReadOnlyList<HwGpuSample> gpus)
        => gpus != null && gpus.Any(g => g.PowerLimitW > 0 && g.PowerW >= g.PowerLimitW * 0.97);

    private static string F0(double v) => v.ToString("F0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prefill speed from prompt tokens and time to first token.
    /// Returns 0 when either figure is unknown.
    /// </summary>
    public static double PrefillTps(int promptTokens, double ttftSec)
        => promptTokens > 0 && ttftSec > 0 ? promptTokens / ttftSec : 0;

    /// <summary>
    /// Generation speed in tokens/s. The first token lands with TTFT, so the
    /// rate covers the remaining completion_tokens-1 tokens over the remaining
    /// time. Returns 0 when there is no such time or only one token.
    /// </summary>
    public static double GenTps(int completionTokens, double totalSec, double ttftSec)
    {
        // Example: 101 tokens, 5.5 s total, 0.5 s TTFT gives 100 / 5.0 = 20 tokens/s.
        double genSec = totalSec - ttftSec;
        return completionTokens > 1 && genSec > 0 ? (completionTokens - 1) / genSec : 0;
    }

    /// <summary>
    /// Median of the positive values; 0 when none qualify.
    /// </summary>
    public static double Median(IEnumerable<double> values)
    {
        // Zeros and negatives mark unknown measurements, so they are excluded. For example, {0, 3,
        // 1, 2} gives (1+2)/2 = 1.5.
        var v = (values ?? Enumerable.Empty<double>()).Where(x => x > 0).OrderBy(x => x).ToList();
        if (v.Count == 0) return 0;
        int mid = v.Count / 2;
        return v.Count % 2 == 1 ? v[mid] : (v[mid - 1] + v[mid]) / 2;
    }

    /// <summary>
    /// Change of the candidate versus the reference as a signed percentage,
    /// e.g. +8.3. Undefined whenever either speed is unknown.
    /// </summary>
    public static double? DeltaPercent(double current, double reference)
        => current > 0 && reference > 0 ? Math.Round((current / reference - 1.0) * 100.0, 1) : null;

    /// <summary>"+8.3 %" style text (invariant dot decimals); empty when undefined.</summary>
    public static string DeltaText(double? d)
        => d is not double v ? "" : (v > 0 ? "+" : "") + v.ToString("F1", CultureInfo.InvariantCulture) + " %";

    /// <summary>
    /// A long prompt of neutral business prose that asks for a short answer,
    /// about targetTokens tokens long.
    /// </summary>
    public static string BuildLongPrompt(int targetTokens = 8000, string nonce = "")
    {
        string[] para =
        {
            "Im Lager werden jeden Morgen die eingehenden Lieferungen gezählt, geprüft und in das System eingetragen.",
            "Die Werkstatt meldet am Nachmittag, welche Maschinen gewartet wurden und welche Teile ersetzt werden mussten.",
            "Der Kundendienst sammelt Rückmeldungen, ordnet sie nach Thema und gibt sie einmal pro Woche an die Entwicklung weiter.",
            "Die Buchhaltung gleicht die Rechnungen mit den Bestellungen ab und markiert jede Abweichung für eine Rückfrage.",
            "In der Planung wird festgelegt, welche Aufträge zuerst gefertigt werden und wie viele Leute dafür nötig sind.",
            "Am Abend fasst die Schichtleitung zusammen, was erledigt wurde, was liegen blieb und was am nächsten Tag ansteht."
        };
        // ~4 characters per token for German business prose.
        int chars = Math.Max(400, targetTokens * 4);
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrEmpty(nonce))
            sb.Append("Messlauf ").Append(nonce).Append(".\n");   // defeats prompt caching between configs
        sb.Append("Lies den folgenden Betriebsbericht und antworte danach in genau einem Satz, worum es geht.\n\n");
        int i = 0;
        // The loop stops once the length is reached, so the text overshoots by at most one
        // paragraph line. The header counts toward the length.
        while (sb.Length < chars)
        {
            // The second sentence index (i·7+3) mod 6 pairs each paragraph with a different
            // sentence, so consecutive lines are not identical.
            sb.Append("Absatz ").Append(i + 1).Append(": ").Append(para[i % para.Length]).Append(' ').Append(para[(i * 7 + 3) % para.Length]).Append('\n');
            i++;
        }
        sb.Append("\nAntworte in genau einem Satz.");
        return sb.ToString();
    }

    /// <summary>
    /// Read one SSE line: takes over usage token counts where reported and
    /// returns true when the payload carried generated content (content or
    /// reasoning).
    /// </summary>
    public static bool ReadSseLine(string line, ref int promptTokens, ref int completionTokens)
    {
        if (string.IsNullOrEmpty(line) || !line.StartsWith("data:", StringComparison.Ordinal)) return false;
        var payload = line.Substring(5).Trim();
        // "[DONE]" is the stream terminator and carries neither usage nor content.
        if (payload.Length == 0 || payload == "[DONE]") return false;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Usage counts overwrite the ref values rather than adding to them, so the last
                // chunk that reports usage wins.
                if (usage.TryGetProperty("prompt_tokens", out var pt) && pt.TryGetInt32(out int p)) promptTokens = p;
                if (usage.TryGetProperty("completion_tokens", out var ct) && ct.TryGetInt32(out int c)) completionTokens = c;
            }
            if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var ch in choices.EnumerateArray())
                    if (ch.TryGetProperty("delta", out var delta) && delta.ValueKind == System.Text.Json.JsonValueKind.Object)
                        foreach (var k in new[] { "content", "reasoning_content", "reasoning" })
                            if (delta.TryGetProperty(k, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.String
                                && (el.GetString() ?? "").Length > 0)
                                return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Extract model ids from an OpenAI-compatible model list response.
    /// </summary>
    public static List<string> ParseModelIds(string json)
    {
        var ids = new List<string>();
        if (string.IsNullOrWhiteSpace(json)) return ids;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var m in data.EnumerateArray())
                    if (m.ValueKind == System.Text.Json.JsonValueKind.Object
                        && m.TryGetProperty("id", out var id) && id.ValueKind == System.Text.Json.JsonValueKind.String
                        && (id.GetString() ?? "").Length > 0 && !ids.Contains(id.GetString()!))
                        ids.Add(id.GetString()!);
        }
        catch { }
        return ids;
    }

    /// <summary>
    /// Set a note on the log entry whose TimeUtc matches (pure text transform).
    /// Returns the rewritten lines plus whether something was changed.
    /// </summary>
    public static (List<string> lines, bool changed) SetNoteInLog(IEnumerable<string> lines, DateTime timeUtc, string note)
    {
        var outLines = new List<string>();
        bool changed = false;
        foreach (var raw in lines ?? Array.Empty<string>())
        {
            string line = raw;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    if (System.Text.Json.Nodes.JsonNode.Parse(raw) is System.Text.Json.Nodes.JsonObject node)
                    {
                        var ts = node["TimeUtc"];
                        // Times are compared after conversion to UTC, so the same instant written
                        // with a different offset still matches. Every matching line is updated,
                        // not just the first.
                        if (ts != null && DateTime.TryParse(ts.GetValue<string>(),
                                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                            && t.ToUniversalTime() == timeUtc.ToUniversalTime())
                        {
                            node["Note"] = note ?? "";
                            line = node.ToJsonString(new System.Text.Json.JsonSerializerOptions
                            { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                            changed = true;
                        }
                    }
                }
                catch { }
            }
            outLines.Add(line);
        }
        return (outLines, changed);
    }
}
