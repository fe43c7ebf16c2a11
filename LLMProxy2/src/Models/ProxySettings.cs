/*
 * Plain mutable settings holders: a model-name mapping from string to string, header key/value
 * pairs, and a watchdog with one master switch and seven conditions of the same shape.
 */
namespace LLMProxy2.Models;

public sealed class ModelMappings
{
    public Dictionary<string, string> Mappings { get; set; } = new();
}

public sealed class ProxyHeader
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class WatchdogSettings
{
    /// <summary>
    /// The master switch; each condition also carries its own Enabled flag and Required flag.
    /// </summary>
    public bool Enabled { get; set; }
    public WatchdogConditionSetting Disk { get; set; } = new();
    public WatchdogConditionSetting Clock { get; set; } = new();
    public WatchdogConditionSetting Process { get; set; } = new();
    public WatchdogConditionSetting GpuTemp { get; set; } = new();
    public WatchdogConditionSetting Vram { get; set; } = new();
    public WatchdogConditionSetting Ram { get; set; } = new();
    public WatchdogConditionSetting BackendLoaded { get; set; } = new();
}

public sealed class WatchdogConditionSetting
{
    public bool Enabled { get; set; }
    public bool Required { get; set; }
    /// <summary>GB, minutes or °C, depending on the rule.</summary>
    public double Threshold { get; set; }
    /// <summary>The process name for the process rule.</summary>
    public string Text { get; set; } = "";
}
