/*
 * Builds the main window's fixed layout and can fill every view with fixed sample data for an
 * isolated preview. BuildShell stacks a three-row grid (header, body, footer) under the scrim,
 * drawer and toast in one Panel, so the later children paint above the grid. BuildHeader wires the
 * mode switch, update badge, gear and avatar menu to the window's handlers. ShowPreview sets the
 * same fields the live flow reads (account, model, wizard step, status, job list), then calls
 * RenderJobs and RefreshShell so the shell derives its look from them; "settings" and "admin" also
 * open the drawer.
 */
using LLMProxy2.Models;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRIRARO.Connector.Controls;
using BRIRARO.Connector.Application.Accounts;
using BRIRARO.Connector.Application.Setup;
using BRIRARO.Connector.Application.Status;
using BRIRARO.Connector.Platform;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Controls.Templates;
using Avalonia.Controls.ApplicationLifetimes;
using Ui = BRIRARO.Connector.Controls.Ui;

namespace BRIRARO.Connector;

public sealed partial class MainWindow : Window, IDisposable
{
    internal void ShowPreview(string state, int page = 0)
    {
        // The method refuses to run outside preview mode, because it overwrites live window state
        // and, for "admin", saves a setting under the data directory.
        if (!_previewMode) throw new InvalidOperationException("Die Vorschau benötigt einen isolierten UI-Test.");
        // Set before the RefreshShell calls below, so the shell is refreshed with startup already
        // marked done.
        _startupDone = true;
        // Every state except "account" gets a signed-in sample account; "account" leaves it null
        // to show the signed-out view.
        _previewAccount = state != "account" ? new ConnectorAccount(true, "u_preview", "vorschau@example.invalid", "Mia Muster", new ConnectorAddress("https://example.invalid/v1", "sk-preview-only", ["auto:chat", "auto:code"], "X-Title"), new ConnectorNode("https://example.invalid/relay", "briraro", ""), new ConnectorEconomy(false)) : null;
        // Only these five states count as having a ready model; "location", "install", "probe",
        // "account" and any unknown name leave it false.
        _modelReady = state is "ready" or "working" or "error" or "settings" or "admin";
        _wizardPinned = false;
        _setupBusy = state == "install";
        _model = new ManifestModel
        {
            Id = "qwen3.6-35b-a3b",
            DisplayName = "Qwen3.6 35B A3B · Chat, Code, Vision",
            SizeBytes = 22_600_000_000
        };
        _modelDirectory = OperatingSystem.IsWindows() ? @"D:\BRIRARO\models" : "/home/mia/BRIRARO/models";
        // Any state not named here maps to the Account step, including "account", "ready",
        // "working", "error", "settings" and "admin".
        _wizardStep = state switch
        {
            "location" => WizardStep.Location,
            "install" => WizardStep.Install,
            "probe" => WizardStep.Probe,
            _ => WizardStep.Account
        };
        // "ready", "settings", "admin" and unknown names all fall to the "ready" status; the last
        // argument is 1 only for "working".
        _previewState = state switch
        {
            "account" => new ConnectorStatus("signedout", "Nicht angemeldet", "Verbinde den Connector mit deinem BRIRARO-Konto.", "", 0),
            "location" => new ConnectorStatus("setup", "Einrichtung offen", "Noch kein Modell bereit. Der Assistent führt dich durch.", "", 0),
            "install" => new ConnectorStatus("setup", "Einrichtung", "Modell wird heruntergeladen · 9.5 von 22.6 GB", "", 0),
            "probe" => new ConnectorStatus("setup", "Probelauf", "Dein Modell beantwortet eine Testfrage.", "", 0),
            "working" => new ConnectorStatus("working", "Arbeitet", "1 Auftrag wird verarbeitet.", "", 1),
            "error" => new ConnectorStatus("error", "Problem", "Das Modell antwortet nicht mehr. Der Connector versucht es in einer Minute erneut.", "", 0),
            _ => new ConnectorStatus("ready", "Bereit", "Dein Rechner wartet auf einen passenden Auftrag.", "", 0)
        };
        _locationIntro.Text = $"Das Flotten-Modell braucht {SetupRequirements.FormatBytes(_model.SizeBytes)} Platz. Wähle ein Laufwerk mit genug freiem Speicher; schnelle SSDs laden das Modell schneller.";
        _existing.IsVisible = true;
        _existingText.Text = @"Modell schon vorhanden in D:\_AI\Models. Es wird ohne Download übernommen.";
        _drives.Children.Clear();
        // Three sample drives given in GB; PreviewDrive converts them to bytes, and only the D:
        // entry is marked selected.
        foreach (var (name, freeGb, totalGb, selected) in new[] { ("C: System", 48L, 476L, false), ("D: Daten", 1210L, 1863L, true), ("E: Archiv", 12L, 931L, false) })
        {
            _drives.Children.Add(PreviewDrive(name, freeGb, totalGb, selected));
        }
        _folder.Text = $@"Ordner: {_modelDirectory}";
        _modelChoice.ItemsSource = new[] { new ModelChoice(_model) };
        _modelChoice.SelectedIndex = 0;
        _eligibility.Text = "Passt: 12 GB Grafikspeicher und 64 GB Arbeitsspeicher reichen für dieses Modell.";
        _startSetup.Content = "Einrichten · " + SetupRequirements.FormatBytes(_model.SizeBytes);
        _startSetup.IsEnabled = true;
        _runtimeLine.Text = "✓  Rechenmodul bereit";
        _downloadLine.Text = "●  Modell wird heruntergeladen";
        _verifyLine.Text = "○  Integrität prüfen und laden";
        _setupProgress.Value = 42;
        _setupDetail.Text = "Herunterladen · 9.5 GB von 22.6 GB · 48.0 MB/s · noch etwa 5 min";
        _probeText.Text = "Eine Community-Cloud ist ein gemeinsamer Rechenverbund, in dem Mitglieder ihre freie Rechenleistung teilen. So entsteht KI-Leistung, die allen gehört.";
        _probeRate.Text = "41.7 Token/s";
        _probeStatus.Text = "Alles bereit. Dein Rechner verbindet sich jetzt mit der Flotte.";
        _probeStatus.Foreground = Ui.Green;
        _probeBack.IsVisible = _probeRetry.IsVisible = false;
        // 300 samples: the first 140 are zero, then 38 + 9·sin(i/6), with 30 subtracted at every
        // index divisible by 23. For i = 161 this gives 38 + 8.9 − 30 ≈ 16.9; the lowest possible
        // value, −1, is clipped to 0 by Math.Max.
        var developerChart = Enumerable.Range(0, 300).Select(i => i < 140 ? 0.0 : Math.Max(0, 38 + Math.Sin(i / 6.0) * 9 + (i % 23 == 0 ? -30 : 0))).ToList();
        // For "ready" the samples at indices 251 to 299 (49 of them) are zeroed, so the chart ends
        // idle.
        if (state == "ready") developerChart = developerChart.Select((v, i) => i > 250 ? 0 : v).ToList();
        _chart.SetValues(developerChart, 300);
        // Scale is read after SetValues, so the label reflects the values just set, formatted
        // without decimals.
        _chartScale.Text = $"{_chart.Scale:N0} Token/s";
        // Only "working" shows a non-zero rate and the cyan highlight.
        _tempo.Text = state == "working" ? "42.3" : "0.0";
        _tempo.Foreground = state == "working" ? Ui.Cyan : Ui.Ink;
        _kpiToday.Text = "18’432";
        _kpiTodaySub.Text = "Token · 37 Aufträge";
        _kpiPoints.Text = "1’250";
        _kpiPointsSub.Text = "gesamt 214’908 Token";
        _ticker.Text = state == "working" ? "14:02:31  Antwort läuft · 212 Token bisher" : "14:01:58  qwen3.6-35b-a3b · 412 Token · 9.8 s · 42 Token/s";
        _mGpu.Set("RTX 4070", "71 %", 71);
        _mVram.Set("Grafikspeicher", "9.4 / 12 GB", 78);
        _mCpu.Set("CPU", "18 %", 18);
        _mRam.Set("Arbeitsspeicher", "21.3 / 64 GB", 33);
        _modelName.Text = "qwen3.6-35b-a3b";
        _modelDevice.Text = "Läuft auf NVIDIA GeForce RTX 4070 · eigenes Rechenmodul";
        // The list is cleared before refilling, so a repeated call does not add the sample jobs
        // twice.
        _recentJobs.Clear();
        // Timestamps are relative to the current time, so the sample jobs always appear 1 to 22
        // minutes old.
        var now = DateTime.UtcNow;
        foreach (var job in new[]
        {
            new TranscriptRecord { TimestampUtc = now.AddMinutes(-1), Model = "qwen3.6-35b-a3b", OutputTokens = 412, LatencyMs = 9_800, StatusCode = 200 },
            new TranscriptRecord { TimestampUtc = now.AddMinutes(-4), Model = "qwen3.6-35b-a3b", OutputTokens = 1_210, LatencyMs = 27_400, StatusCode = 200 },
            new TranscriptRecord { TimestampUtc = now.AddMinutes(-9), Model = "qwen3.6-35b-a3b", OutputTokens = 88, LatencyMs = 2_100, StatusCode = 200 },
            new TranscriptRecord { TimestampUtc = now.AddMinutes(-15), Model = "qwen3.6-35b-a3b", OutputTokens = 0, LatencyMs = 0, StatusCode = 503 },
            new TranscriptRecord { TimestampUtc = now.AddMinutes(-22), Model = "qwen3.6-35b-a3b", OutputTokens = 640, LatencyMs = 15_100, StatusCode = 200 }
        })
            _recentJobs.Add(job);
        // RenderJobs runs after the list is filled; the 503 entry with zero tokens and zero
        // latency stands for a failed job.
        RenderJobs();
        // Runs after every field above is set, since the shell reads them to decide what to show.
        RefreshShell();
        if (state == "settings" || state == "admin")
        {
            if (state == "admin")
            {
                // The data directory is created before the admin setting is saved into it.
                Directory.CreateDirectory(_paths.DataDir);
                _admin.Save(true);
                _promptLogging = true;
            }

            // RefreshShell is called again after OpenDrawer, so the shell reflects the open drawer
            // and, for "admin", the prompt logging flag.
            OpenDrawer();
            RefreshShell();
        }
        else CloseDrawer();
    }

