using System.ComponentModel;
using System.Diagnostics;

namespace BRIRARO.Connector.Platform;

/// <summary>Whether the desktop shows tray icons, so a start in the tray leaves a way back to the window.</summary>
public static class TrayHost
{
    /// <summary>
    /// Windows and macOS always have one. On Linux a tray icon needs a StatusNotifier host on the
    /// session bus; without one a hidden window could never be reopened.
    /// </summary>
    public static bool CanStartHidden()
    {
        if (!OperatingSystem.IsLinux()) return true;
        try
        {
            using var query = Process.Start(new ProcessStartInfo("dbus-send",
                "--session --print-reply --dest=org.freedesktop.DBus /org/freedesktop/DBus org.freedesktop.DBus.NameHasOwner string:org.kde.StatusNotifierWatcher")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
            var answer = query.StandardOutput.ReadToEnd();
            return query.WaitForExit(3000) && query.ExitCode == 0 && answer.Contains("boolean true");
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
