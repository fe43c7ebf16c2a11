namespace LLMProxy2.Models;

/// <summary>One sample of the host; readings whose *Available flag is false are not measured.</summary>
public sealed class HostTelemetry
{
    public string Name { get; set; } = "";
    /// <summary>Null until the first real sample.</summary>
    public DateTimeOffset? SampledAtUtc { get; set; }
    public bool CpuAvailable { get; set; }
    public double CpuPercent { get; set; }
    public bool MemoryAvailable { get; set; }
    public long RamUsedMb { get; set; }
    public long RamTotalMb { get; set; }
    public double RamUsedPercent { get; set; }
    public List<GpuInfo> Gpus { get; set; } = new();
}

public sealed class GpuInfo
{
    public string Name { get; set; } = "";
    public bool UtilAvailable { get; set; }
    public double UtilPercent { get; set; }
    public long VramUsedMb { get; set; }
    public long VramTotalMb { get; set; }
    /// <summary>True for integrated GPUs that borrow system memory; VramTotalMb is then an upper bound.</summary>
    public bool SharedMemory { get; set; }
    public double TempC { get; set; }
}

/// <summary>The kind of a GPU; the program only names the type.</summary>
public enum DeviceType
{
}
