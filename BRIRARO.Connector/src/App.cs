/*
 * Sets up the desktop application with a dark Fluent theme and a main window whose close button
 * hides it to the tray. Command-line arguments select optional paths: writing an update-start
 * marker file, starting hidden, or saving a preview and then exiting. Requests from a second
 * instance are posted to the UI thread to reactivate the window.
 */
using BRIRARO.Connector.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BRIRARO.Connector;

public sealed class App : Avalonia.Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Explicit shutdown keeps the process running while the window is hidden, so only the
            // tray callback or the preview path ends it.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var window = new MainWindow();
            desktop.MainWindow = window;
            if (Program.Instance != null) Program.Instance.OpenRequested += () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(window.ActivateFromSecondInstance);
            window.ConfigureTray(() => desktop.Shutdown());
            if (desktop.Args?.FirstOrDefault(arg => arg.StartsWith("--update-ready=", StringComparison.Ordinal)) is {} readyArgument)
            {
                window.BeginUpdateStartConfirmation();
                var readyFile = Path.GetFullPath(readyArgument["--update-ready=".Length..]);
                var updateDirectory = Path.GetFullPath(Path.Combine(new ConnectorPaths().DataDir, "updates")) + Path.DirectorySeparatorChar;
                // The ready file must lie inside the updates folder under the data directory and
                // be named ready- plus 32 lowercase hex characters. Otherwise startup throws
                // before the window opens. The path comparison ignores case only on Windows.
                if (!readyFile.StartsWith(updateDirectory, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                    || !Regex.IsMatch(Path.GetFileName(readyFile), @"^ready-[a-f0-9]{32}\.txt$")) throw new InvalidDataException("Der Update-Auftrag enthält keinen gültigen Pfad für die Startbestätigung.");
                window.Opened += (_, _) =>
                {
                    // Write failures are reported to the window instead of propagating.
                    try { File.WriteAllText(readyFile, "ready"); window.ConfirmUpdateStart(); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException) { window.ReportUpdateStartProblem(error); }
                };
            }
            if (desktop.Args?.Contains("--tray", StringComparer.Ordinal) == true && TrayHost.CanStartHidden())
            {
                var initialOpen = true;
                // The flag makes only the first Opened event hide the window, so later activations
                // show it.
                window.Opened += (_, _) => { if (initialOpen) { initialOpen = false; window.Hide(); } };
            }
            // Closing is cancelled unless Exiting is set.
            window.Closing += (_, args) => { if (!window.Exiting) { args.Cancel = true; window.Hide(); } };
            desktop.Exit += (_, _) => window.Dispose();
            if (desktop.Args?.FirstOrDefault(arg => arg.StartsWith("--capture-preview=", StringComparison.Ordinal)) is {} previewArgument)
            {
                var path = previewArgument["--capture-preview=".Length..];
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    // Capture waits seven seconds, and the finally block shuts down even if saving
                    // fails.
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(7));
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        try { window.SavePreview(path); }
                        finally { desktop.Shutdown(); }
                    });
                });
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
