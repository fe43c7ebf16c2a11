/*
 * Derives one ConnectorStatus from the window's flags and paints it onto the main screen, the tray
 * and the mode buttons. It also writes a plain-text status report to the data folder at most every
 * 15 seconds and runs the update cycle. CurrentState feeds both RefreshShell and
 * BuildStatusReport. TickUpdate is polled: when auto-update is on and the machine is idle it
 * applies a downloaded package, and otherwise it checks the feed every 30 minutes. A check can
 * chain into a download, and applying drains the worker before a platform applier replaces the
 * program. The _updateBusy flag keeps these steps one at a time, and each attempt uses a
 * cancellation source linked to the window lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BRIRARO.Connector.Application;
using BRIRARO.Connector.Application.Accounts;
using BRIRARO.Connector.Application.Setup;
using BRIRARO.Connector.Application.Status;
using BRIRARO.Connector.Application.Runtime;
using BRIRARO.Connector.Application.Updates;
using BRIRARO.Connector.Controls;
using BRIRARO.Connector.Platform;
using BRIRARO.Connector.Platform.Updates;
using LLMProxy2;
using LLMProxy2.Abstractions;
using LLMProxy2.Models;
using DeviceType = LLMProxy2.Models.DeviceType;
using GpuInfo = LLMProxy2.Models.GpuInfo;

namespace BRIRARO.Connector;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Tests conditions in a fixed order and returns the first match: preview, startup, exit,
    /// applying update, signed out, setup, no model, fleet loading, worker not started. Only a
    /// running worker reaches the presenter. Reordering changes what users see; for example, an
    /// exit requested during setup currently shows "Wird beendet".
    /// </summary>
    private ConnectorStatus CurrentState()
    {
        // A preview state wins over every real condition, including exit and update.
        if (_previewState is { } preview)
        {
            return preview;
        }

        if (!_startupDone)
        {
            return new ConnectorStatus(IconState: "setup", Title: "Wird gestartet", Detail: "Konto und Einrichtung werden geprüft.");
        }

        if (_exitRequested)
        {
            return new ConnectorStatus(IconState: "paused", Title: "Wird beendet", Detail: "Laufende Aufträge werden fertig gerechnet.", ActiveJobs: _workerHost.ActiveJobs);
        }

        // Both flags are required because _updateBusy alone is also set during a feed check or
        // download, and those must not hide the normal status.
        if (_updateBusy && _updateApplying)
        {
            return new ConnectorStatus(IconState: "setup", Title: "Update", Detail: _updateInfo.Text ?? "Update wird eingesetzt.");
        }

        if (!SignedIn)
        {
            return new ConnectorStatus(IconState: "signedout", Title: "Nicht angemeldet", Detail: "Verbinde den Connector mit deinem BRIRARO-Konto.");
        }

        if (_setupBusy)
        {
            return new ConnectorStatus(IconState: "setup", Title: "Einrichtung", Detail: _setupDetail.Text ?? "Einrichtung läuft.");
        }

        if (!_modelReady)
        {
            return new ConnectorStatus(IconState: "setup", Title: "Einrichtung offen", Detail: "Noch kein Modell bereit. Der Assistent führt dich durch.");
        }

        if (_fleetStarting)
        {
            // The runtime's own detail is passed through only while it reports preloading
            // progress; any other runtime detail is replaced by the generic loading text.
            return new ConnectorStatus(IconState: "setup", Title: "Modell lädt",
                Detail: _portableRuntime.Snapshot.Detail.StartsWith("Modell wird vorgeladen", StringComparison.Ordinal)
                    ? _portableRuntime.Snapshot.Detail
                    : "Dein Modell wird geladen und geprüft. Das kann einige Minuten dauern.");
        }

        if (!_workerHost.Started)
        {
            // A recorded fleet error turns the idle "off" state into an error with that message.
            return _fleetError is null
                ? new ConnectorStatus(IconState: "off", Title: "Nicht verbunden", Detail: "Dein Rechner ist noch nicht mit der Flotte verbunden.")
                : new ConnectorStatus(IconState: "error", Title: "Problem", Detail: _fleetError);
        }

        var decision = _workerHost.Decision;
        // The worker's problem text is passed on only in Backoff, so stale errors do not show in
        // other gate states.
        var snapshot = ConnectorStatusPresenter.Present(new ConnectorStatusInput(
            SignedIn: true,
            Gate: decision,
            ActiveJobs: _workerHost.ActiveJobs,
            Error: decision.State == GateState.Backoff ? _workerHost.ProblemDescription : null));

        // Ein Dienst, der sichtbar nicht mehr erreicht, schweigt gern —
        // das Fenster sagt es, solange die Sorge berechtigt ist.
        var pollOk = _workerHost.LastPollOkUtc;
        // Overrides ready or paused when the last successful poll is more than 60 seconds old.
        // MinValue means no poll yet and is not flagged. Example: last poll at 12:00:00, now
        // 12:01:05, gap 65 s, so the status becomes "Verbindung unterbrochen". Other icon states
        // are left unchanged.
        if (snapshot.IconState is "ready" or "paused"
            && pollOk != DateTime.MinValue
            && DateTime.UtcNow - pollOk > TimeSpan.FromSeconds(60))
        {
            // The with-expression keeps every other field of the presented snapshot, such as the
            // active job count.
            return snapshot with
            {
                IconState = "error",
                Title = "Verbindung unterbrochen",
                Detail = "Die Flotte ist gerade nicht erreichbar. Der Connector versucht es weiter.",
            };
        }

        return snapshot;
    }

    /// <summary>
    /// Computes the state once and pushes it to the status pill, the body screen, the mode buttons,
    /// the profile area and the tray. The update methods call it after each step so the shell
    /// follows the flags.
    /// </summary>
    private void RefreshShell()
    {
        var snapshot = CurrentState();
        var color = Ui.StateColor(snapshot.IconState);
        _stateDot.Background = color;
        _statePill.BorderBrush = color;
        // The pill fill is the state colour at 12 % opacity; the cast requires Ui.StateColor to
        // return a solid-colour brush.
        _statePill.Background = new SolidColorBrush(((ISolidColorBrush)color).Color, 0.12);
        _stateText.Text = snapshot.Title;
        ToolTip.SetTip(_statePill, snapshot.Detail);
        _diagnosePill.IsVisible = _promptLogging;
        // The badge marks a package that is downloaded but not yet applied, and it is hidden while
        // any update step runs.
        _updateBadge.IsVisible = _downloadedPackage is not null && !_updateBusy;

        // Drei Zustände, immer einer gleichzeitig: das Hochfahren, der
        // Einrichtungsassistent und die Bedienoberfläche.
        var wizard = _startupDone && (!SignedIn || !_modelReady || _wizardPinned);
        // Chooses the starting screen until startup is done, then the wizard when signed out,
        // without a model or pinned, and otherwise the cockpit.
        Control screen = !_startupDone ? _starting : wizard ? _wizard : _cockpit;
        // Content is assigned only when the screen changes, so a refresh does not reset a screen
        // that is already shown.
        if (!ReferenceEquals(_body.Content, screen))
        {
            _body.Content = screen;
        }

        if (wizard)
        {
            RefreshWizard();
        }
        else if (_startupDone)
        {
            RefreshCockpit(snapshot);
        }

        // Mode buttons count as active while the worker runs, or in preview only when a model and
        // an account exist; the preview always highlights the Auto mode.
        var provisioning = _workerHost.Started || _previewState is not null && _modelReady && SignedIn;
        ((Control)_modeSwitch.Parent!).IsVisible = SignedIn && _modelReady && !_wizardPinned;
        // In preview the highlighted button is always Auto, whatever mode the worker holds.
        var active = _previewState is not null ? ProvideMode.Auto : _workerHost.Mode;
        for (var i = 0; i < _modeButtons.Length; i++)
        {
            // ModeIndex turns the button position into the enum value it stands for, so the
            // comparison works whatever the button order.
            var isActive = provisioning && (int)active == ModeIndex(i);
            _modeButtons[i].Background = isActive ? Ui.Gradient(1) : Brushes.Transparent;
            _modeButtons[i].Foreground = isActive ? Ui.Ink : Ui.Soft;
            // Buttons are locked during shutdown and while an update is being applied, so the mode
            // cannot change under the drain.
            _modeButtons[i].IsEnabled = provisioning && !_exitRequested && !_updateApplying;
        }

        // Profilfeld: ohne Konto leer, sonst Name und E-Mail.
        var account = Account;
        _avatar.IsVisible = account is not null;
        _avatarInitials.Text = Initials(account?.Name);
        // The whole concatenation belongs to the non-null branch: the name, then the e-mail on a
        // second line if one exists. When signed out the header is empty.
        _avatarName.Header = account is null ? "" : account.Name
            + (string.IsNullOrWhiteSpace(account.Email) ? "" : "\n" + account.Email);
        _footer.IsVisible = account is not null && !wizard;
        RefreshAddress();

        if (_tray is not null)
        {
            // A "base" state uses the tray's "off" icon.
            _tray.Icon = TrayState(snapshot.IconState == "base" ? "off" : snapshot.IconState);
            // The tray tooltip is capped at 120 characters by Trim.
            _tray.ToolTipText = Trim($"BRIRARO Connector · {snapshot.Title} · {snapshot.Detail}", 120);
            _trayStatus.Header = snapshot.Title;
            for (var i = 0; i < _trayModes.Length; i++)
            {
                // Tray mode entries may be null and are skipped.
                if (_trayModes[i] is not null)
                {
                    _trayModes[i]!.IsEnabled = _workerHost.Started;
                    // Unlike the window buttons, tray checks reflect only the real worker mode and
                    // ignore preview.
                    _trayModes[i]!.IsChecked = _workerHost.Started
                        && (int)_workerHost.Mode == ModeIndex(i);
                }
            }
        }
    }

    /// <summary>
    /// Button positions map to modes explicitly, so the button order does not have to match the
    /// enum values; any index from 2 up means Off.
    /// </summary>
    private static int ModeIndex(int button) => button switch
    {
        0 => (int)ProvideMode.Auto,
        1 => (int)ProvideMode.On,
        _ => (int)ProvideMode.Off,
    };

    /// <summary>
    /// Returns "?" for a null or blank name. With two or more words it takes the first letters of
    /// the first and last word, and with one word only its first letter. Example: "anna maria
    /// schmidt" becomes "AS".
    /// </summary>
    private static string Initials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "?";
        }

        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var initials = parts.Length > 1 ? $"{parts[0][0]}{parts[^1][0]}" : parts[0][..1];
        return initials.ToUpperInvariant();
    }

    /// <summary>
    /// The result never exceeds max characters including the ellipsis. Example: a 130-character
    /// text with max 120 keeps 119 characters plus "…". It needs max of at least 1.
    /// </summary>
    private static string Trim(string text, int max) =>
        text.Length <= max ? text : text[..(max - 1)] + "…";

    /// <summary>
    /// Each call replaces the text and restarts the hide timer. Duration: 7 s for texts over 90
    /// characters, else 4.5 s.
    /// </summary>
    private void ShowToast(string text, IBrush? accent = null)
    {
        _toastText.Text = text;
        _toast.BorderBrush = accent ?? Ui.Line2;
        _toast.IsVisible = true;
        // The previous timer is stopped so an older toast's tick cannot hide the new one early.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(text.Length > 90 ? 7 : 4.5) };
        _toastTimer.Tick += (_, _) => { _toast.IsVisible = false; _toastTimer?.Stop(); };
        _toastTimer.Start();
    }

    private void OpenDrawer()
    {
        // The drawer is refreshed before it becomes visible, so it never opens with stale content.
        RefreshDrawer();
        _scrim.IsVisible = true;
        _drawer.IsVisible = true;
    }

    private void CloseDrawer()
    {
        _scrim.IsVisible = false;
        _drawer.IsVisible = false;
    }

    private void OpenWebsite()
    {
        try
        {
            // UseShellExecute lets the operating system open the URL with the default handler
            // instead of treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ConnectorEndpoints.Production.Web.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            // A failure to launch is reported as a toast, not thrown.
            ShowToast("Webseite konnte nicht geöffnet werden: " + error.Message, Ui.Amber);
        }
    }

    // ------------------------------------------------------------
    // Statusdatei für Dritte
    //
    // Eine selbst enthaltende Textdatei, die eine Administratorin lesen, kopieren
    // und dem Support schicken kann, ohne die Anwendung starten zu müssen. Sie
    // enthält Tokens nicht, aber Kontonamen, den Worker-Zustand und Messwerte.
    // ------------------------------------------------------------
    private string StatusFilePath => System.IO.Path.Combine(_paths.DataDir, StatusFileName);

    /// <summary>
    /// Writes the report at most once per 15 seconds and never in preview mode.
    /// </summary>
    private void WriteStatusIfDue()
    {
        if (_previewMode || DateTimeOffset.UtcNow < _nextStatusWrite)
        {
            return;
        }

        // The next deadline is set before writing, so a failed write is not retried until the
        // interval has passed.
        _nextStatusWrite = DateTimeOffset.UtcNow.AddSeconds(15);
        try
        {
            System.IO.Directory.CreateDirectory(_paths.DataDir);
            // Writing to a .tmp file and then moving it over the target means readers see either
            // the old or the new complete report, never a partial one.
            System.IO.File.WriteAllText(StatusFilePath + ".tmp", BuildStatusReport(), new UTF8Encoding(false));
            System.IO.File.Move(StatusFilePath + ".tmp", StatusFilePath, overwrite: true);
        }
        catch (IOException)
        {
            // Die Datei ist ein Hilfsmittel. Ist der Datenträger voll oder gerade
            // gesperrt, soll die Anwendung dadurch nicht fehlerhaft wirken.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Builds the report as "Label: value" lines under bracketed sections, using invariant culture
    /// so numbers and times look the same on every system. The local AppendRow and FormatSize
    /// helpers write into the same builder.
    /// </summary>
    private string BuildStatusReport()
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var output = new StringBuilder();
        var status = CurrentState();

        output.Append("BRIRARO Connector Statusbericht\n");
        AppendRow("Erstellt", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", culture));
        AppendRow("Version", Version + " · " + Platform);
        AppendRow("Programm", AppContext.BaseDirectory);
        AppendRow("Datenordner", _paths.DataDir);

        output.Append("\n[Zustand]\n");
        AppendRow("Status", status.Title);
        AppendRow("Detail", status.Detail);
        AppendRow("Konto", Account is { } account ? $"{account.Name} ({account.UserRef})" : "nicht angemeldet");
        AppendRow("Node-ID", _account.Session?.NodeId ?? "");
        AppendRow("Relay", Account is { } node ? $"{node.Node.RelayUrl} · Tenant {node.Node.Tenant}" : "");
        // Shows the mode and whether the gate accepts new jobs, with its reason, only while the
        // worker runs.
        AppendRow("Bereitstellen", _workerHost.Started
            ? $"verbunden · Modus {_workerHost.Mode} · neue Aufträge {(_workerHost.Decision.AcceptNewJobs ? "ja" : "nein")} ({_workerHost.Decision.Reason})"
            : "nicht verbunden");
        // MinValue means the relay has not answered yet; other times are converted to local time.
        AppendRow("Letzter Relay-Kontakt",
            _workerHost.LastPollOkUtc == DateTime.MinValue ? "noch keiner" : _workerHost.LastPollOkUtc.ToLocalTime().ToString("HH:mm:ss", culture));
        AppendRow("Laufende Aufträge", _workerHost.ActiveJobs);
        string autostart;
        // The autostart check may throw; its message goes into the row instead of breaking the
        // report.
        try { autostart = new ConnectorAutostart().IsEnabled() ? "an (startet im Infobereich)" : "aus"; }
        catch (Exception error) { autostart = "nicht prüfbar: " + error.Message; }
        AppendRow("Autostart", autostart);
        AppendRow("Prompt-Protokoll", _promptLogging ? "AN (Diagnose) · " + _workerHost.TranscriptDirectory : "aus");

        // Damit eine Ferndiagnose ohne Lauschen klappt: welches Modell gerade
        // gewählt ist, wo es liegt und wie viel Arbeitsspeicher frei ist.
        output.Append("\n[Modell und Laufzeit]\n");
        var preferences = _setup.LoadPreferences();
        AppendRow("Konfiguration", System.IO.Path.Combine(_paths.DataDir, "setup.json"));
        AppendRow("Modell (gewählt)", preferences?.ModelId ?? "keins");
        AppendRow("Modellordner", preferences?.ModelsDirectory ?? "keiner");
        if (preferences is not null)
        {
            // The drive type is reported only when preferences exist, because it needs the models
            // directory.
            var media = StorageKind.Detect(preferences.ModelsDirectory);
            AppendRow("Laufwerkstyp", media switch
            {
                StorageMedia.Solid => "SSD",
                StorageMedia.Spinning => "HDD (Festplatte, langsamer Kaltstart)",
                _ => "unbekannt",
            });
            // Lists the expected files of the chosen model. If the catalog is missing or does not
            // contain the model, no file rows are written. Backslashes are turned into forward
            // slashes before joining.
            var selected = _catalog?.Manifest.Models.FirstOrDefault(m => m.Id == preferences.ModelId);
            foreach (var relative in selected?.ExpectFiles ?? [])
            {
                var candidate = PortableRuntimeInstaller.Within(preferences.ModelsDirectory, relative.Replace('\\', '/'));
                AppendRow("  Datei", System.IO.File.Exists(candidate)
                    ? candidate + " (" + FormatSize(new FileInfo(candidate).Length) + ")"
                    : candidate + " (FEHLT)");
            }
        }
        // Das Rechenmodul läuft in einem eigenen Prozess, der Connector spricht
        // es als Client an.
        var runtime = _portableRuntime.Snapshot;
        AppendRow("Rechenmodul", runtime.Installed ? "installiert" : "nicht installiert");
        AppendRow("Rechenmodul läuft", runtime.Running
            ? $"ja · PID {runtime.ProcessId} · {runtime.ModelId} · {_portableRuntime.DeviceName}"
            : "nein");
        AppendRow("Rechenmodul Detail", runtime.Detail);
        AppendRow("Lokaler Endpunkt", "http://127.0.0.1:12349 (Prüfung: /health, /slots, /metrics)");
        AppendRow("Token/s jetzt", _activity.TokensPerSecond.ToString("F1", culture));
        AppendRow("Heute", $"{_activity.TodayTokens} Token · {_activity.TodayJobs} Aufträge");

        output.Append("\n[Rechner]\n");
        AppendRow("Freier Speicher",
            FormatSize(SystemMemory.FreeMemoryBytes()) + " (inkl. Zusicherung) · physisch " + FormatSize(SystemMemory.AvailablePhysicalBytes()));
        var telemetry = _telemetry.Sample();
        AppendRow("Messung", telemetry.SampledAtUtc is { } sampled
            ? $"vor {(DateTimeOffset.UtcNow - sampled).TotalSeconds:F0} s" : "noch keine");
        AppendRow("CPU", telemetry.CpuAvailable ? $"{telemetry.CpuPercent:F0} %" : "n. v.");
        AppendRow("RAM", telemetry.MemoryAvailable ? $"{telemetry.RamUsedMb / 1024.0:F1} / {telemetry.RamTotalMb / 1024.0:F1} GB" : "n. v.");
        foreach (var gpu in telemetry.Gpus)
        {
            AppendRow("GPU", $"{gpu.Name} · {(gpu.UtilAvailable ? $"{gpu.UtilPercent:F0} %" : "n. v.")} · {gpu.VramUsedMb} / {gpu.VramTotalMb} MB");
        }

        if (telemetry.Gpus.Count == 0)
        {
            AppendRow("GPU", "keine gemessen");
        }

        output.Append("\n[Dateien im Datenordner]\n");
        // The first word of each entry is the file name, and a parenthesised remark is added only
        // when the file exists. Example: an existing session.json becomes "session.json: vorhanden
        // (Anmeldung, Inhalt geheim)". Only existence is checked; no contents are read.
        foreach (var name in new[] { "session.json (Anmeldung, Inhalt geheim)", "setup.json", "worker-preferences.json",
            "diagnostics.json", "activity/today.json", "updates/settings.json", "briraro-enroll.txt" })
        {
            var file = name.Split(' ')[0];
            AppendRow("  " + file, !System.IO.File.Exists(System.IO.Path.Combine(_paths.DataDir, file)) ? "fehlt" : "vorhanden" + (name.Contains('(') ? " " + name[name.IndexOf('(')..] : ""));
        }

        AppendRow("  modules/", "eigenes Rechenmodul (llama.cpp)");
        AppendRow("  runtime/<node-id>/", "Worker-Datenbank, Logs, bei Diagnose Prompt-Protokoll");
        return output.ToString();

        void AppendRow(string label, object? value) =>
            output.Append(label).Append(": ").Append(Convert.ToString(value, culture)).Append('\n');

        // Divides by 2^30 and prints one decimal, so 3,221,225,472 bytes gives "3.0 GB"; null
        // gives "n. v.".
        string FormatSize(long? bytes) => bytes is { } value
            ? (value / 1_073_741_824.0).ToString("F1", culture) + " GB"
            : "n. v.";
    }

    /// <summary>
    /// A published install is recognised only by the package marker file next to the program.
    /// </summary>
    private bool PublishedInstall => System.IO.File.Exists(Path.Combine(AppContext.BaseDirectory, "briraro-package.json"));
    /// <summary>
    /// Returns null unless the marker is at most 64 KiB and its "product" is "briraro-connector". A
    /// missing updateMode means "portable". A missing product key or a non-string value raises an
    /// exception that is caught and yields null.
    /// </summary>
    private string? InstallationUpdateMode
    {
        get
        {
            try
            {
                var marker = Path.Combine(AppContext.BaseDirectory, "briraro-package.json");
                // The size cap is checked before the file is read, so an oversized marker is never
                // loaded.
                if (new FileInfo(marker).Length > 64 * 1024)
                {
                    return null;
                }

                using var document = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(marker));
                return document.RootElement.GetProperty("product").GetString() != "briraro-connector"
                    ? null
                    : document.RootElement.TryGetProperty("updateMode", out var mode) ? mode.GetString() : "portable";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException)
            {
                // Only the product itself may select the update strategy; a forged
                // or replaced marker must not turn a built-in path into execution.
                return null;
            }
        }
    }

    /// <summary>
    /// Requires the portable mode and a supported platform. Because &amp;&amp; binds tighter than
    /// ||, this means Windows on any architecture, Linux only on x64, or macOS only on Arm64.
    /// </summary>
    private bool AutomaticUpdatesSupported => PublishedInstall && InstallationUpdateMode == "portable" && (OperatingSystem.IsWindows() || OperatingSystem.IsLinux() && RuntimeInformation.OSArchitecture == Architecture.X64 || OperatingSystem.IsMacOS() && RuntimeInformation.OSArchitecture == Architecture.Arm64);

    private string UpdateSettingsPath => Path.Combine(_paths.DataDir, "updates", "settings.json");

    /// <summary>
    /// The file holds a single JSON boolean. A missing file leaves _autoUpdate as it was, while an
    /// unreadable or invalid file sets it to true.
    /// </summary>
    private void LoadUpdateSetting()
    {
        try
        {
            if (File.Exists(UpdateSettingsPath))
            {
                _autoUpdate = System.Text.Json.JsonSerializer.Deserialize<bool>(File.ReadAllText(UpdateSettingsPath));
            }
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            _autoUpdate = true;
        }
    }

    /// <summary>
    /// The in-memory value changes first, so the choice holds for this session even if saving
    /// fails. The temp-file move avoids a half-written settings file.
    /// </summary>
    private void SaveUpdateSetting(bool enabled)
    {
        _autoUpdate = enabled;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UpdateSettingsPath)!);
            System.IO.File.WriteAllText(UpdateSettingsPath + ".tmp", System.Text.Json.JsonSerializer.Serialize(enabled));
            System.IO.File.Move(UpdateSettingsPath + ".tmp", UpdateSettingsPath, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ShowToast("Update-Einstellung nicht gespeichert: " + error.Message, Ui.Amber);
        }
    }

    /// <summary>
    /// Idle means the input source reports at least 600 seconds without input and no job is
    /// running; an unknown idle time counts as not idle.
    /// </summary>
    private bool Idle => _source.IdleSeconds() is { } seconds && seconds >= 600 && _workerHost.ActiveJobs == 0;

    // Updates warten aktiv auf eine Lücke, aber roden keine laufende Arbeit:
    //    der Worker sperrt neue Aufträge, beendet laufende ordentlich und erst
    //    danach wird ersetzt und neu gestartet.
    private void TickUpdate()
    {
        // No update work starts before startup confirmation or while another update, setup,
        // account action or exit is in progress.
        if (!_updateStartConfirmed || _updateBusy || _setupBusy || _accountBusy || _exitRequested)
        {
            return;
        }

        // Applying a ready package takes precedence over a new feed check.
        if (_downloadedPackage is not null && _autoUpdate && Idle)
        {
            _updateTask = ApplyUpdateAsync(requireIdle: true);
            return;
        }

        if (DateTimeOffset.UtcNow < _nextUpdateCheck)
        {
            return;
        }

        // The next check is scheduled before this one starts, so later ticks do not start a second
        // check; failed checks also wait the full 30 minutes.
        _nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(30);
        _updateTask = CheckUpdateAsync(background: true);
    }

    /// <summary>
    /// Runs one feed check under _updateBusy and writes the outcome to the update info text. It
    /// downloads afterwards only for supported portable installs, and for background checks only
    /// when auto-update is on.
    /// </summary>
    private async Task CheckUpdateAsync(bool background)
    {
        if (!_updateStartConfirmed || _updateBusy || _setupBusy || _exitRequested)
        {
            return;
        }

        _updateBusy = true;
        _updateAttempt = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var download = false;
        try
        {
            _updateInfo.Text = "Update-Feed wird geprüft …";
            var current = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 4, 0);
            var comparable = new Version(current.Major, current.Minor, current.Build);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_updateAttempt.Token))
            {
                // The 30-second limit is linked to the attempt, which is linked to the window
                // lifetime, so closing the window also cancels the request.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                _availableUpdate = await new ConnectorUpdateClient(_updateHttp).CheckAsync(UpdateFeed, comparable, Platform, timeout.Token);
            }

            if (_availableUpdate is null)
            {
                _updateInfo.Text = $"Version {comparable} ist aktuell · geprüft {DateTime.Now:HH:mm}";
            }
            else if (InstallationUpdateMode == "package-manager")
            {
                // Installs managed by a package manager only get a notice and never download here.
                _updateInfo.Text = $"Version {_availableUpdate.Version} ist verfügbar. Bitte über deine Paketverwaltung aktualisieren.";
            }
            else if (!AutomaticUpdatesSupported)
            {
                _updateInfo.Text = PublishedInstall
                    ? $"Version {_availableUpdate.Version} ist verfügbar. Das neue Paket auf der BRIRARO-Seite herunterladen und installieren."
                    : $"Version {_availableUpdate.Version} ist verfügbar. Diese Entwicklungsversion wird manuell aktualisiert.";
            }
            else
            {
                _updateInfo.Text = $"Version {_availableUpdate.Version} ist verfügbar.";
                // A manual check always downloads; a background check downloads only with
                // auto-update on.
                download = !background || _autoUpdate;
            }
        }
        catch (OperationCanceledException)
        {
            _updateInfo.Text = "Update-Prüfung abgebrochen oder zeitlich abgelaufen.";
        }
        catch (Exception error)
        {
            _updateInfo.Text = "Update-Prüfung gerade nicht möglich: " + error.Message;
        }
        finally
        {
            _updateAttempt.Dispose();
            _updateAttempt = null;
            // The busy flag is cleared in finally before the download starts, which matters below.
            _updateBusy = false;
            RefreshDrawer();
        }

        // The download runs after the busy flag is released, because DownloadUpdateAsync refuses
        // to start while _updateBusy is set.
        if (download)
        {
            await DownloadUpdateAsync();
        }
    }

    private async Task DownloadUpdateAsync()
    {
        // A local copy keeps the progress text and the messages tied to this update even if
        // _availableUpdate is replaced later.
        var update = _availableUpdate;
        if (update is null || _updateBusy || _exitRequested)
        {
            return;
        }

        _updateBusy = true;
        _updateAttempt = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            var progress = new Progress<(long Received, long Total)>(value =>
            {
                // Progress reports that arrive after the download ended or while an update is
                // applied are ignored, so they cannot overwrite those messages.
                if (_updateBusy && !_updateApplying)
                {
                    _updateInfo.Text = $"Version {update.Version} wird geladen: {value.Received / 1_048_576.0:F1} von {value.Total / 1_048_576.0:F1} MB";
                }
            });
            // _downloadedPackage changes only when the download succeeds; a cancelled or failed
            // download leaves the previous value.
            _downloadedPackage = await new ConnectorUpdateClient(_updateHttp).DownloadAsync(update, Path.Combine(_paths.DataDir, "updates"), progress, _updateAttempt.Token);
            _updateInfo.Text = $"Version {update.Version} ist geprüft und bereit. Sie wird in der nächsten Ruhephase eingesetzt.";
        }
        catch (OperationCanceledException)
        {
            _updateInfo.Text = "Download unterbrochen. Er wird später fortgesetzt.";
        }
        catch (Exception error)
        {
            _updateInfo.Text = "Update konnte nicht geladen werden: " + error.Message;
        }
        finally
        {
            _updateAttempt.Dispose();
            _updateAttempt = null;
            _updateBusy = false;
            RefreshShell();
            RefreshDrawer();
        }
    }

    /// <summary>
    /// If nothing is downloaded yet, runs a foreground check, which downloads when the install
    /// supports it. It then applies without waiting for idle, and returns quietly if no package
    /// resulted.
    /// </summary>
    private async Task InstallUpdateNowAsync()
    {
        if (_downloadedPackage is null)
        {
            await CheckUpdateAsync(false);
            if (_downloadedPackage is null)
            {
                return;
            }
        }

        _updateTask = ApplyUpdateAsync(requireIdle: false);
        await _updateTask;
    }

    /// <summary>
    /// Drains the worker, stops the local runtime, saves activity and hands the package to the
    /// platform applier, then shuts the window down. If the attempt does not end in exit, finally
    /// restarts the worker in its previous mode.
    /// </summary>
    private async Task ApplyUpdateAsync(bool requireIdle)
    {
        var package = _downloadedPackage;
        if (package is null || _updateBusy || _setupBusy || _exitRequested || !AutomaticUpdatesSupported || !_updateStartConfirmed)
        {
            return;
        }

        // The worker state and mode are saved first so they can be restored if the update ends
        // without exit.
        var wasStarted = _workerHost.Started;
        var mode = _workerHost.Mode;
        _updateBusy = true;
        _updateApplying = true;
        _updateAttempt = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        RefreshShell();
        try
        {
            _updateInfo.Text = "Neue Aufträge sind gesperrt; laufende Aufträge werden fertig gerechnet …";
            // Draining blocks new jobs and waits for running ones, so no job is cut off by the
            // replacement.
            await _workerHost.StopAndDrainAsync(_updateAttempt.Token);
            // Idle is checked again after the drain, since the drain can take long and the user
            // may return. Returning here keeps the package, and finally restarts the worker.
            if (requireIdle && (_source.IdleSeconds() is not { } idle || idle < 600))
            {
                _updateInfo.Text = "Update wartet auf die nächste Ruhephase.";
                return;
            }

            _updateInfo.Text = "Update wird eingesetzt. Der Connector startet danach neu.";
            RefreshShell();
            // CancellationToken.None lets the runtime stop completely even if the update attempt
            // is cancelled meanwhile.
            await _portableRuntime.StopAsync(CancellationToken.None);
            _activity.Flush();
            // Windows uses its own applier; every other supported platform uses the portable one.
            IUpdateApplier applier = OperatingSystem.IsWindows()
                ? new WindowsUpdateApplier(_paths.DataDir)
                : new PortableUpdateApplier(_paths.DataDir);
            await applier.ApplyAndRestartAsync(package, AppContext.BaseDirectory, _updateAttempt.Token);

            // Exiting stops finally from restarting the worker or refreshing a window that is
            // closing.
            Exiting = true;
            _shutdown?.Invoke();
        }
        catch (OperationCanceledException)
        {
            _updateInfo.Text = "Update abgebrochen. Das Paket bleibt für später bereit.";
        }
        catch (Exception error)
        {
            _updateInfo.Text = "Update nicht eingesetzt: " + error.Message;
            ShowToast(_updateInfo.Text, Ui.Amber);
            // A failed apply discards the package so it is not retried automatically; a cancelled
            // apply keeps it for later.
            _downloadedPackage = null;
        }
        finally
        {
            _updateAttempt.Dispose();
            _updateAttempt = null;
            _updateBusy = false;
            _updateApplying = false;
            // The worker is restarted only if it ran before, no exit is pending and a session
            // still exists. Its earlier mode is restored only if the restart succeeded.
            if (!Exiting && !_exitRequested && wasStarted && _account.Session is not null)
            {
                await StartFleetAsync(false);
                if (_workerHost.Started)
                {
                    _workerHost.SetMode(mode);
                }
            }

            if (!Exiting)
            {
                RefreshShell();
                RefreshDrawer();
            }
        }
    }
}
