/*
 * Loads the application's JSON settings file, creating or repairing it from an embedded default
 * JSON string, and exposes typed getters with defaults and clamps. ConfigRecovery does the file
 * repair, and ConfigurationService runs it once in its constructor before building a configuration
 * root that reloads when the file changes. UpdateSetting edits one value in the file and reloads
 * the root. ResetToDefault overwrites the file with the default after a backup and rebuilds the
 * root. Getters that read settings do so on every call, so edits show up in their next result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public static class ConfigRecovery
{
    /// <summary>
    /// Created means the file was missing; Recovered means an unparseable file was replaced.
    /// </summary>
    public enum Outcome { Ok, Created, Recovered }

    /// <summary>
    /// A parseable file is left untouched. For example, a file holding only "{" is copied to its
    /// path plus ".corrupt.json", replacing any earlier copy, and then overwritten with the
    /// default; failures while writing the default propagate to the caller.
    /// </summary>
    public static Outcome EnsureUsable(string path, string defaultJson)
    {
        if (!File.Exists(path))
        {
            File.WriteAllText(path, defaultJson);
            return Outcome.Created;
        }

        string text;
        // A read failure counts as empty text, so an unreadable file is treated as broken and
        // replaced.
        try { text = File.ReadAllText(path); } catch { text = ""; }

        if (IsParseableJson(text)) return Outcome.Ok;

        // Defekte Datei geht nie verloren – sichern, bevor der Default sie ersetzt.
        try { File.Copy(path, path + ".corrupt.json", overwrite: true); } catch { /* best effort */ }
        File.WriteAllText(path, defaultJson);
        return Outcome.Recovered;
    }

    /// <summary>
    /// Always overwrites the file. The copy to ".bak.json" is attempted only when the file exists,
    /// and a failed copy is ignored.
    /// </summary>
    public static void ForceRestore(string path, string defaultJson)
    {
        try { if (File.Exists(path)) File.Copy(path, path + ".bak.json", overwrite: true); }
        catch { /* Backup ist nur Sicherheitsnetz */ }
        File.WriteAllText(path, defaultJson);
    }

    /// <summary>
    /// Accepts any JSON value, so "[]" or "42" passes just like an object; null, empty or
    /// whitespace text fails.
    /// </summary>
    public static bool IsParseableJson(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        try { using var doc = JsonDocument.Parse(text); return true; }
        catch { return false; }
    }
}

public class ConfigurationService : IDisposable
{
    private readonly string _configPath;
    private IConfigurationRoot _configuration;
    // Eingebettete Standardkonfiguration = einzige Quelle für Kopie/Rücksetzung;
    // kein Zugriff auf ein (möglicherweise vom Proxy überschriebenes) appsettings.default.json.
    private readonly string _defaultJson;

    /// <summary>
    /// The order matters: the default is validated before any disk access, the directory must exist
    /// before the repair writes into it, and the repair must finish before the configuration root
    /// reads the file.
    /// </summary>
    public ConfigurationService(string configPath = null, string defaultJson = "{}")
    {
        _configPath = Path.GetFullPath(configPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"));
        _defaultJson = defaultJson;

        if (!ConfigRecovery.IsParseableJson(defaultJson))
            throw new ArgumentException("Ungültige Standardkonfiguration.", nameof(defaultJson));

        Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);

        // Repair failures are only logged, so construction continues and builds the configuration
        // from whatever file exists.
        try
        {
            var outcome = ConfigRecovery.EnsureUsable(_configPath, _defaultJson);
            if (outcome != ConfigRecovery.Outcome.Ok)
                TryLogRecovery($"appsettings.json {outcome} from embedded default at startup.");
        }
        catch (Exception ex)
        {
            TryLogRecovery("config self-heal failed: " + ex.Message);
        }

        _configuration = BuildConfiguration();
        // The default tenant base URL is pushed to the resolver once here; later reloads and
        // resets do not repeat this call.
        JumpServerEndpointResolver.ConfigureDefaultTenantBaseUrl(GetDefaultTenantBaseUrl());
    }

    /// <summary>
    /// The file is optional, so a missing file gives an empty configuration instead of an
    /// exception, and reloadOnChange picks up edits made on disk.
    /// </summary>
    private IConfigurationRoot BuildConfiguration()
    {
        var configDir = Path.GetDirectoryName(_configPath) ?? AppDomain.CurrentDomain.BaseDirectory;
        return new ConfigurationBuilder()
            .SetBasePath(configDir)
            .AddJsonFile(Path.GetFileName(_configPath), optional: true, reloadOnChange: true)
            .Build();
    }

