/*
 * Entry point that picks a mode from the arguments: a status query, a portable-update helper run,
 * or the desktop UI. Only the primary instance starts the UI; any other instance asks the primary
 * to activate and then exits. Exceptions caught here are reported and give exit code 1, while
 * exceptions that escape on any thread are written to startup diagnostics.
 */
using Avalonia;
using BRIRARO.Connector.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using System;

namespace BRIRARO.Connector;

internal static class Program
{
    internal static ConnectorInstance? Instance { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // The handler also covers exceptions outside the try block below; exception objects that
        // are not Exception are ignored.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            if (eventArgs.ExceptionObject is Exception exception)
                StartupDiagnostics.Write(exception);
        };

        try
        {
            // Matches only when "--status" is the sole argument; extra arguments fall through to
            // normal startup.
            if (args.Length == 1 && args[0] == "--status")
                return StatusCommand.Run(new ConnectorPaths().DataDir);

            if (args.Length == 1
                && args[0].StartsWith("--apply-portable-update=", StringComparison.Ordinal))
            {
                // Takes everything after the '=', so "--apply-portable-update=abc" yields "abc".
                // Main is synchronous, so the helper's result is waited on by blocking.
                string offer = args[0]["--apply-portable-update=".Length..];
                return BRIRARO.Connector.Platform.Updates.PortableUpdateApplier
                    .RunHelperAsync(offer).GetAwaiter().GetResult();
            }

            ConnectorInstance instance = new(new ConnectorPaths().DataDir);
            try
            {
                if (!instance.IsPrimary)
                {
                    // A failed activation becomes an exception that the outer catch reports,
                    // giving exit code 1; a successful one ends this process with 0.
                    if (!instance.ActivatePrimaryAsync().GetAwaiter().GetResult())
                        throw new InvalidOperationException(
                            "Eine andere Instanz oder Installation belegt den Connector. Schliesse den laufenden Vorgang ab und starte danach erneut.");
                    return 0;
                }

                // Set before Avalonia starts so the app can reach the instance;
                // StartWithClassicDesktopLifetime returns only when the desktop lifetime ends.
                Instance = instance;
                AppBuilder.Configure<App>()
                          .UsePlatformDetect()
                          .LogToTrace()
                          .StartWithClassicDesktopLifetime(args);
                return 0;
            }
            finally
            {
                // Runs on every path after construction, including the early return of a secondary
                // instance.
                instance?.Dispose();
            }
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Report(exception);
            return 1;
        }
    }
}