    private Control PreviewDrive(string name, long freeGb, long totalGb, bool selected)
    {
        // Converts GB to bytes with 2^30; for example 48 GB becomes 51,539,607,552 bytes.
        var info = new PreviewDriveInfo(name, freeGb * 1_073_741_824L, totalGb * 1_073_741_824L);
        // The required size matches _model.SizeBytes set in ShowPreview. Drives whose name starts
        // with "E" are shown as spinning disks.
        return DriveCardView(info.Name, info.Free, info.Total, 22_600_000_000L, selected, _modelDirectory, info.Name.StartsWith("E") ? StorageMedia.Spinning : StorageMedia.Solid, null);
    }

    private void BuildShell()
    {
        // Row heights: a fixed 44 px header, a body filling the remaining space, and a footer
        // sized to its content.
        var root = new Grid { RowDefinitions = new RowDefinitions("44,*,Auto") };
        root.Children.Add(BuildHeader());
        Grid.SetRow(_body, 1);
        _body.Margin = new Thickness(12, 10, 12, 10);
        root.Children.Add(_body);
        BuildFooter();
        Grid.SetRow(_footer, 2);
        root.Children.Add(_footer);
        // The startup panel is only built here and is not added to the stage.
        _starting = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 10 };
        _starting.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 180, Height = 4 });
        _starting.Children.Add(Ui.Text("Connector wird gestartet …", 13, Ui.Soft));
        BuildWizard();
        BuildCockpit();
        BuildDrawer();
        // Tapping the scrim outside the drawer closes it.
        _scrim.PointerPressed += (_, _) => CloseDrawer();
        _toast.Child = _toastText;
        // Child order sets painting order: the drawer sits above the scrim, and the toast above
        // everything.
        var stage = new Panel { Children = { root, _scrim, _drawer, _toast } };
        Content = stage;
        // Escape closes the drawer only while it is visible and marks the key handled; otherwise
        // the key passes on.
        KeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape && _drawer.IsVisible)
            {
                CloseDrawer();
                args.Handled = true;
            }
        };
    }

    private Control BuildHeader()
    {
        // Column 3 is the only star column; it stays empty and pushes columns 4 to 8 against the
        // right edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto,Auto,Auto"), Background = Ui.Bar };
        var icon = new Image { Source = LoadBitmap("base", 64), Width = 22, Height = 22, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(icon);
        var name = Ui.Text("BRIRARO Connector", 13, Ui.Ink, FontWeight.SemiBold, false);
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 1);
        header.Children.Add(name);
        var pill = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        pill.Children.Add(_stateDot);
        pill.Children.Add(_stateText);
        _statePill.Child = pill;
        _statePill.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(_statePill, 2);
        header.Children.Add(_statePill);
        _diagnosePill.Margin = new Thickness(0, 0, 8, 0);
        _diagnosePill.PointerPressed += (_, _) => OpenDrawer();
        Grid.SetColumn(_diagnosePill, 4);
        header.Children.Add(_diagnosePill);
        // The badge starts hidden; clicking it awaits InstallUpdateNowAsync.
        _updateBadge.Name = "UpdateBadge";
        _updateBadge.IsVisible = false;
        _updateBadge.Margin = new Thickness(0, 0, 8, 0);
        _updateBadge.Foreground = Ui.Cyan;
        _updateBadge.BorderBrush = Ui.Cyan;
        _updateBadge.Padding = new Thickness(9, 3);
        _updateBadge.Click += async (_, _) => await InstallUpdateNowAsync();
        Grid.SetColumn(_updateBadge, 5);
        header.Children.Add(_updateBadge);
        // Each entry pairs a button label, the mode it selects and its tooltip; the loop writes
        // into _modeButtons by index, so that array needs at least three slots.
        var modes = new (string Label, ProvideMode Mode, string Tip)[] { ("Auto", ProvideMode.Auto, "Bereitstellen, wenn du deinen Rechner nicht benutzt"), ("Ein", ProvideMode.On, "Immer bereitstellen"), ("Aus", ProvideMode.Off, "Keine neuen Aufträge annehmen") };
        var switchBorder = new Border { CornerRadius = new CornerRadius(8), BorderBrush = Ui.Line2, BorderThickness = new Thickness(1), Background = Ui.Deep, Padding = new Thickness(2), Child = _modeSwitch, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        for (var index = 0; index < modes.Length; index++)
        {
            // Deconstructed inside the loop, so each click handler captures its own mode rather
            // than a shared variable.
            var (label, mode, tip) = modes[index];
            var button = _modeButtons[index] = new Button { Content = label, Padding = new Thickness(10, 3), FontSize = 11, FontWeight = FontWeight.SemiBold, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Ui.Soft, MinWidth = 44, HorizontalContentAlignment = HorizontalAlignment.Center };
            ToolTip.SetTip(button, tip);
            button.Click += (_, _) => SetMode(mode);
            _modeSwitch.Children.Add(button);
        }
        Grid.SetColumn(switchBorder, 6);
        header.Children.Add(switchBorder);
        _gear.Content = new PathIcon { Data = Geometry.Parse(GearPath), Width = 15, Height = 15, Foreground = Ui.Soft };
        StyleIconButton(_gear);
        ToolTip.SetTip(_gear, "Einstellungen");
        AutomationProperties.SetName(_gear, "Einstellungen");
        // The gear toggles the drawer: closes it when visible, opens it otherwise.
        _gear.Click += (_, _) => { if (_drawer.IsVisible) CloseDrawer(); else OpenDrawer(); };
        Grid.SetColumn(_gear, 7);
        header.Children.Add(_gear);
        // The round avatar is a 26 px border with corner radius 13, so it renders as a circle
        // holding the initials.
        _avatar.Content = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = Ui.Gradient(1), Child = _avatarInitials };
        _avatarInitials.HorizontalAlignment = HorizontalAlignment.Center;
        _avatarInitials.VerticalAlignment = VerticalAlignment.Center;
        StyleIconButton(_avatar);
        // Set after StyleIconButton, replacing its 4 px right margin with 10 px for the last
        // header item.
        _avatar.Margin = new Thickness(0, 0, 10, 0);
        ToolTip.SetTip(_avatar, "Konto");
        AutomationProperties.SetName(_avatar, "Konto");
        var accountWebsite = new MenuItem { Header = "Mein Konto auf der Webseite" };
        accountWebsite.Click += (_, _) => OpenWebsite();
        _avatarSignOut.Click += async (_, _) => await SignOutAsync();
        var disconnect = new MenuItem { Header = "Connector beenden" };
        disconnect.Click += (_, _) => Exit();
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        // Menu order: the name item, a separator, the website link, sign-out, a separator, then
        // exit.
        foreach (var item in new Control[] { _avatarName, new Separator(), accountWebsite, _avatarSignOut, new Separator(), disconnect } ) menu.Items.Add(item);
        _avatar.Flyout = menu;
        Grid.SetColumn(_avatar, 8);
        header.Children.Add(_avatar);
        // A 1 px line at the bottom spanning all nine columns divides the header from the body.
        var rule = new Border { Height = 1, Background = Ui.Line, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumnSpan(rule, 9);
        header.Children.Add(rule);
        return header;
    }

    /// <summary>
    /// Shared flat style for the header's icon buttons (gear and avatar); callers may override
    /// single properties afterwards, as the avatar does with its margin.
    /// </summary>
    private static void StyleIconButton(Button button)
    {
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(6);
        button.VerticalAlignment = VerticalAlignment.Center;
        button.CornerRadius = new CornerRadius(8);
        button.Margin = new Thickness(0, 0, 4, 0);
    }
}