    /// <summary>Erzwingt die eingebettete Standardkonfiguration (mit Backup der aktuellen) und
    /// baut die Werte neu auf. Rückgabe: Backup-Pfad der vorherigen Datei.</summary>
    public string ResetToDefault()
    {
        ConfigRecovery.ForceRestore(_configPath, _defaultJson);
        (_configuration as IDisposable)?.Dispose();
        _configuration = BuildConfiguration();
        // This backup path is returned even when no file existed and no backup was written.
        return _configPath + ".bak.json";
    }

    /// <summary>
    /// Appends one line with an ISO 8601 UTC timestamp to logs/config-recovery.log beside the
    /// settings file; any I/O failure is swallowed.
    /// </summary>
    private void TryLogRecovery(string message)
    {
        try
        {
            var logsDir = Path.Combine(Path.GetDirectoryName(_configPath)!, "logs");
            Directory.CreateDirectory(logsDir);
            File.AppendAllText(
                Path.Combine(logsDir, "config-recovery.log"),
                $"{DateTime.UtcNow:o} {message}{Environment.NewLine}");
        }
        catch
        {
            // Startup darf nicht an Logging scheitern.
        }
    }

    public string GetDeepSeekApiKey() => _configuration["DeepSeek:ApiKey"] ?? "";

    // AdminSecret is NOT stored in the shipped appsettings.json — it is provisioned by the operator
    // on each VM. If absent, fall back to the embedded default configuration.
    private string ReadDefaultAdminSecret()
    {
        // Parses the embedded default on every call. Returns an empty string when JumpServer or
        // AdminSecret is absent or the value is JSON null.
        using var doc = JsonDocument.Parse(_defaultJson);
        return doc.RootElement.TryGetProperty("JumpServer", out var js)
            && js.TryGetProperty("AdminSecret", out var secret)
            ? (secret.GetString() ?? "")
            : "";
    }
    public string GetDeepSeekBaseUrl() => _configuration["DeepSeek:BaseUrl"] ?? "https://api.deepseek.com";
    
    /// <summary>The fleet's model map; the status reporter fills it, the request rewriter reads it.</summary>
    public ModelMapStore ModelMap { get; } = new();

    public ModelMappings LoadModelMappings()
    {
        // Copies the current model map into a new case-insensitive dictionary, so callers hold a
        // snapshot that later map updates do not alter.
        return new ModelMappings { Mappings = new(ModelMap.CurrentMap(), StringComparer.OrdinalIgnoreCase) };
    }
    
    public JumpServerConfig LoadJumpServerConfig()
    {
        // Missing or non-integer values fall back per field, so a PollIntervalMs of "fast" gives
        // 1000. CustomerId is always empty. AdminSecret falls back to the default only when the
        // key is absent, not when it holds an empty string.
        return new JumpServerConfig
        {
            CustomerId = "",
            Url = _configuration["JumpServer:Url"] ?? "",
            ClientId = _configuration["JumpServer:ClientId"] ?? "local_worker",
            PollIntervalMs = int.TryParse(_configuration["JumpServer:PollIntervalMs"], out var v) ? v : 1000,
            MinPollIntervalMs = int.TryParse(_configuration["JumpServer:MinPollIntervalMs"], out var v2) ? v2 : 1000,
            MaxPollIntervalMs = int.TryParse(_configuration["JumpServer:MaxPollIntervalMs"], out var v3) ? v3 : 10000,
            HotWindowSeconds = int.TryParse(_configuration["JumpServer:HotWindowSeconds"], out var v4) ? v4 : 3600,
            WarmWindowSeconds = int.TryParse(_configuration["JumpServer:WarmWindowSeconds"], out var v5) ? v5 : 3600,
            TimeoutMs = int.TryParse(_configuration["JumpServer:TimeoutMs"], out var v6) ? v6 : 3600000,
            AdminUrl = _configuration["JumpServer:AdminUrl"] ?? "",
            AdminSecret = _configuration["JumpServer:AdminSecret"] ?? ReadDefaultAdminSecret()
        };
    }

    public string GetDefaultTenantBaseUrl()
        => _configuration["JumpServer:DefaultTenantBaseUrl"] ?? "https://relay.example/apps/proxy";

    /// <summary>
    /// Boolean getters follow two patterns: "TryParse &amp;&amp; v" defaults to false, and
    /// "!TryParse || v" defaults to true. So an unparseable value such as "yes" enables monitoring
    /// but not the local proxy.
    /// </summary>
    public bool IsLocalProxyEnabled() => bool.TryParse(_configuration["LocalProxy:Enabled"], out var v) && v;
    public int GetLocalProxyPort() => int.TryParse(_configuration["LocalProxy:Port"], out var v) ? v : 1234;
    
