/*
 * Builds and refreshes the main window's settings drawer, and starts, drives and stops the worker
 * connection to the fleet. BuildDrawer creates the drawer layout and wires each control's handler.
 * RefreshDrawer fills the controls from saved settings while _drawerFilling is set, so those
 * handlers skip changes made by code. StartFleetAsync starts the worker host only when signed in,
 * the model is ready and no setup, update or exit is running. A failed start records _fleetError
 * and a retry time one minute later, which RetryFleetIfNeeded acts on. Exit cancels setup and
 * update, drains the worker host and stops the runtime before calling the shutdown callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using BRIRARO.Connector.Controls;
using BRIRARO.Connector.Application.Accounts;
using BRIRARO.Connector.Application.Runtime;
using BRIRARO.Connector.Platform;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace BRIRARO.Connector;

public sealed partial class MainWindow : Window, IDisposable
{
    private void SetPromptLogging(bool enabled)
    {
        // Logging is switched on only while admin mode is unlocked, so a request from a non-admin
        // resolves to false, and that false is what gets pushed to the worker host and persisted.
        _promptLogging = enabled && _admin.IsAdmin();
        _workerHost.PromptLogging = _promptLogging;
        try
        {
            // The data folder is created first so the write does not fail when the folder does not
            // exist yet.
            Directory.CreateDirectory(_paths.DataDir);
            File.WriteAllText(DiagnosticsPath, JsonSerializer.Serialize(new { promptLogging = _promptLogging }));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed write only warns; the in-memory flag and the worker host keep the new value
            // anyway.
            ShowToast("Diagnose-Einstellung nicht gespeichert: " + exception.Message, Ui.Amber);
        }
        // The state toast is shown even after a save failure, in red while content is being
        // recorded.
        ShowToast(_promptLogging ? "Diagnose aktiv: Prompts und Antworten werden ab jetzt in Dateien gespeichert." : "Diagnose aus: es werden keine Inhalte mehr gespeichert.", _promptLogging ? Ui.Red : Ui.Green);
        RefreshShell();
        // RefreshDrawer sets _drawerFilling while it updates the toggle, so this refresh does not
        // call SetPromptLogging again.
        RefreshDrawer();
    }

    private void BuildDrawer()
    {
        var stack = new StackPanel { Spacing = 18, Margin = new Thickness(18, 14, 18, 18) };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(Ui.Text("Einstellungen", 16, Ui.Ink, FontWeight.SemiBold));
        var close = Ui.Button("Schliessen");
        close.Padding = new Thickness(9, 3);
        close.Click += (_, _) => CloseDrawer();
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        stack.Children.Add(header);

        // The choices come from OperationSettings.IdleMinutes, and each is shown as a number
        // followed by "Minuten".
        _idle.ItemsSource = OperationSettings.IdleMinutes;
        _idle.ItemTemplate = new FuncDataTemplate<int>((minutes, _) => new TextBlock { Text = $"{minutes} Minuten" });
        _idle.SelectionChanged += (_, _) =>
        {
            // Skips selections made by RefreshDrawer and any selection that is not an int, such as
            // null.
            if (_drawerFilling || _idle.SelectedItem is not int value) return;
            try
            {
                // The value is saved before it is applied, so if saving throws, the worker host
                // keeps its old idle time.
                OperationSettings.SaveIdleMinutes(_paths.DataDir, value);
                _workerHost.SetIdleMinutes(value);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                ShowToast("Ruhezeit nicht gespeichert: " + exception.Message, Ui.Amber);
            }
        };
        var idleRow = Row(Ui.Text("Auto stellt bereit nach", 12, Ui.Ink), _idle);
        stack.Children.Add(Section("Betrieb", idleRow, Ui.Text("So lange wartet Auto nach deiner letzten Eingabe, bevor dein Rechner Aufträge annimmt. Sobald du weiterarbeitest, nimmt er keine neuen an.", 11, Ui.Faint)));

        _autostart.Content = Ui.Text("Beim Anmelden am Computer starten", 12, Ui.Ink);
        // Same guard as the idle list: only a user click changes autostart.
        _autostart.IsCheckedChanged += (_, _) => { if (!_drawerFilling) ToggleAutostart(_autostart.IsChecked == true); };
        stack.Children.Add(Section("Start", _autostart, _autostartInfo));

        _autoUpdateToggle.Content = Ui.Text("Updates automatisch einsetzen", 12, Ui.Ink);
        _autoUpdateToggle.IsCheckedChanged += (_, _) => { if (!_drawerFilling) SaveUpdateSetting(_autoUpdateToggle.IsChecked == true); };
        // The running check is kept in _updateTask so other code can await it.
        _checkUpdate.Click += async (_, _) => { _updateTask = CheckUpdateAsync(false); await _updateTask; };
        var currentVersion = Ui.Text("Installiert: Version " + Version, 11, Ui.Soft);
        stack.Children.Add(Section("Updates", _autoUpdateToggle, currentVersion, _updateInfo, _checkUpdate));

        var openModelFolder = Ui.Button("Ordner öffnen");
        // A missing model folder is ignored without a message; only exceptions from opening it are
        // shown.
        openModelFolder.Click += (_, _) => { try { if (Directory.Exists(_modelDirectory)) OpenPath(_modelDirectory); } catch (Exception exception) { ShowToast(exception.Message, Ui.Amber); } };
        var rerunSetup = Ui.Button("Einrichtung erneut ausführen");
        // The wizard is pinned to its Location step, and the shell is refreshed before the setup
        // state is reloaded.
        rerunSetup.Click += async (_, _) => { CloseDrawer(); _wizardPinned = true; _wizardStep = WizardStep.Location; RefreshShell(); await RefreshSetupAsync(); };
        stack.Children.Add(Section("Modell und Speicherort", _storageInfo, Row(openModelFolder, rerunSetup)));

        // Pressing Enter in the password box works the same as the unlock button.
        _adminPassword.KeyDown += (_, args) => { if (args.Key == Avalonia.Input.Key.Enter) UnlockAdmin(); };
        var unlock = Ui.Button("Freischalten");
        unlock.Click += (_, _) => UnlockAdmin();
        _adminLocked.Children.Add(Ui.Text("Nur für Analyse und Fehlersuche durch Kestrelwerk.", 11, Ui.Faint));
        _adminLocked.Children.Add(Row(_adminPassword, unlock));
        _adminLocked.Children.Add(_adminFeedback);

        _promptToggle.Content = Ui.Text("Prompts und Antworten in Dateien speichern", 12, Ui.Ink);
        _promptToggle.IsCheckedChanged += (_, _) => { if (!_drawerFilling) SetPromptLogging(_promptToggle.IsChecked == true); };
        var openTranscripts = Ui.Button("Protokollordner öffnen");
        openTranscripts.Click += (_, _) => OpenTranscripts();
        var releaseAdmin = Ui.Button("Admin-Modus beenden");
        // Logging is switched off first, then admin mode is saved as off, and the refresh shows
        // the locked panel again.
        releaseAdmin.Click += (_, _) => { SetPromptLogging(false); _admin.Save(false); RefreshDrawer(); };
        _adminOpen.Children.Add(_promptToggle);
        _adminOpen.Children.Add(_promptInfo);
        _adminOpen.Children.Add(Row(openTranscripts, releaseAdmin));
        // Both admin panels sit in one section; RefreshDrawer makes exactly one of them visible.
        stack.Children.Add(Section("Diagnose (Admin)", _adminLocked, _adminOpen));

        var copyStatus = Ui.Button("Statusbericht kopieren");
        // The report is built at click time, so it reflects the current state.
        copyStatus.Click += async (_, _) => await CopyAsync(BuildStatusReport(), "Statusbericht kopiert (ohne Schlüssel und Inhalte).");
        var dataFolder = Ui.Button("Datenordner öffnen");
        dataFolder.Click += (_, _) => { try { OpenPath(_paths.DataDir); } catch (Exception exception) { ShowToast(exception.Message, Ui.Amber); } };
        stack.Children.Add(Section("Über",
            Ui.Text($"BRIRARO Connector {Version} · {Platform}\nEigenes Rechenmodul (llama.cpp), keine Zusatzprogramme. Inhalte fremder Aufträge werden ohne Diagnose nie gespeichert.", 11, Ui.Faint),
            Ui.Text("Fehlersuche: Statusbericht hier kopieren, als Datei «status.txt» im Datenordner (alle 15 s aktualisiert) oder im Terminal mit «BRIRARO.Connector.exe --status».", 11, Ui.Faint),
            Row(copyStatus, dataFolder)));

        _drawer.Background = Ui.Surface;
        _drawer.BorderBrush = Ui.Line2;
        _drawer.BorderThickness = new Thickness(1, 0, 0, 0);
        // Horizontal scrolling is disabled so long texts wrap to the drawer width.
        _drawer.Child = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Puts a label above the given controls and left-aligns any buttons so they are not stretched
    /// across the panel.
    /// </summary>
    static StackPanel Section(string title, params Control[] children)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Ui.Label(title));
        foreach (var child in children)
        {
            if (child is Button button) button.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(child);
        }
        return stack;
    }

    /// <summary>
    /// Lays out controls side by side and centres each one vertically in the row.
    /// </summary>
    static StackPanel Row(params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var child in children) { child.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(child); }
        return row;
    }

    /// <summary>
    /// _drawerFilling stays true for the whole update and is reset in finally even if something
    /// throws, so no handler treats these assignments as user input.
    /// </summary>
    private void RefreshDrawer()
    {
        _drawerFilling = true;
        try
        {
            // Preview mode reads nothing from disk and just shows 10 minutes.
            if (!_previewMode)
            {
                var minutes = OperationSettings.LoadIdleMinutes(_paths.DataDir);
                _idle.SelectedItem = minutes;
                // The saved idle time is also pushed to the worker host, so each refresh brings
                // the host back in line with the file.
                _workerHost.SetIdleMinutes(minutes);
                // If autostart cannot be read, the reason goes into the info text instead of
                // propagating.
                try { _autostart.IsChecked = new ConnectorAutostart().IsEnabled(); }
                catch (Exception exception) { _autostartInfo.Text = "Autostart nicht prüfbar: " + exception.Message; }
            }
            else _idle.SelectedItem = 10;
            // The autostart checkbox can only be used in a published install or in preview.
            _autostart.IsEnabled = PublishedInstall || _previewMode;
            // The info text is replaced only when it is empty or holds one of the default texts
            // starting with "Gilt" or "Nur", so an error message from reading or saving autostart
            // stays visible.
            if (string.IsNullOrEmpty(_autostartInfo.Text) || _autostartInfo.Text.StartsWith("Gilt") || _autostartInfo.Text.StartsWith("Nur"))
                _autostartInfo.Text = PublishedInstall || _previewMode
                    ? "Gilt nur für dein Benutzerkonto. Der Connector startet unauffällig im Infobereich."
                    : "Nur in der installierten Version verfügbar.";
            _autoUpdateToggle.IsChecked = _autoUpdate;
            _autoUpdateToggle.IsEnabled = AutomaticUpdatesSupported || _previewMode;
            _checkUpdate.IsEnabled = !_updateBusy;
            // Shows the display name, or the model id if there is none, with the model directory
            // on a second line.
            _storageInfo.Text = _model == null
                ? "Noch kein Modell eingerichtet."
                : (_model.DisplayName ?? _model.Id) + "\n" + _modelDirectory;
            // Admin state is read again on every refresh and decides which admin panel is shown.
            var admin = _admin.IsAdmin();
            _adminLocked.IsVisible = !admin;
            _adminOpen.IsVisible = admin;
            _promptToggle.IsChecked = _promptLogging;
            _promptInfo.Text = _promptLogging
                ? "AKTIV: Fremde Prompts und Antworten werden gespeichert. Nach der Analyse wieder ausschalten und Dateien löschen."
                : "Aus. Es werden nur Kennzahlen gezählt, nie Inhalte.";
            _promptInfo.Foreground = _promptLogging ? Ui.Red : Ui.Faint;
        }
        finally { _drawerFilling = false; }
    }

    private void UnlockAdmin()
    {
        // On a match, admin mode is saved, the box and the feedback are cleared, and the refresh
        // shows the admin panel; otherwise only the feedback text changes and the typed text
        // stays.
        if (_adminPassword.Text == AdminPassword)
        {
            _admin.Save(true);
            _adminPassword.Text = "";
            _adminFeedback.Text = "";
            RefreshDrawer();
            return;
        }
        _adminFeedback.Text = "Passwort falsch.";
    }

    private void OpenTranscripts()
    {
        try
        {
            // Falls back to a "runtime" folder under the data folder and creates it, so it can be
            // opened before any transcript has been written.
            var folder = _workerHost.TranscriptDirectory ?? Path.Combine(_paths.DataDir, "runtime");
            Directory.CreateDirectory(folder);
            OpenPath(folder);
        }
        catch (Exception exception)
        {
            ShowToast("Protokollordner nicht verfügbar: " + exception.Message, Ui.Amber);
        }
    }
    private void ToggleAutostart(bool enabled)
    {
        var autostart = new ConnectorAutostart();
        try
        {
            // Registers the current executable with the "--tray" argument; a missing process path
            // becomes an exception handled below.
            if (enabled) autostart.Enable(Environment.ProcessPath ?? throw new InvalidOperationException("Der Programmpfad ist nicht verfügbar."), "--tray");
            else autostart.Disable();
            _autostartInfo.Text = enabled ? "Gilt nur für dein Benutzerkonto. Der Connector startet unauffällig im Infobereich." : "Gilt nur für dein Benutzerkonto. Autostart ist aus.";
        }
        catch (Exception exception)
        {
            _autostartInfo.Text = "Autostart nicht gespeichert: " + exception.Message;
            // On failure the checkbox is set back to its previous state, with _drawerFilling set
            // around the change so it does not call ToggleAutostart again.
            _drawerFilling = true;
            _autostart.IsChecked = !enabled;
            _drawerFilling = false;
        }
    }

    private async Task StartFleetAsync(bool userInitiated)
    {
        var accountSession = _account.Session;
        // Returns silently while any gate fails; _fleetStarting and _workerHost.Started stop a
        // second start from overlapping a running or finished one.
        if (_previewMode || _fleetStarting || _workerHost.Started || accountSession == null || !_modelReady
            || _setupBusy || _updateBusy || _exitRequested || !_updateStartConfirmed) return;
        _fleetStarting = true;
        // The previous error is cleared so the shell shows the starting state instead of the old
        // failure.
        _fleetError = null;
        RefreshShell();
        try
        {
            // Auf die erste Systemmessung warten, bevor die Verbindung aufgebaut wird.
            for (var attempt = 0; attempt < 30 && _telemetry.Sample().SampledAtUtc == null; attempt++)
                await Task.Delay(500, _lifetime.Token);
            // Telemetry is polled at most 30 times at 500 ms, about 15 s, before the start goes
            // ahead without a sample; the mode saved for this session is used, or Auto if none is
            // stored.
            var remembered = new WorkerPreferenceStore(_paths.DataDir).ForSession(accountSession);
            var mode = remembered?.Mode ?? LLMProxy2.Models.ProvideMode.Auto;
            await _workerHost.StartAsync(accountSession, _lifetime.Token, mode);
            // The current logging flag is applied once the host has started.
            _workerHost.PromptLogging = _promptLogging;
            // Startvertrag und erste Telemetrien existieren jetzt; der Modus gilt als bestätigt.
            SaveWorkerPreference();
            // Only a user-started connection gets a toast; the threshold shown uses integer
            // division, so 600 s shows 10 minutes and 90 s shows 1.
            if (userInitiated)
                ShowToast(mode == LLMProxy2.Models.ProvideMode.Auto
                    ? $"Mit der Flotte verbunden. Auto stellt bereit, wenn du {_workerHost.IdleThresholdSeconds / 60} Minuten nichts eingibst."
                    : "Mit der Flotte verbunden.", Ui.Green);
        }
        catch (OperationCanceledException)
        {
            // Programmende oder Konto-/Modellwechsel: kein Fehlerbericht.
        }
        catch (Exception exception)
        {
            // Out-of-memory failures get a fixed explanation that promises a retry; other failures
            // show their own message.
            _fleetError = exception is OutOfMemoryException
                ? "Dem Rechner ist der Arbeitsspeicher ausgegangen. Andere Programme belegen ihn gerade; BRIRARO versucht es in einer Minute erneut."
                : exception.Message;
            // RetryFleetIfNeeded starts again once this time has passed.
            _nextFleetRetry = DateTimeOffset.UtcNow.AddMinutes(1);
        }
        finally
        {
            // Reset on every path, including cancellation, so a later start is not blocked.
            _fleetStarting = false;
            RefreshShell();
        }
    }

    private void RetryFleetIfNeeded()
    {
        // Starts are fire-and-forget and not user-initiated, so a retry shows no connection toast;
        // StartFleetAsync still checks all its own gates.
        if (_fleetError != null && !_fleetStarting && DateTimeOffset.UtcNow >= _nextFleetRetry) _ = StartFleetAsync(false);
    }

    private void UpdateWorkerStatus()
    {
        // Ticks only while signed in with a started host, and never during account changes, update
        // application or exit.
        if (_account.Session == null || !_workerHost.Started || _accountBusy || _exitRequested || _updateApplying) return;
        _workerHost.Tick();
    }

    private void SetMode(ProvideMode mode)
    {
        // Mode changes are ignored until the host has started, and while account, update or exit
        // work is running.
        if (!_workerHost.Started || _accountBusy || _updateApplying || _exitRequested) return;
        _workerHost.SetMode(mode);
        // Den Modus nur nach dem ersten Flottensignal speichern: vorher wäre das ein stiller
        // Rest einer Sitzung, deren Angebot die Flotte noch gar nicht angenommen hatte.
        SaveWorkerPreference();
        // The host is ticked straight away so the shell refresh already reflects the new mode.
        _workerHost.Tick();
        RefreshShell();
    }

    private void SaveWorkerPreference()
    {
        var session = _account.Session;
        if (session == null || !_workerHost.Started) return;
        // The mode is stored per session; a failed save only warns, and the mode stays active in
        // the host.
        try { new WorkerPreferenceStore(_paths.DataDir).Save(session, _workerHost.Mode); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { ShowToast("Der Modus gilt nur bis zum nächsten Start: " + exception.Message, Ui.Amber); }
    }

    internal void BeginUpdateStartConfirmation()
    {
        // Clearing this flag blocks StartFleetAsync until ConfirmUpdateStart sets it again.
        _updateStartConfirmed = false;
        RefreshShell();
    }

    internal void ConfirmUpdateStart()
    {
        _updateStartConfirmed = true;
        ShowToast("Update auf Version " + Version + " abgeschlossen.", Ui.Green);
        RefreshShell();
        // The fleet starts here only if startup has finished, the user is signed in and the model
        // is ready; otherwise a later call to StartFleetAsync does it.
        if (_startupDone && SignedIn && _modelReady) _ = StartFleetAsync(false);
    }

    internal void ReportUpdateStartProblem(Exception error)
    {
        // Only records the message for the shell; the confirmation flag is left as it is.
        _fleetError = "Der Start nach dem Update konnte nicht bestätigt werden. Der Update-Helfer stellt die vorige Version wieder her: " + error.Message;
        RefreshShell();
    }

    private async void Exit()
    {
        // Repeated exit requests are ignored while one is running.
        if (_exitRequested) return;
        _exitRequested = true;
        RefreshShell();
        try
        {
            await CancelSetupAsync();
            await CancelUpdateAsync();
            // The host is drained only after setup and update are cancelled, and the runtime is
            // stopped after the host, since the host's work runs on it.
            await _workerHost.StopAndDrainAsync(CancellationToken.None);
            await _portableRuntime.StopAsync(CancellationToken.None);
            _activity.Flush();
            // Exiting is set before the shutdown callback runs, so code reached from that callback
            // already sees it as true.
            Exiting = true;
            _shutdown?.Invoke();
        }
        catch (Exception exception)
        {
            // If any step throws, the flag is cleared so the user can try to exit again.
            _exitRequested = false;
            ShowToast("Beenden nicht möglich: " + exception.Message, Ui.Red);
            RefreshShell();
        }
    }
}
