using System.Runtime.InteropServices;
using BRIRARO.Connector.Platform;

namespace BRIRARO.Connector;

/// <summary>
/// Crash log in the data folder (startup.log), written from any thread. The program is a window
/// application without a console, so a failed start is also shown to the user.
/// </summary>
public static class StartupDiagnostics
{
    private static readonly object Gate = new();

    public static void Write(Exception exception)
    {
        try
        {
            var dataDir = new ConnectorPaths().DataDir;
            Directory.CreateDirectory(dataDir);
            lock (Gate)
                File.AppendAllText(Path.Combine(dataDir, "startup.log"), $"{DateTimeOffset.Now:O} {exception}{Environment.NewLine}");
        }
        catch
        {
            // The log must never be the reason the program ends.
        }
    }

    public static void Report(Exception exception)
    {
        Write(exception);
        var text = "Der BRIRARO Connector konnte nicht starten: " + exception.Message;
        try
        {
            if (OperatingSystem.IsWindows()) MessageBoxW(IntPtr.Zero, text, "BRIRARO Connector", 0x10);
            else Console.Error.WriteLine(text);
        }
        catch
        {
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