    /// <summary>
    /// Reads entries of AdditionalHeaders that have Key and Value children. Entries without a Key
    /// are skipped, and a missing Value becomes an empty string.
    /// </summary>
    public List<ProxyHeader> GetAdditionalHeaders()
    {
        var list = new List<ProxyHeader>();
        var section = _configuration.GetSection("AdditionalHeaders");
        if (section.Exists())
        {
            foreach (var child in section.GetChildren())
            {
                var k = child["Key"] ?? "";
                var val = child["Value"] ?? "";
                if (!string.IsNullOrEmpty(k)) list.Add(new ProxyHeader { Key = k, Value = val });
            }
        }
        return list;
    }

    public bool IsMonitoringEnabled() => !bool.TryParse(_configuration["Monitoring:Enabled"], out var v) || v;
    public string GetMonitoringIngestUrl()
    {
        var u = _configuration["Monitoring:IngestUrl"];
        // Migrate stale DEFAULT configs that still have the old upstream path
        // (e.g. shipped appsettings from before the JumpServer move). Leaves an
        // explicitly custom but non-matching URL intact.
        if (string.IsNullOrWhiteSpace(u)) return "https://relay.example/apps/proxy/monitor/api.ashx?action=status";
        // The match is case-insensitive and can sit anywhere in the URL.
        if (u.IndexOf("/apps/llmproxy/", StringComparison.OrdinalIgnoreCase) >= 0)
            return "https://relay.example/apps/proxy/monitor/api.ashx?action=status";
        return u;
    }
    /// <summary>
    /// Parsed values below 5 are raised to 5, so "2" yields 5; a missing or non-numeric value
    /// yields 30.
    /// </summary>
    public int GetMonitoringIntervalSeconds() => int.TryParse(_configuration["Monitoring:IntervalSeconds"], out var v) ? Math.Max(5, v) : 30;
    public string GetMonitoringSecret() => _configuration["Monitoring:Secret"] ?? "";
    public string GetMonitoringClientId()
    {
        var c = _configuration["Monitoring:ClientId"];
        return !string.IsNullOrWhiteSpace(c) ? c.Trim() : Environment.MachineName;
    }
    public bool IsMonitoringRequestLogEnabled() => !bool.TryParse(_configuration["Monitoring:RequestLogEnabled"], out var v) || v;
    /// <summary>
    /// Clamped to 1..50, so "0" yields 1 and "100" yields 50.
    /// </summary>
    public int GetMonitoringRequestLogCount() => int.TryParse(_configuration["Monitoring:RequestLogCount"], out var v) ? Math.Clamp(v, 1, 50) : 10;
    /// <summary>
    /// Clamped to 0..2000, so a preview length of 0 is accepted here.
    /// </summary>
    public int GetMonitoringRequestLogPreviewChars() => int.TryParse(_configuration["Monitoring:RequestLogPreviewChars"], out var v) ? Math.Clamp(v, 0, 2000) : 200;
    public int GetMonitoringRequestLogEveryNth() => int.TryParse(_configuration["Monitoring:RequestLogEveryNth"], out var v) ? Math.Max(1, v) : 4;

    public bool GetEnableFileLogging() => bool.TryParse(_configuration["Logging:EnableFileLogging"], out var v) && v;
    public bool GetAutoStartEnabled() => bool.TryParse(_configuration["App:AutoStartEnabled"], out var autoStartEnabled) && autoStartEnabled;
    /// <summary>
    /// Returned as written, without checking the time format.
    /// </summary>
    public string GetRestartTime() => _configuration["App:RestartTime"] ?? "03:00";
    public bool IsUpdatesEnabled() => !bool.TryParse(_configuration["Updates:Enabled"], out var v) || v;
    public bool IsUpdateCheckOnStartupEnabled() => !bool.TryParse(_configuration["Updates:CheckOnStartup"], out var v) || v;
    public string GetUpdateLatestUrl()
        => _configuration["Updates:LatestUrl"] ?? "https://relay.example/apps/proxy/downloads/latest.ashx";
    public bool IsAutoUpdateEnabled()
        => !bool.TryParse(_configuration["Updates:AutoInstallEnabled"], out var v) || v;
    public int GetAutoUpdateCheckMinutes()
        => int.TryParse(_configuration["Updates:AutoCheckMinutes"], out var v) ? Math.Max(5, v) : 60;
    public int GetAutoUpdateForceInstallAfterHours()
        => int.TryParse(_configuration["Updates:ForceInstallAfterHours"], out var v) ? Math.Max(1, v) : 48;
    public string GetProvisioningModelsDir()
        => _configuration["Provisioning:ModelsDir"] ?? "";

