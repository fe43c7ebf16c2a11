/*
 * The main window of the connector desktop app. The constructor builds the services around one
 * data directory: telemetry, API client, portable runtime, worker host, account session, setup,
 * activity monitor and admin session. It then creates every control and calls BuildShell. Outside
 * preview mode it loads the diagnostics setting, starts a one-second timer whose Tick drives all
 * periodic work, and runs the startup sequence once the window opens. The tray is set up later
 * through ConfigureTray, and Dispose cancels pending work before it releases the HTTP clients and
 * the worker host.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using BRIRARO.Connector.Application.Accounts;
using BRIRARO.Connector.Application.Runtime;
using BRIRARO.Connector.Application.Setup;
using BRIRARO.Connector.Application.Status;
using BRIRARO.Connector.Controls;
using BRIRARO.Connector.Platform;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LLMProxy2.Abstractions;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace BRIRARO.Connector;

public sealed partial class MainWindow : Window, IDisposable
{
    private readonly TextBlock _addressText;
    private readonly Button _testApi;
    private readonly TextBlock _tempo;
    private readonly TextBlock _flowDetail;
    private readonly TextBlock _kpiToday;
    private readonly TextBlock _kpiTodaySub;
    private readonly TextBlock _kpiPoints;
    private readonly TextBlock _kpiPointsSub;
    private readonly TokenFlowChart _chart;
    private readonly TextBlock _chartScale;
    private readonly TextBlock _ticker;
    /// <summary>
    /// The four hardware meters get their display labels through the Meter constructor.
    /// </summary>
    private readonly Meter _mGpu = new("GPU"), _mVram = new("Grafikspeicher"), _mCpu = new("CPU"), _mRam = new("Arbeitsspeicher");
    private readonly TextBlock _modelName;
    private readonly TextBlock _modelDevice;
    private readonly StackPanel _jobsList;
    private readonly Border _problem;
    private readonly TextBlock _problemText;
    private readonly List<TranscriptRecord> _recentJobs = [];
    /// <summary>
    /// Starts at five and is not readonly, so the number of jobs shown can change at runtime.
    /// </summary>
    private int _jobsCapacity = 5;
    private readonly ConnectorTelemetryService _source = new();
    private readonly TelemetrySampler _telemetry;
    private readonly ConnectorPaths _paths;
    /// <summary>
    /// Drives Tick once a second. It is started only outside preview mode.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Dispose cancels this token. Activity sampling receives it, so a sample still in flight ends
    /// with OperationCanceledException, which SampleActivityAsync swallows.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Used by the API client and the browser sign-in. Its requests give up after 20 seconds.
    /// </summary>
    private readonly HttpClient _accountHttp = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Used by the portable runtime and the setup service. With an infinite timeout, a request here
    /// ends only by completing or through a cancellation token.
    /// </summary>
    private readonly HttpClient _setupHttp = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Used only by the activity monitor, whose requests give up after five seconds.
    /// </summary>
    private readonly HttpClient _localHttp = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly ConnectorApiClient _api;
    private readonly PortableRuntimeService _portableRuntime;
    private readonly ConnectorWorkerHost _workerHost;
    private readonly AccountSessionManager _account;
    private readonly SetupService _setup;
    private readonly TokenActivityMonitor _activity;

    private readonly AdminSessionService _admin;
    /// <summary>
    /// Caches tray icons by state name, so each .ico asset is loaded once.
    /// </summary>
    private readonly Dictionary<string, WindowIcon> _trayIcons = [];
    private readonly Dictionary<string, Bitmap> _bitmaps = [];
    private readonly NativeMenuItem _trayStatus = new("Wird gestartet …") { IsEnabled = false };
    /// <summary>
    /// Filled by ConfigureTray in Auto, On, Off order. Until then every slot is null.
    /// </summary>
    private readonly NativeMenuItem[] _trayModes = new NativeMenuItem[3];
    private readonly ComboBox _idle;
    private readonly CheckBox _autostart;
    private readonly TextBlock _autostartInfo;
    private readonly CheckBox _autoUpdateToggle;
    private readonly Button _checkUpdate;
    private readonly TextBlock _storageInfo;
    private readonly StackPanel _adminLocked;
    private readonly StackPanel _adminOpen;
    private readonly TextBox _adminPassword;
    private readonly TextBlock _adminFeedback;
    private readonly CheckBox _promptToggle;
    private readonly TextBlock _promptInfo;
    private readonly HttpClient _updateHttp = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly TextBlock _updateInfo = Ui.Text("Noch nicht geprüft.", 11, Ui.Faint, wrap: true);
    private readonly ContentControl _body;
    private readonly Border _statePill;
    private readonly Border _stateDot;
    private readonly TextBlock _stateText;
    private readonly Border _diagnosePill;
    private readonly Button _updateBadge;
    private readonly StackPanel _modeSwitch;
    private readonly Button[] _modeButtons = new Button[3];
    private readonly Button _gear;
    private readonly Button _avatar;
    private readonly TextBlock _avatarInitials;
    private readonly MenuItem _avatarName;
    private readonly MenuItem _avatarSignOut;
    private readonly Border _footer;
    private readonly Border _scrim;
    private readonly Border _drawer;
    private readonly Border _toast;
    private readonly TextBlock _toastText;
    private readonly Button _copyExisting;
    private readonly StackPanel _steps;
    private readonly ContentControl _stepContent;
    private readonly Button _signIn;
    private readonly Button _cancelSignIn;
    private readonly TextBox _code;
    private readonly Button _redeem;
    private readonly TextBlock _accountFeedback;
    private readonly TextBlock _locationIntro;
    private readonly Border _existing;
    private readonly TextBlock _existingText;
    private readonly StackPanel _drives;
    private readonly TextBlock _folder;
    private readonly ComboBox _modelChoice;
    private readonly TextBlock _eligibility;
    private readonly Button _startSetup;
    private readonly TextBlock _runtimeLine, _downloadLine, _verifyLine;
    private readonly ProgressBar _setupProgress;
    private readonly TextBlock _setupDetail;
    private readonly Button _cancelSetup;
    private readonly TextBlock _probeText;
    private readonly TextBlock _probeRate;
    private readonly TextBlock _probeStatus;
    private readonly Button _probeRetry;
    private readonly Button _probeBack;
    private readonly bool _previewMode;
    /// <summary>
    /// Null until ConfigureTray runs, so Dispose uses a null-conditional call on it.
    /// </summary>
    private Avalonia.Controls.TrayIcon? _tray;
    /// <summary>
    /// _updateStartConfirmed starts true. The worker host reads it through a lambda, so later
    /// changes reach the host without rebuilding it.
    /// </summary>
    private bool _autoUpdate = true, _promptLogging, _updateStartConfirmed = true;
    /// <summary>
    /// Evaluated when the field initializes, so the first update check becomes due one minute after
    /// the window is constructed.
    /// </summary>
    private DateTimeOffset _nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(1);
    private string _modelDirectory = "";
    private DriveSnapshot[] _driveSnapshots = [];
    private Action? _shutdown;
    /// <summary>
    /// Set while an activity sample is running so Tick never starts a second, overlapping one.
    /// </summary>
    private bool _activityBusy;

    // Stops the wizard's own setup when the window is destroyed mid-way.
    private CancellationTokenSource? _setupAttempt;

    public bool Exiting { get; private set; }

    /// <summary>
    /// Preview mode builds the full layout but starts no timer, diagnostics or startup work, which
    /// leaves a static window that SavePreview can render.
    /// </summary>
    public MainWindow(bool preview = false)
    {
        _previewMode = preview;
        // Preview uses a fresh temp folder whose name has a GUID in "N" format (32 hex digits, no
        // hyphens), so every preview run gets its own data directory. A normal run passes null
        // instead.
        _paths = new(preview
            ? Path.Combine(Path.GetTempPath(), "briraro-ui-preview-" + Guid.NewGuid().ToString("N"))
            : null);
        _telemetry = new(_source);
        _api = new(_accountHttp, ConnectorEndpoints.Production.Api, ConnectorEndpoints.Production.Account);
        // The runtime gets the GPU list from a delegate, so every call takes a fresh telemetry
        // sample instead of a list captured at construction.
        _portableRuntime = new(_setupHttp, _paths.DataDir,
            () => _telemetry.Sample().Gpus);
        _workerHost = new(_telemetry, _source, _paths.DataDir, null,
            () => _updateStartConfirmed,
            _portableRuntime);
        // The handler posts to the UI thread, so OnJobCompleted and the control updates inside it
        // run there whichever thread raises the event.
        _workerHost.JobCompleted += record => Dispatcher.UIThread.Post(() => OnJobCompleted(record));
        // The account manager gets the worker host's StopAndDrainAsync as a delegate, so it can
        // stop the worker without holding a reference to the host.
        _account = new(new TbAccountSignIn(_accountHttp, _api, new BrowserAuthorization(null)), _api, new SessionStore(_paths.DataDir),
            _workerHost.StopAndDrainAsync);
        _setup = new(_setupHttp, _paths.DataDir);
        _activity = new(_localHttp, _paths.DataDir);
        _admin = new AdminSessionService(_paths.DataDir);

        Title = "BRIRARO Connector";
        Width = 780;
        Height = 500;
        MinWidth = 720;
        MinHeight = 460;
        Background = Ui.Window;
        FontSize = 12;
        Icon = LoadWindowIcon("connector-app.ico");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _addressText = new()
        {
            FontFamily = Ui.Mono,
            FontSize = 12,
            Foreground = Ui.Ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _testApi = Ui.Button("Testen");
        _tempo = Ui.Number("0.0", 34);
        _flowDetail = Ui.Text("", 11, Ui.Soft);
        _kpiToday = Ui.Number("0", 17);
        _kpiTodaySub = Ui.Text("Token · 0 Aufträge", 10, Ui.Faint);
        _kpiPoints = Ui.Number("…", 17);
        _kpiPointsSub = Ui.Text("Punkte im Konto", 10, Ui.Faint);
        _chart = new() { Name = "TokenFlowChart", MinHeight = 60 };
        _chartScale = Ui.Text("", 10, Ui.Faint);
        _ticker = Ui.Text("Noch kein Auftrag heute. Sobald die Flotte deinen Rechner nutzt, siehst du hier jede Antwort live.", 11, Ui.Soft);
        _modelName = Ui.Text("Kein Modell", 12, Ui.Ink, FontWeight.SemiBold);
        _modelDevice = Ui.Text("", 10, Ui.Faint);
        _jobsList = new() { Spacing = 5 };
        _problem = new()
        {
            Name = "ProblemBanner",
            IsVisible = false,
            CornerRadius = new(8),
            Padding = new(10, 6),
            BorderThickness = new(1),
            BorderBrush = Ui.Red,
            Background = Brush.Parse("#2A121B"),
            Margin = new(0, 0, 0, 8),
        };
        _problemText = Ui.Text("", 11, Ui.Ink, wrap: true);

        _body = new() { Name = "Body" };
        _statePill = new()
        {
            Name = "StatePill",
            CornerRadius = new(11),
            Padding = new(9, 3),
            BorderThickness = new(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _stateDot = Ui.Dot(Ui.Faint, 7);
        _stateText = Ui.Text("Wird gestartet", 11, Ui.Ink, FontWeight.SemiBold);
        _diagnosePill = new()
        {
            Name = "DiagnosePill",
            CornerRadius = new(11),
            Padding = new(9, 3),
            Background = Brush.Parse("#3A1420"),
            BorderBrush = Ui.Red,
            BorderThickness = new(1),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Cursor = new(StandardCursorType.Hand),
            Child = Ui.Text("Diagnose · Prompts werden gespeichert", 11, Ui.Red, FontWeight.SemiBold),
        };
        _updateBadge = Ui.Button("Update bereit");
        _modeSwitch = new()
        {
            Name = "ModeSwitch",
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _gear = new() { Name = "SettingsButton" };
        _avatar = new() { Name = "AvatarButton" };
        _avatarInitials = Ui.Text("?", 11, Ui.Ink, FontWeight.Bold);
        _avatarName = new() { IsEnabled = false };
        _avatarSignOut = new() { Header = "Abmelden" };
        _footer = new() { Name = "AddressBar" };
        _scrim = new() { Background = Brush.Parse("#990A111A"), IsVisible = false };
        _drawer = new() { Name = "SettingsDrawer", Width = 340, HorizontalAlignment = HorizontalAlignment.Right, IsVisible = false };
        _toast = new()
        {
            Name = "Toast",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 0, 56),
            Padding = new(14, 8),
            CornerRadius = new(9),
            Background = Ui.Surface2,
            BorderBrush = Ui.Line2,
            BorderThickness = new(1),
            IsVisible = false,
            MaxWidth = 560,
            IsHitTestVisible = false,
        };
        _toastText = Ui.Text("", 12, wrap: true);
        _copyExisting = Ui.Button("Auf SSD kopieren", primary: true);
        _steps = new() { Spacing = 4 };
        _stepContent = new();
        _signIn = Ui.Button("Im Browser anmelden", primary: true);
        _cancelSignIn = Ui.Button("Abbrechen");
        _code = new() { Watermark = "XXXX-XXXX-XXXX-XXXX", Width = 210, FontFamily = Ui.Mono, MaxLength = 24 };
        _redeem = Ui.Button("Code einlösen");
        _accountFeedback = Ui.Text("", 12, Ui.Soft, wrap: true);
        _locationIntro = Ui.Text("", 12, Ui.Soft, wrap: true);
        _existing = new()
        {
            IsVisible = false,
            CornerRadius = new(9),
            Padding = new(10, 8),
            BorderThickness = new(1),
            BorderBrush = Ui.Green,
            Background = Brush.Parse("#0F2A21"),
        };
        _existingText = Ui.Text("", 12, Ui.Ink, wrap: true);
        _drives = new() { Name = "DriveCards", Orientation = Orientation.Horizontal };
        _folder = Ui.Text("", 11, Ui.Soft);
        _modelChoice = new() { MinWidth = 260, FontSize = 12 };
        _eligibility = Ui.Text("", 11, Ui.Faint, wrap: true);
        _startSetup = Ui.Button("Einrichten starten", primary: true);
        _runtimeLine = Ui.Text("", 12, Ui.Soft, wrap: true);
        _downloadLine = Ui.Text("", 12, Ui.Soft, wrap: true);
        _verifyLine = Ui.Text("", 12, Ui.Soft, wrap: true);
        _setupProgress = new() { Minimum = 0, Maximum = 100, Height = 6 };
        _setupDetail = Ui.Text("", 12, Ui.Soft, wrap: true);
        _cancelSetup = Ui.Button("Abbrechen");
        _probeText = new()
        {
            FontFamily = Ui.Mono,
            FontSize = 13,
            Foreground = Ui.Ink,
            TextWrapping = TextWrapping.Wrap,
        };
        _probeRate = Ui.Number("", 26, Ui.Cyan);
        _probeStatus = Ui.Text("", 12, Ui.Soft, wrap: true);
        _probeRetry = Ui.Button("Erneut versuchen", primary: true);
        _probeBack = Ui.Button("Speicherort ändern");

        _idle = new() { Name = "IdleMinutesSelector", Width = 110, FontSize = 12 };
        _autostart = new() { Name = "AutostartToggle" };
        _autostartInfo = Ui.Text("", 11, Ui.Faint, wrap: true);
        _autoUpdateToggle = new() { Name = "AutoUpdateToggle" };
        _checkUpdate = Ui.Button("Jetzt prüfen");
        _storageInfo = Ui.Text("", 11, Ui.Soft, wrap: true);

        _adminLocked = new() { Spacing = 6 };
        _adminOpen = new() { Spacing = 8 };
        _adminPassword = new() { Width = 160, PasswordChar = '•', Watermark = "Admin-Passwort", FontSize = 12 };
        _adminFeedback = Ui.Text("", 11, Ui.Amber, wrap: true);

        _promptToggle = new() { Name = "PromptLoggingToggle" };
        _promptInfo = Ui.Text("", 11, Ui.Faint, wrap: true);

        // Runs after every control field is assigned, so the layout it builds can use all of them.
        BuildShell();
        _timer.Tick += (_, _) => Tick();
        if (!preview)
        {
            LoadDiagnostics();
            _timer.Start();
            // Fitting runs before startup, so the window has its final size and position before
            // the startup work begins.
            Opened += async (_, _) =>
            {
                FitToWorkingArea();
                await StartupAsync();
            };
        }
        // Runs in both modes, so the shell shows its initial state even in preview.
        RefreshShell();
    }

    /// <summary>
    /// Stores the shutdown callback and builds the tray menu: open, a disabled status line, a
    /// Bereitstellen submenu of three radio items, a separator and Beenden. Clicking the tray icon
    /// itself also opens the window.
    /// </summary>
    public void ConfigureTray(Action shutdown)
    {
        _shutdown = shutdown;
        var menu = new NativeMenu();
        var open = new NativeMenuItem("Connector öffnen");
        open.Click += (_, _) => Open();
        menu.Add(open);
        menu.Add(_trayStatus);
        var provideMenu = new NativeMenu();
        var provide = new NativeMenuItem("Bereitstellen") { Menu = provideMenu };
        (string Label, ProvideMode Mode)[] modes =
        [
            ("Auto (in Ruhephasen)", ProvideMode.Auto),
            ("Ein", ProvideMode.On),
            ("Aus", ProvideMode.Off),
        ];
        // The deconstructed mode is a new local in each iteration, so each radio item's click
        // handler sets its own mode, not the last one in the array.
        for (var i = 0; i < modes.Length; i++)
        {
            var (label, mode) = modes[i];
            var item = _trayModes[i] = new NativeMenuItem(label) { ToggleType = NativeMenuItemToggleType.Radio };
            item.Click += (_, _) => SetMode(mode);
            provideMenu.Add(item);
        }
        menu.Add(provide);
        menu.Add(new NativeMenuItemSeparator());
        var exit = new NativeMenuItem("Beenden");
        exit.Click += (_, _) => Exit();
        menu.Add(exit);
        _tray = new Avalonia.Controls.TrayIcon
        {
            Icon = TrayState("off"),
            ToolTipText = "BRIRARO Connector",
            Menu = menu,
            Command = new ActionCommand(Open),
            IsVisible = true,
        };
        // Registers the icon with the running application. This requires Application.Current to be
        // set, which the null-forgiving operator assumes.
        Avalonia.Controls.TrayIcon.SetIcons(Avalonia.Application.Current!, new TrayIcons { _tray });
        RefreshShell();
    }

    /// <summary>
    /// Show alone would leave a minimized window minimized. Setting Normal restores it before
    /// Activate brings it to the front.
    /// </summary>
    private void Open()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    internal void ActivateFromSecondInstance() => Open();

    /// <summary>
    /// Hardware and activity readings are refreshed first, then worker, account, fleet and update
    /// state. RefreshShell comes after all of these so the shell renders values from the same tick,
    /// and status writing runs last.
    /// </summary>
    private void Tick()
    {
        UpdateHardware();
        // Sampling is fire-and-forget and only happens while the portable runtime is running or
        // the worker host has started. The busy flag skips ticks that would overlap a sample still
        // in flight.
        if (!_activityBusy && (_portableRuntime.Snapshot.Running || _workerHost.Started))
            _ = SampleActivityAsync();
        UpdateWorkerStatus();
        RetryAccountIfNeeded();
        RetryFleetIfNeeded();
        TickUpdate();
        // Stats are fetched only while signed in, when no fetch is already running and once
        // _nextStatsAt has passed.
        if (!_statsBusy && _account.Session is not null && DateTimeOffset.UtcNow >= _nextStatsAt)
            RefreshStatsAsync();
        RefreshShell();
        WriteStatusIfDue();
    }

    /// <summary>
    /// The flag is set before the first await and cleared in finally, so it is reset on success, on
    /// cancellation and on any other exception. RenderActivity runs only after a sample has
    /// completed.
    /// </summary>
    private async Task SampleActivityAsync()
    {
        _activityBusy = true;
        try
        {
            await _activity.SampleAsync(_lifetime.Token);
            RenderActivity();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _activityBusy = false;
        }
    }

    /// <summary>
    /// Any OS that is neither Windows nor macOS maps to linux-x64, and macOS always maps to the
    /// arm64 identifier.
    /// </summary>
    private static string Platform =>
        OperatingSystem.IsWindows() ? "windows-x64"
        : OperatingSystem.IsMacOS() ? "osx-arm64"
        : "linux-x64";

    private static string Version =>
        typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// ArgumentList passes the path as one argument, so a path with spaces reaches the launcher
    /// whole without manual quoting.
    /// </summary>
    private static void OpenPath(string path)
    {
        var launcher = OperatingSystem.IsWindows() ? "explorer.exe"
            : OperatingSystem.IsMacOS() ? "open"
            : "xdg-open";
        Process.Start(new ProcessStartInfo(launcher) { ArgumentList = { path }, UseShellExecute = false });
    }

    /// <summary>
    /// Opens the embedded asset under Assets/Icons. The stream is disposed after WindowIcon has
    /// read it.
    /// </summary>
    private static WindowIcon LoadWindowIcon(string file)
    {
        using var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://BRIRARO.Connector/Assets/Icons/" + file));
        return new WindowIcon(stream);
    }

    /// <summary>
    /// For example, "off" loads connector-tray-off.ico on first use and returns the cached icon on
    /// every later call.
    /// </summary>
    private WindowIcon TrayState(string state)
    {
        if (!_trayIcons.TryGetValue(state, out var icon))
            _trayIcons[state] = icon = LoadWindowIcon("connector-tray-" + state + ".ico");
        return icon;
    }

    /// <summary>
    /// The cache key joins state and size, so state "off" at size 64 gives key "off64" and loads
    /// Assets/Status/off/connector-app-off-64.png.
    /// </summary>
    private Bitmap LoadBitmap(string state, int size = 64)
    {
        var key = state + size;
        if (_bitmaps.TryGetValue(key, out var cached))
            return cached;
        using var stream = Avalonia.Platform.AssetLoader.Open(
            new Uri($"avares://BRIRARO.Connector/Assets/Status/{state}/connector-app-{state}-{size}.png"));
        var bitmap = new Bitmap(stream);
        _bitmaps[key] = bitmap;
        return bitmap;
    }

    /// <summary>
    /// Both cancellation tokens fire first, so pending sampling and setup observe cancellation
    /// before their HTTP clients are disposed. The timer stops so Tick cannot start new work, and
    /// the activity monitor is flushed before the worker host is disposed last.
    /// </summary>
    public void Dispose()
    {
        _lifetime.Cancel();
        _setupAttempt?.Cancel();
        _timer.Stop();
        _activity.Flush();
        _tray?.Dispose();
        _accountHttp.Dispose();
        _setupHttp.Dispose();
        _updateHttp.Dispose();
        _localHttp.Dispose();
        _workerHost.Dispose();
    }

    /// <summary>
    /// The bitmap size comes from Bounds truncated to whole pixels at 96 DPI, so a window 780.6
    /// wide renders 780 pixels wide. The target folder is created first, so a new output path
    /// works.
    /// </summary>
    internal void SavePreview(string path)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height), new Vector(96, 96));
        bitmap.Render(this);
        bitmap.Save(fullPath);
    }

    /// <summary>
    /// The working area is in physical pixels while Width and Height are in device-independent
    /// units, so the centering scales them first. Example: a 1920 by 1040 area at origin with
    /// scaling 1.5 and size 800 by 500 gives 1200 by 750 pixels and position (360, 145). With no
    /// screen found, the constructor's size stays as it is.
    /// </summary>
    private void FitToWorkingArea()
    {
        var screen = Screens.ScreenFromWindow(this);
        if (screen is null)
            return;
        var area = screen.WorkingArea;
        var size = WindowSizing.ForWorkingArea(area.Width, area.Height, screen.Scaling);
        MinWidth = size.MinWidth;
        MinHeight = size.MinHeight;
        Width = size.Width;
        Height = size.Height;
        Position = new PixelPoint(
            area.X + (int)((area.Width - Width * screen.Scaling) / 2),
            area.Y + (int)((area.Height - Height * screen.Scaling) / 2));
    }

    /// <summary>
    /// Lives in the shared data directory, which is a temp folder in preview.
    /// </summary>
    private string DiagnosticsPath => Path.Combine(_paths.DataDir, "diagnostics.json");

    /// <summary>
    /// Prompt logging turns on only when the admin session is active, the file exists and is under
    /// 1024 bytes, and promptLogging is the JSON literal true. A string "true" or the number 1
    /// leaves it off. IO, JSON and access errors reset it to false, while other exceptions
    /// propagate.
    /// </summary>
    private void LoadDiagnostics()
    {
        LoadUpdateSetting();
        try
        {
            if (_admin.IsAdmin() && File.Exists(DiagnosticsPath) && new FileInfo(DiagnosticsPath).Length < 1024)
            {
                using var document = JsonDocument.Parse(File.ReadAllText(DiagnosticsPath));
                _promptLogging = document.RootElement.TryGetProperty("promptLogging", out var value)
                    && value.ValueKind == JsonValueKind.True;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _promptLogging = false;
        }
        // Runs whether or not the file was read, so the worker host always gets the current value,
        // including false for non-admin users.
        _workerHost.PromptLogging = _promptLogging;
    }
}
