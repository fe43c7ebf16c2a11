using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BRIRARO.Connector.Application.Setup;
using LLMProxy2.Abstractions;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace BRIRARO.Connector.Platform;

/// <summary>
/// The host's readings: CPU and RAM from the operating system, NVIDIA GPUs through nvidia-smi, and
/// the seconds since the user's last input (X11 screen-saver extension, GetLastInputInfo). What a
/// system cannot tell stays unavailable or null; nothing here throws.
/// </summary>
public sealed class ConnectorTelemetryService : IHardwareInfo, IIdleProbe
{
    /// <summary>
    /// Busy and total ticks of the previous reading. CPU percent is the ratio of their differences.
    /// </summary>
    private (ulong Busy, ulong Total)? _lastCpu;
    /// <summary>
    /// Set once nvidia-smi cannot be started, and never cleared for the life of this instance.
    /// </summary>
    private bool _noSmi;

    public HostTelemetry Sample()
    {
        var sample = new HostTelemetry { Name = Environment.MachineName };
        try
        {
            if (Cpu() is { } cpu)
            {
                // The first reading has nothing to compare with, so it measures over a quarter second.
                if (_lastCpu is null) { _lastCpu = cpu; Thread.Sleep(250); cpu = Cpu()!.Value; }
                // Example: busy grows by 300 and total by 1200 ticks between readings → 25 %.
                var (busy, total) = (cpu.Busy - _lastCpu!.Value.Busy, cpu.Total - _lastCpu.Value.Total);
                _lastCpu = cpu;
                // Equal readings give a total of 0. CPU then counts as unavailable instead of
                // dividing by zero.
                sample.CpuAvailable = total > 0;
                sample.CpuPercent = total > 0 ? 100.0 * busy / total : 0;
            }
            if (Memory() is { } memory)
            {
                sample.MemoryAvailable = true;
                sample.RamTotalMb = memory.TotalMb;
                sample.RamUsedMb = memory.TotalMb - memory.AvailableMb;
                sample.RamUsedPercent = 100.0 * sample.RamUsedMb / memory.TotalMb;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or KeyNotFoundException)
        {
        }
        sample.Gpus = NvidiaGpus();
        return sample;
    }

    public double? IdleSeconds()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
                return GetLastInputInfo(ref info) ? (uint)Environment.TickCount - info.Time : null;
            }
            // Without DISPLAY there is no X server to open, so the idle time is unknown.
            if (!OperatingSystem.IsLinux() || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return null;
            var display = XOpenDisplay(null);
            if (display == IntPtr.Zero) return null;
            try
            {
                // The info block is freed and the display closed on every path, including a failed
                // query.
                var info = XScreenSaverAllocInfo();
                try
                {
                    // XScreenSaverQueryInfo returns zero when the server lacks the extension. Idle
                    // is in milliseconds.
                    return XScreenSaverQueryInfo(display, XDefaultRootWindow(display), info) != 0 ? Marshal.PtrToStructure<XScreenSaverInfo>(info).Idle / 1000.0 : null;
                }
                finally { XFree(info); }
            }
            finally { XCloseDisplay(display); }
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            // A missing libX11 or libXss leaves the idle time unknown instead of failing.
            return null;
        }
    }

    private static (ulong Busy, ulong Total)? Cpu()
    {
        if (OperatingSystem.IsWindows())
            return GetSystemTimes(out var idle, out var kernel, out var user) ? (kernel + user - idle, kernel + user) : null;
        if (!OperatingSystem.IsLinux()) return null;
        // First line of /proc/stat: user nice system idle iowait irq softirq steal ...
        var fields = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(ulong.Parse).ToArray();
        var total = fields.Aggregate(0UL, (a, b) => a + b);
        // Idle and iowait (fields 3 and 4) count as not busy. Steal and the other fields count as
        // busy.
        return (total - fields[3] - fields[4], total);
    }

    private static (long TotalMb, long AvailableMb)? Memory() =>
        SystemMemory.TotalPhysicalBytes() is long total && SystemMemory.AvailablePhysicalBytes() is long available ? (total >> 20, available >> 20) : null;

    private List<GpuInfo> NvidiaGpus()
    {
        if (_noSmi) return [];
        try
        {
            using var smi = Process.Start(new ProcessStartInfo("nvidia-smi", HardwareBench.SmiQuery) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
            // Output is read while waiting, so a full pipe cannot stall nvidia-smi before it
            // exits.
            var output = smi.StandardOutput.ReadToEndAsync();
            // A hung nvidia-smi is killed after three seconds and this sample reports no GPUs. The
            // next sample tries again.
            if (!smi.WaitForExit(3000)) { smi.Kill(); return []; }
            return HardwareBench.ParseSmiCsv(output.Result).Select(g => new GpuInfo
            {
                Name = g.Name, UtilAvailable = true, UtilPercent = g.UtilPercent, VramUsedMb = g.VramUsedMb, VramTotalMb = g.VramTotalMb, TempC = g.TempC,
            }).ToList();
        }
        catch (Win32Exception)
        {
            // No NVIDIA driver here; it is not looked for again.
            _noSmi = true;
            return [];
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo { public uint Size; public uint Time; }

    [StructLayout(LayoutKind.Sequential)]
    private struct XScreenSaverInfo { public IntPtr Window; public int State, Kind; public ulong TilOrSince, Idle, EventMask; }

    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInputInfo info);
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
    [DllImport("libXss.so.1")] private static extern IntPtr XScreenSaverAllocInfo();
    [DllImport("libXss.so.1")] private static extern int XScreenSaverQueryInfo(IntPtr display, IntPtr drawable, IntPtr info);
}