    /// <summary>
    /// Watchdog.Enabled is false unless it parses as true, and each condition gets its own defaults
    /// for Enabled, Required and Threshold.
    /// </summary>
    public WatchdogSettings GetWatchdogSettings()
    {
        bool.TryParse(_configuration["Watchdog:Enabled"], out bool enabled);

        return new WatchdogSettings
        {
            Enabled = enabled,
            Disk = ReadWatchdogCond("Disk", true, true, 2),
            Clock = ReadWatchdogCond("Clock", true, false, 5),
            Process = ReadWatchdogCond("Process", true, true, 0),
            GpuTemp = ReadWatchdogCond("GpuTemp", true, false, 90),
            Vram = ReadWatchdogCond("Vram", false, false, 0),
            Ram = ReadWatchdogCond("Ram", true, false, 2),
            BackendLoaded = ReadWatchdogCond("BackendLoaded", true, true, 0)
        };
    }

    /// <summary>
    /// Each field falls back to its default on its own. For example, a Ram section holding only
    /// Threshold "2.5" gives Enabled true, Required false and Threshold 2.5. The threshold is
    /// parsed with invariant culture, so a decimal point works on any machine locale.
    /// </summary>
    private WatchdogConditionSetting ReadWatchdogCond(string name, bool enDef, bool reqDef, double thDef, string txtDef = "")
    {
        var section = _configuration.GetSection("Watchdog:" + name);
        
        bool.TryParse(section["Enabled"], out bool en);
        bool.TryParse(section["Required"], out bool req);
        
        double.TryParse(
            section["Threshold"], 
            System.Globalization.NumberStyles.Any, 
            System.Globalization.CultureInfo.InvariantCulture, 
            out double th
        );

        return new WatchdogConditionSetting
        {
            Enabled = bool.TryParse(section["Enabled"], out _) ? en : enDef,
            Required = bool.TryParse(section["Required"], out _) ? req : reqDef,
            Threshold = double.TryParse(section["Threshold"], NumberStyles.Any, CultureInfo.InvariantCulture, out _) ? th : thDef,
            Text = section["Text"] ?? txtDef
        };
    }

    /// <summary>
    /// Walks the colon-separated key through the file's JSON, creating missing levels and replacing
    /// any non-object value on the path with an empty object. For example, "Watchdog:Ram:Threshold"
    /// with "3" writes the integer 3 there. Property lookup here is case-sensitive, unlike
    /// IConfiguration. Any exception, including one from an empty key, makes the method return
    /// false.
    /// </summary>
    public bool UpdateSetting(string key, string value)
    {
        try
        {
            // 1. Als JsonNode laden
            var jsonString = File.ReadAllText(_configPath);
            if (JsonNode.Parse(jsonString) is not JsonObject rootObject) return false;

            var keys = key.Split(':', StringSplitOptions.RemoveEmptyEntries);
            JsonObject current = rootObject;

            // 2. Durch die Ebenen navigieren (z.B. "Watchdog" -> "Ram")
            for (int i = 0; i < keys.Length - 1; i++)
            {
                if (current[keys[i]] is not JsonObject nextNode)
                {
                    // Wenn der Bereich in der JSON fehlt, automatisch anlegen
                    nextNode = new JsonObject();
                    current[keys[i]] = nextNode;
                }
                current = nextNode;
            }

            // 3. Den eigentlichen Wert ändern
            current[keys[^1]] = CreateValue(value);

            // 4. Als ordentlich eingerückte JSON-Datei zurück auf die Festplatte schreiben
            File.WriteAllText(_configPath, rootObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

            // 5. Zwingen das globale Configuration-Objekt, die Datei neu zu laden!
            _configuration.Reload();

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Booleans and 32-bit integers are stored as JSON types and everything else as a string. So
    /// "True" becomes true and "42" becomes 42, but "3.5" or "99999999999" stay strings.
    /// </summary>
    private static JsonNode CreateValue(string v)
    {
        if (bool.TryParse(v, out bool b)) return JsonValue.Create(b)!;
        if (int.TryParse(v, out int i)) return JsonValue.Create(i)!;
        return JsonValue.Create(v)!;
    }

    public void Dispose()
    {
        (_configuration as IDisposable)?.Dispose();
    }
}
