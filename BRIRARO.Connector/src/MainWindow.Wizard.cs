/*
 * Builds and runs the four-step setup wizard: sign-in, choosing a drive and model, installing the
 * runtime and model, and a probe answer. Button handlers call SignInAsync, InstallAsync and
 * RunProbeAsync. These set _wizardStep and the shared flags _accountBusy, _setupBusy,
 * _wizardPinned and _modelReady, then call RefreshShell. RefreshWizard turns that state into the
 * visible panel, the step colours and the enabled buttons. A successful sign-in loads the setup
 * through RefreshSetupAsync, an install leads straight into the probe, and a passed probe clears
 * the pin and connects the fleet. Each long step owns a CancellationTokenSource linked to the
 * window lifetime and disposes it in its finally block.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRIRARO.Connector.Application.Runtime;
using BRIRARO.Connector.Application.Setup;
using BRIRARO.Connector.Controls;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace BRIRARO.Connector;

/// <summary>
/// The setup wizard: sign-in, storage location and model, download and verification, probe run.
/// Its controls are created with the window; this part lays them out and runs the steps.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Sent as the only user message of the probe request and also shown on the probe panel, so the
    /// user sees what the model is asked.
    /// </summary>
    private const string ProbeQuestion = "Erkläre in zwei Sätzen, was eine Community-Cloud ist.";

    /// <summary>
    /// Indexed by (int)WizardStep, so Account, Location, Install and Probe must map to 0 to 3. The
    /// step labels match panels by position, so the names in BuildWizard must follow the same
    /// order.
    /// </summary>
    private readonly Control[] _wizardPanels = new Control[4];
    private readonly TextBlock[] _stepLabels = new TextBlock[4];
    /// <summary>
    /// Non-null only while a sign-in or code redemption runs. RefreshWizard shows the cancel button
    /// exactly then.
    /// </summary>
    private CancellationTokenSource? _signInAttempt;
    /// <summary>
    /// A copy of the current model that already exists elsewhere on disk. It is null when none was
    /// found or the model is already ready, and it is cleared after a successful install.
    /// </summary>
    private string? _existingPath;

    private void BuildWizard()
    {
        var names = new[] { "Konto", "Speicherort", "Einrichten", "Probelauf" };
        _steps.Children.Add(Ui.Label("Einrichtung"));
        for (var i = 0; i < names.Length; i++)
        {
            // Shows, for example, "1  Konto" for index 0. The colour is set later by
            // RefreshWizard.
            _stepLabels[i] = Ui.Text($"{i + 1}  {names[i]}", 13, Ui.Faint, FontWeight.SemiBold, false);
            _steps.Children.Add(_stepLabels[i]);
        }

        // The lambda reads _signInAttempt only when SignInAsync invokes it, after that method has
        // created the token source. Reading it at click time would see null.
        _signIn.Click += async (_, _) => await SignInAsync(() => _account.SignInAsync(_signInAttempt!.Token));
        _cancelSignIn.Click += (_, _) => _signInAttempt?.Cancel();
        _redeem.Click += async (_, _) => await RedeemCodeAsync();
        // Enter in the code box redeems just like the button. The _accountBusy guard in
        // SignInAsync drops repeats while an attempt runs.
        _code.KeyDown += async (_, args) => { if (args.Key == Key.Enter) await RedeemCodeAsync(); };
        _wizardPanels[(int)WizardStep.Account] = Panel("Mit deinem BRIRARO-Konto verbinden",
            Ui.Text("Die Anmeldung öffnet sich im Browser. Danach kehrst du von selbst hierher zurück.", 12, Ui.Soft),
            Row(_signIn, _cancelSignIn),
            Ui.Text("Oder den Code von der BRIRARO-Webseite einlösen:", 12, Ui.Soft),
            Row(_code, _redeem),
            _accountFeedback);

        // Passes the found path, so InstallAsync copies the existing model instead of downloading
        // it.
        _copyExisting.Click += async (_, _) => await InstallAsync(_existingPath);
        _existing.Child = new StackPanel { Spacing = 6, Children = { _existingText, _copyExisting } };
        _drives.Spacing = 8;
        _modelChoice.SelectionChanged += (_, _) =>
        {
            // Ignored in preview mode, and also when the selection already holds _model. Setting
            // SelectedItem in RefreshSetupAsync raises this event with the same instance, so no
            // second FillLocation runs.
            if (_previewState is null && _modelChoice.SelectedItem is ModelChoice choice && choice.Model != _model)
            {
                _model = choice.Model;
                FillLocation();
            }
        };
        // A null source means a download.
        _startSetup.Click += async (_, _) => await InstallAsync(null);
        _wizardPanels[(int)WizardStep.Location] = Panel("Speicherort und Modell", _locationIntro, _existing,
            new ScrollViewer { Content = _drives, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
            _folder, Row(Ui.Text("Modell", 12, Ui.Ink), _modelChoice), _eligibility, _startSetup);

        // Cancels whatever attempt currently holds _setupAttempt. Install and probe share that
        // field.
        _cancelSetup.Click += (_, _) => _setupAttempt?.Cancel();
        _wizardPanels[(int)WizardStep.Install] = Panel("Einrichten", _runtimeLine, _downloadLine, _verifyLine, _setupProgress, _setupDetail, _cancelSetup);

        _probeRetry.Click += async (_, _) => await RunProbeAsync();
        // Returns to the location step without touching the saved preferences, so a new install or
        // retry starts from there.
        _probeBack.Click += (_, _) => { _wizardStep = WizardStep.Location; RefreshShell(); };
        _wizardPanels[(int)WizardStep.Probe] = Panel("Probelauf",
            Ui.Text("Dein Modell beantwortet eine Testfrage: " + ProbeQuestion, 12, Ui.Soft),
            Ui.Card(_probeText, 10), _probeRate, _probeStatus, Row(_probeRetry, _probeBack));

        // Two columns: 170 pixels for the step list and the rest for the scrolling step content.
        var wizard = new Grid { Name = "Wizard", ColumnDefinitions = new ColumnDefinitions("170,*") };
        wizard.Children.Add(Ui.Card(_steps, 12));
        var content = Ui.Card(new ScrollViewer { Content = _stepContent }, 16);
        content.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(content, 1);
        wizard.Children.Add(content);
        _wizard = wizard;

        // Stacks a heading over the given controls. Buttons passed directly are left-aligned;
        // buttons inside a Row are left as they are.
        static Control Panel(string title, params Control[] children)
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(Ui.Text(title, 16, Ui.Ink, FontWeight.SemiBold));
            foreach (var child in children)
            {
                if (child is Button button) button.HorizontalAlignment = HorizontalAlignment.Left;
                panel.Children.Add(child);
            }
            return panel;
        }
    }

    /// <summary>Runs every second while the wizard shows: no I/O, and the content is only swapped on a step change.</summary>
    private void RefreshWizard()
    {
        var panel = _wizardPanels[(int)_wizardStep];
        if (!ReferenceEquals(_stepContent.Content, panel)) _stepContent.Content = panel;
        // Earlier steps turn green, the current one ink and later ones faint. On the Install step
        // (index 2), labels 0 and 1 are green, 2 is ink and 3 is faint.
        for (var i = 0; i < _stepLabels.Length; i++)
            _stepLabels[i].Foreground = i == (int)_wizardStep ? Ui.Ink : i < (int)_wizardStep ? Ui.Green : Ui.Faint;
        // The preview has filled every text itself.
        if (_previewState is not null) return;
        _signIn.IsEnabled = !_accountBusy;
        _redeem.IsEnabled = !_accountBusy;
        _cancelSignIn.IsVisible = _signInAttempt is not null;
        // Setup can only start with a model of known size (SizeBytes 0 means unknown) and a chosen
        // folder.
        _startSetup.IsEnabled = !_setupBusy && _model is { SizeBytes: > 0 } && _modelDirectory.Length > 0;
        _cancelSetup.IsEnabled = _setupBusy;
    }

    private Task RedeemCodeAsync()
    {
        // Read before any await, so the submitted code is the one shown at the time of the click
        // or Enter.
        var code = _code.Text ?? "";
        return SignInAsync(() => _account.RedeemAsync(code, _signInAttempt!.Token));
    }

    private async Task SignInAsync(Func<Task> signIn)
    {
        // Only one account attempt at a time; a second click or Enter while one runs does nothing.
        if (_accountBusy) return;
        _accountBusy = true;
        // Linked to the window lifetime, so closing the window also cancels the browser sign-in or
        // redemption.
        _signInAttempt = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _accountFeedback.Text = "Anmeldung läuft …";
        _accountFeedback.Foreground = Ui.Soft;
        // Refreshes so the cancel button appears and the sign-in buttons disable.
        RefreshShell();
        try
        {
            await signIn();
            _code.Text = "";
            _accountFeedback.Text = "";
            // The wizard advances only on success. On cancel or failure it stays on the account
            // step with a message.
            _wizardStep = WizardStep.Location;
        }
        catch (OperationCanceledException)
        {
            // The colour stays the soft one set above; only failures turn amber.
            _accountFeedback.Text = "Anmeldung abgebrochen.";
        }
        catch (Exception error)
        {
            _accountFeedback.Text = "Anmeldung fehlgeschlagen: " + error.Message;
            _accountFeedback.Foreground = Ui.Amber;
        }
        finally
        {
            // Disposed and nulled in every outcome, which hides the cancel button and lets the
            // next attempt run.
            _signInAttempt.Dispose();
            _signInAttempt = null;
            _accountBusy = false;
        }
        // Checked after any outcome, so an account that is already signed in still loads the setup
        // after a cancelled attempt.
        if (SignedIn)
        {
            await RefreshSetupAsync();
            // The fleet starts only when a model was already set up and no install or probe is
            // pending. _wizardPinned is set by InstallAsync and cleared only by a passed probe.
            if (_modelReady && !_wizardPinned) await StartFleetAsync(true);
        }
        RefreshShell();
    }

    /// <summary>Loads the preferences, the catalogue and the drives and fills the location step. Never throws.</summary>
    private async Task RefreshSetupAsync()
    {
        // Preview mode fills the controls itself and reads nothing from disk or the network.
        if (_previewMode) return;
        try
        {
            var preferences = _setup.LoadPreferences();
            try
            {
                // A catalogue failure does not stop the rest. _catalog keeps its earlier value,
                // possibly null, and the message stays in the eligibility line.
                _catalog = await _setup.LoadCatalogAsync(_lifetime.Token);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _eligibility.Text = "Der Modellkatalog ist gerade nicht erreichbar: " + error.Message;
            }
            var models = _catalog?.Manifest.Models ?? [];
            // Picks the saved model from the catalogue. With no saved preferences it takes the
            // first catalogue model. With a saved id the catalogue lacks, it makes a placeholder
            // with only that id; its SizeBytes of 0 skips the existing-copy search and keeps setup
            // disabled.
            _model = models.FirstOrDefault(m => m.Id == preferences?.ModelId)
                ?? (preferences is null ? models.FirstOrDefault() : new ManifestModel { Id = preferences.ModelId });
            _modelDirectory = preferences?.ModelsDirectory ?? "";
            // The model counts as ready only if the saved file still exists.
            _modelReady = preferences is not null && File.Exists(preferences.ModelFile);
            var model = _model;
            // Searching the disks for an existing copy runs off the UI thread, and only for a
            // known size when no ready model exists.
            _existingPath = model is { SizeBytes: > 0 } && !_modelReady ? await Task.Run(() => SetupService.FindExisting(model)) : null;
            _driveSnapshots = await Task.Run(ReadDrives);
            if (_modelDirectory.Length == 0)
                _modelDirectory = _existingPath ?? (_driveSnapshots.OrderByDescending(d => d.Free).FirstOrDefault() is { } best ? FolderFor(best.Root) : "");
            var choices = models.Select(m => new ModelChoice(m)).ToList();
            _modelChoice.ItemsSource = choices;
            _modelChoice.SelectedItem = choices.FirstOrDefault(IsCurrentModel);
            FillLocation();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Reading the preferences or drives can fail on disk or access errors; the reason is
            // shown where setup eligibility is shown.
            _eligibility.Text = "Die Einrichtung lässt sich gerade nicht lesen: " + error.Message;
        }
        RefreshShell();
    }

    private static DriveSnapshot[] ReadDrives() =>
        SetupService.Drives().Select(d => new DriveSnapshot(d.Root, d.Label, d.Free, d.Total, d.Media)).ToArray();

    /// <summary>The model folder on a drive; the Linux and macOS root is not the user's, so the home folder takes its place.</summary>
    private static string FolderFor(string root) => root == "/"
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "BRIRARO", "models")
        : Path.Combine(root, "BRIRARO", "models");

    private void FillLocation()
    {
        if (_model is null)
        {
            _locationIntro.Text = "Im Modellkatalog ist kein Modell verfügbar.";
            return;
        }
        _locationIntro.Text = $"Das Flotten-Modell braucht {SetupRequirements.FormatBytes(_model.SizeBytes)} Platz. Wähle ein Laufwerk mit genug freiem Speicher; schnelle SSDs laden das Modell schneller.";
        // The selected drive is the one with the longest root that prefixes the folder, compared
        // case-sensitively. With roots "/" and "/media/usb", the folder
        // "/media/usb/BRIRARO/models" selects "/media/usb", not "/".
        var selected = _driveSnapshots.Where(d => _modelDirectory.StartsWith(d.Root, StringComparison.Ordinal)).OrderByDescending(d => d.Root.Length).FirstOrDefault();
        _drives.Children.Clear();
        foreach (var drive in _driveSnapshots)
        {
            var root = drive.Root;
            // Each card's click sets the folder to that drive's model folder and rebuilds all
            // cards through this same method, so the selection mark moves.
            _drives.Children.Add(DriveCardView(drive.Label, drive.Free, drive.Total, _model.SizeBytes, drive == selected, _modelDirectory, drive.Media,
                () => { _modelDirectory = FolderFor(root); FillLocation(); }));
        }
        _folder.Text = "Ordner: " + _modelDirectory;
        // Eligibility is judged from a fresh hardware sample against the chosen model on every
        // refill.
        _eligibility.Text = SetupRequirements.Eligibility(_model, _telemetry.Sample());
        _startSetup.Content = "Einrichten · " + SetupRequirements.FormatBytes(_model.SizeBytes);
        // An exact string comparison. Any difference between the found path and the chosen folder
        // offers a copy; an equal path reuses the file in place.
        var elsewhere = _existingPath is not null && _existingPath != _modelDirectory;
        _existing.IsVisible = _existingPath is not null;
        _existingText.Text = elsewhere
            ? $"Modell schon vorhanden in {_existingPath}. Es kann auf den gewählten Speicherort kopiert werden."
            : $"Modell schon vorhanden in {_existingPath}. Es wird ohne Download übernommen.";
        _copyExisting.IsVisible = elsewhere;
    }

    private Control DriveCardView(string name, long free, long total, long required, bool selected, string modelDirectory, StorageMedia media, Action? click)
    {
        // A drive needs at least the model size in free bytes. When the size is unknown (0), every
        // drive is enough.
        var enough = free >= required;
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        head.Children.Add(Ui.Text(name, 12, Ui.Ink, FontWeight.SemiBold, false));
        head.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 0), BorderThickness = new Thickness(1),
            BorderBrush = media == StorageMedia.Spinning ? Ui.Amber : Ui.Line2, VerticalAlignment = VerticalAlignment.Center,
            Child = Ui.Text(media switch { StorageMedia.Solid => "SSD", StorageMedia.Spinning => "HDD", _ => "?" }, 9, Ui.Soft, FontWeight.SemiBold, false),
        });
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(head);
        stack.Children.Add(Ui.Text($"{SetupRequirements.FormatBytes(free)} frei von {SetupRequirements.FormatBytes(total)}", 11, Ui.Soft, wrap: false));
        // Shows the used share. With 500 GB total and 100 GB free the bar is at 80; a total of 0
        // gives an empty bar instead of a division by zero.
        stack.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, MinWidth = 0, Value = total > 0 ? 100.0 * (total - free) / total : 0 });
        // A lack of space outranks the selection, so a selected drive that is too small still
        // reads as too small in red.
        stack.Children.Add(Ui.Text(!enough ? "Zu wenig Platz" : selected ? "Gewählt" : "Genug Platz", 10, !enough ? Ui.Red : selected ? Ui.Cyan : Ui.Green, wrap: false));
        var card = new Border
        {
            Width = 168, Padding = new Thickness(10), CornerRadius = new CornerRadius(9), Background = Ui.Surface2, Child = stack,
            BorderThickness = new Thickness(selected ? 2 : 1), BorderBrush = selected ? Ui.Cyan : Ui.Line,
            Cursor = click is not null && enough ? new Cursor(StandardCursorType.Hand) : null,
        };
        if (selected) ToolTip.SetTip(card, "Modellordner: " + modelDirectory);
        if (click is not null && enough) card.PointerPressed += (_, _) => click();
        return card;
    }

    /// <summary>Module, download (or copy of an existing model) and verification, then the probe.</summary>
    private async Task InstallAsync(string? copyFrom)
    {
        // Taken once, so a model selection made during the awaits below cannot change which model
        // is installed and saved.
        var model = _model;
        if (_setupBusy || model is null) return;
        _setupBusy = true;
        _setupAttempt = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var ct = _setupAttempt.Token;
        // Keeps the wizard shown and stops SignInAsync from starting the fleet until a probe
        // passes.
        _wizardPinned = true;
        _wizardStep = WizardStep.Install;
        _runtimeLine.Text = "●  Rechenmodul einrichten";
        _downloadLine.Text = copyFrom is null ? "○  Modell herunterladen" : "○  Modell kopieren";
        _verifyLine.Text = "○  Integrität prüfen";
        _setupProgress.Value = 0;
        _setupDetail.Text = "";
        RefreshShell();
        var done = false;
        var clock = Stopwatch.StartNew();
        // Progress<T> posts reports to the context it was created on, here the UI thread, so the
        // handler can set controls directly.
        var progress = new Progress<(long Received, long Total)>(value =>
        {
            // Reports arriving after the attempt has ended, or without a known total, are ignored.
            if (!_setupBusy || value.Total <= 0) return;
            _setupProgress.Value = 100.0 * value.Received / value.Total;
            // Bytes per second since the clock started, with at least one second as the divisor.
            // 300 MB after 60 s gives 5.0 MB/s; with 1,200 MB left that shows about 4 min (1,200 /
            // 5 = 240 s).
            var rate = value.Received / Math.Max(1, clock.Elapsed.TotalSeconds);
            _setupDetail.Text = $"{(copyFrom is null ? "Herunterladen" : "Kopieren")} · {SetupRequirements.FormatBytes(value.Received)} von {SetupRequirements.FormatBytes(value.Total)} · {rate / 1e6:F1} MB/s"
                + (rate > 0 ? $" · noch etwa {Math.Ceiling((value.Total - value.Received) / rate / 60):F0} min" : "");
        });
        try
        {
            // A model in use is never replaced under a running worker.
            await _workerHost.StopAndDrainAsync(ct);
            // The runtime is installed only when no server is found in the data folder. Its
            // download reports through the same progress bar.
            if (PortableRuntimeInstaller.FindServer(_paths.DataDir) is null)
                await PortableRuntimeInstaller.InstallAsync(_setupHttp, _paths.DataDir, progress, ct);
            _runtimeLine.Text = "✓  Rechenmodul bereit";
            _downloadLine.Text = copyFrom is null ? "●  Modell wird heruntergeladen" : "●  Modell wird kopiert";
            // Restarted so the model's rate and estimate do not include time spent on the runtime.
            clock.Restart();
            // The copy, when chosen, runs first; the same install and verification call follows in
            // both cases.
            if (copyFrom is not null) await SetupService.CopyAsync(model, copyFrom, _modelDirectory, progress, ct);
            // The phase callback switches the lines once verification begins.
            var result = await _setup.InstallAsync(model, _modelDirectory,
                new Progress<ProvisionProgress>(p => { if (p.Phase == ProvisionPhase.Verifying) { _downloadLine.Text = "✓  Modell geladen"; _verifyLine.Text = "●  Integrität wird geprüft"; } }),
                progress, ct);
            // A failed outcome becomes an exception, so it shares the error path below.
            if (result.Outcome == ProvisionOutcome.Failed) throw new IOException(result.Message);
            _downloadLine.Text = "✓  Modell geladen";
            _verifyLine.Text = "✓  Integrität geprüft";
            _setupProgress.Value = 100;
            // Preferences are saved only after a successful install. RunProbeAsync and
            // RefreshSetupAsync read them back.
            _setup.SavePreferences(new SetupPreferences(model.Id, _modelDirectory, SetupService.ModelFile(model, _modelDirectory)));
            _existingPath = null;
            _setupDetail.Text = "Modell eingerichtet in " + _modelDirectory;
            _wizardStep = WizardStep.Probe;
            done = true;
        }
        catch (OperationCanceledException)
        {
            _setupDetail.Text = "Einrichtung abgebrochen. Bereits geladene Daten bleiben für den nächsten Versuch erhalten.";
            // Cancelling returns to the location step. A failure stays on the install step so the
            // message remains visible.
            _wizardStep = WizardStep.Location;
        }
        catch (Exception error)
        {
            _setupDetail.Text = "Einrichtung fehlgeschlagen: " + error.Message;
        }
        finally
        {
            _setupAttempt.Dispose();
            _setupAttempt = null;
            _setupBusy = false;
            RefreshShell();
        }
        // Runs after the finally block, so _setupBusy is already false. Otherwise RunProbeAsync's
        // guard would return at once.
        if (done) await RunProbeAsync();
    }

    /// <summary>Starts the module with the model and streams one answer; success makes the model ready and connects the fleet.</summary>
    private async Task RunProbeAsync()
    {
        var preferences = _setup.LoadPreferences();
        // Without saved preferences there is no installed model file to start, so the probe does
        // nothing.
        if (_setupBusy || preferences is null) return;
        _setupBusy = true;
        _setupAttempt = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var ct = _setupAttempt.Token;
        _wizardStep = WizardStep.Probe;
        _probeText.Text = "";
        _probeRate.Text = "";
        _probeStatus.Text = "Modell wird geladen …";
        _probeStatus.Foreground = Ui.Soft;
        // Retry and back are hidden while the probe runs; the error path shows them again.
        _probeRetry.IsVisible = _probeBack.IsVisible = false;
        RefreshShell();
        var passed = false;
        try
        {
            // Starts the local runtime with the installed file before any request is sent.
            await _portableRuntime.StartAsync(preferences.ModelFile, preferences.ModelId, ct);
            _probeStatus.Text = "Dein Modell antwortet …";
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(PortableRuntimeService.Endpoint, "v1/chat/completions"))
            {
                Content = JsonContent.Create(new { stream = true, max_tokens = 160, messages = new[] { new { role = "user", content = ProbeQuestion } } }),
            };
            // ResponseHeadersRead hands back the response once headers arrive, so the answer can
            // be read line by line as it streams.
            using var response = await _setupHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
            var clock = Stopwatch.StartNew();
            var tokens = 0;
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                // Only event lines carrying a JSON object count. Blank lines and "data: [DONE]"
                // are skipped.
                if (!line.StartsWith("data: {", StringComparison.Ordinal)) continue;
                // line[6..] strips "data: ". Each non-empty delta piece is counted as one token.
                // For example, 40 pieces after 8 s show 5.0 Token/s; the 0.1 s floor keeps the
                // first reading finite.
                if (JsonNode.Parse(line[6..])?["choices"]?[0]?["delta"]?["content"]?.GetValue<string>() is { Length: > 0 } piece)
                {
                    _probeText.Text += piece;
                    tokens++;
                    _probeRate.Text = (tokens / Math.Max(0.1, clock.Elapsed.TotalSeconds)).ToString("N1", Swiss) + " Token/s";
                }
            }
            // A stream without any content counts as a failed probe.
            if (tokens == 0) throw new InvalidDataException("Das Modell hat keine Antwort geliefert.");
            _probeStatus.Text = "Alles bereit. Dein Rechner verbindet sich jetzt mit der Flotte.";
            _probeStatus.Foreground = Ui.Green;
            // Success marks the model ready and unpins the wizard, so later sign-ins may start the
            // fleet directly.
            _modelReady = true;
            _wizardPinned = false;
            passed = true;
        }
        catch (Exception error)
        {
            // A cancellation and an error both end in red with retry and back shown; only the text
            // differs.
            _probeStatus.Text = (error is OperationCanceledException ? "Probelauf abgebrochen." : "Probelauf fehlgeschlagen: " + error.Message);
            _probeStatus.Foreground = Ui.Red;
            _probeRetry.IsVisible = _probeBack.IsVisible = true;
        }
        finally
        {
            _setupAttempt.Dispose();
            _setupAttempt = null;
            _setupBusy = false;
            RefreshShell();
        }
        // Started after the finally block, so the busy flag and token source are already cleared.
        if (passed) await StartFleetAsync(true);
    }
}
