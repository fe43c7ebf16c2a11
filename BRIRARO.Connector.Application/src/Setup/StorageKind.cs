using System.Runtime.InteropServices;

namespace BRIRARO.Connector.Application.Setup;

public enum StorageMedia
{
    Solid,
    Spinning,
    Unknown,
}

/// <summary>Whether a path lies on an SSD or a spinning disk; an HDD loads a model much more slowly.</summary>
public static class StorageKind
{
    /// <summary>Unknown where the system does not tell (Windows and macOS, network and virtual drives).</summary>
    public static StorageMedia Detect(string path)
    {
        try
        {
            if (!OperatingSystem.IsLinux()) return StorageMedia.Unknown;
            var full = Path.GetFullPath(path);
            // The mount with the longest matching mount point holds the path.
            var mount = File.ReadLines("/proc/mounts").Select(line => line.Split(' '))
                .Where(f => f.Length > 1 && (full == f[1] || full.StartsWith(f[1].TrimEnd('/') + "/")))
                .OrderByDescending(f => f[1].Length).FirstOrDefault();
            if (mount is null || !mount[0].StartsWith("/dev/")) return StorageMedia.Unknown;
            var device = Path.GetFileName(mount[0]);
            // A partition's queue lives with its disk: /sys/class/block/sda1/.. is sda.
            var block = Path.Combine("/sys/class/block", device);
            var rotational = File.Exists(Path.Combine(block, "queue", "rotational")) ? Path.Combine(block, "queue", "rotational") : Path.Combine(block, "..", "queue", "rotational");
            return File.ReadAllText(rotational).Trim() switch { "0" => StorageMedia.Solid, "1" => StorageMedia.Spinning, _ => StorageMedia.Unknown };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return StorageMedia.Unknown;
        }
    }
}

/// <summary>Memory for the model: physically available, available including the page file or swap, and installed.</summary>
public static class SystemMemory
{
    private enum Kind { Available, WithSwap, Total }

    public static long? FreeMemoryBytes() => Read(Kind.WithSwap);

    public static long? AvailablePhysicalBytes() => Read(Kind.Available);

    public static long? TotalPhysicalBytes() => Read(Kind.Total);

    private static long? Read(Kind kind)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
                return GlobalMemoryStatusEx(ref status)
                    ? (long)(kind switch { Kind.WithSwap => status.AvailablePageFile, Kind.Total => status.TotalPhysical, _ => status.AvailablePhysical })
                    : null;
            }
            if (!OperatingSystem.IsLinux()) return null;
            var info = File.ReadLines("/proc/meminfo").Select(line => line.Split(':')).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0]) * 1024);
            return kind == Kind.Total ? info["MemTotal"] : info["MemAvailable"] + (kind == Kind.WithSwap ? info.GetValueOrDefault("SwapFree") : 0);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or KeyNotFoundException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
}
