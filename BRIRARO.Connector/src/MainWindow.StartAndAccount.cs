using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BRIRARO.Connector.Application.Accounts;
using BRIRARO.Connector.Application.Setup;
using BRIRARO.Connector.Application.Status;
using BRIRARO.Connector.Application.Updates;
using BRIRARO.Connector.Controls;
using LLMProxy2.Models;

namespace BRIRARO.Connector;

/// <summary>The window's state, the start, the account and the address bar.</summary>
public sealed partial class MainWindow
{
    /// <summary>Shown to admins only, in the README; it unlocks the diagnosis section of the drawer.</summary>
    private const string AdminPassword = "kestrelwerk-diagnose";
    private const string StatusFileName = "status.txt";
    /// <summary>The model the "Testen" request asks for: the first of the address's auto models.</summary>
    private const string ExampleModel = "auto:chat";
    private const string GearPath = "F0 M19.0,10.4 L21.9,10.7 L21.9,13.3 L19.0,13.6 L18.1,15.9 L19.9,18.1 L18.1,19.9 L15.9,18.1 L13.6,19.0 L13.3,21.9 L10.7,21.9 L10.4,19.0 L8.1,18.1 L5.9,19.9 L4.1,18.1 L5.9,15.9 L5.0,13.6 L2.1,13.3 L2.1,10.7 L5.0,10.4 L5.9,8.1 L4.1,5.9 L5.9,4.1 L8.1,5.9 L10.4,5.0 L10.7,2.1 L13.3,2.1 L13.6,5.0 L15.9,5.9 L18.1,4.1 L19.9,5.9 L18.1,8.1 Z M12,8.6 A3.4,3.4 0 1 0 12,15.4 A3.4,3.4 0 1 0 12,8.6 Z";
    /// <summary>
    /// Points and token counts are always grouped in Swiss German style, whatever the user's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Swiss = CultureInfo.GetCultureInfo("de-CH");
    /// <summary>The fleet's update feed; BRIRARO_FLEET_URL moves it with the other fleet addresses.</summary>
    private static readonly Uri UpdateFeed = new(ConnectorEndpoints.Production.Web, "downloads/connector/feed.json");

    /// <summary>
    /// _accountBusy keeps startup, retry, sign-in and sign-out from overlapping. _setupBusy does
    /// the same for setup and probe.
    /// </summary>
    private bool _startupDone, _modelReady, _wizardPinned, _setupBusy, _accountBusy, _fleetStarting, _exitRequested,
        _updateBusy, _updateApplying, _apiProbeBusy, _drawerFilling, _statsBusy;
    private StackPanel _starting = null!;
    private Control _wizard = null!;
    private Grid _cockpit = null!;
    private WizardStep _wizardStep;
    private string? _fleetError;
    private DateTimeOffset _nextFleetRetry, _nextStatsAt, _nextStatusWrite, _nextAccountRetry;
    private ConnectorStatus? _previewState;
    private ConnectorAccount? _previewAccount;
    private ManifestModel? _model;
    private SetupCatalog? _catalog;
    private DispatcherTimer? _toastTimer;
    private Task? _updateTask;
    private CancellationTokenSource? _updateAttempt;
    private ConnectorUpdate? _availableUpdate;
    private string? _downloadedPackage;

    /// <summary>
    /// A preview account takes precedence over the real session.
    /// </summary>
    private ConnectorAccount? Account => _previewAccount ?? _account.Session?.Account;
    private bool SignedIn => Account is not null;

    private string EnrollFile => Path.Combine(_paths.DataDir, "briraro-enroll.txt");

    /// <summary>Restores the account, loads the setup and starts the fleet when both are ready. Never throws.</summary>
    private async Task StartupAsync()
    {
        // Runs once. Preview mode never touches the account or the setup.
        if (_previewMode || _startupDone) return;
        _accountBusy = true;
        try
        {
            await _account.RestoreAsync(_lifetime.Token);
            // A code left by the installer signs this computer in without the browser.
            if (_account.Session is null && File.Exists(EnrollFile))
            {
                await _account.RedeemAsync(await File.ReadAllTextAsync(EnrollFile, _lifetime.Token), _lifetime.Token);
                // Deleted only after a successful redeem. A failed redeem leaves the file for the
                // next start.
                File.Delete(EnrollFile);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _accountFeedback.Text = "Anmeldung nicht möglich: " + error.Message;
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends startup without marking it done, and nothing after the account
            // step runs.
            return;
        }
        finally
        {
            _accountBusy = false;
            // Whatever the outcome, the background retry waits a minute from here.
            _nextAccountRetry = DateTimeOffset.UtcNow.AddMinutes(1);
        }
        await RefreshSetupAsync();
        _startupDone = true;
        // Signed-in users start the wizard at the location step, others at the account step.
        _wizardStep = SignedIn ? WizardStep.Location : WizardStep.Account;
        RefreshShell();
        // The fleet starts only with both an account and a model file on disk.
        if (SignedIn && _modelReady) await StartFleetAsync(false);
    }

    /// <summary>While the account server could not be reached at start, the restore is tried again every minute.</summary>
    private void RetryAccountIfNeeded()
    {
        // Skipped while another account action runs, during exit, or before a minute has passed
        // since the last attempt.
        if (!_account.RestorePending || _accountBusy || _exitRequested || DateTimeOffset.UtcNow < _nextAccountRetry) return;
        // Not awaited. Failures of the restore are caught inside RetryAccountAsync.
        _ = RetryAccountAsync();
    }

    private async Task RetryAccountAsync()
    {
        _accountBusy = true;
        try
        {
            await _account.RestoreAsync(_lifetime.Token);
        }
        catch (Exception)
        {
            // The next try comes in a minute; the stored session stays in use until then.
        }
        finally
        {
            _accountBusy = false;
            _nextAccountRetry = DateTimeOffset.UtcNow.AddMinutes(1);
            // Only a finished restore that found no session sends the user back to sign-in. A
            // restore that is still pending keeps the current step.
            if (!_account.RestorePending && _account.Session is null) _wizardStep = WizardStep.Account;
            RefreshShell();
        }
    }

    private async Task RefreshStatsAsync()
    {
        var session = _account.Session;
        // Without a session nothing is fetched and the schedule stays as it is.
        if (session is null) return;
        _statsBusy = true;
        try
        {
            var stats = await _api.StatsAsync(session, _lifetime.Token);
            _kpiPoints.Text = stats.Points.ToString("N0", Swiss);
            _kpiPointsSub.Text = "gesamt " + stats.TotalTokens.ToString("N0", Swiss) + " Token";
        }
        catch (Exception)
        {
            // The points stay as they were; the next tick tries again.
        }
        finally
        {
            _statsBusy = false;
            // Success or failure, the next fetch is due a minute from now.
            _nextStatsAt = DateTimeOffset.UtcNow.AddMinutes(1);
        }
    }

    private async Task SignOutAsync()
    {
        if (_accountBusy || _exitRequested) return;
        _accountBusy = true;
        RefreshShell();
        try
        {
            await _account.SignOutAsync(_lifetime.Token);
            _kpiPoints.Text = "…";
            _kpiPointsSub.Text = "Punkte im Konto";
            // default lies in the past, so the next check finds stats due at once.
            _nextStatsAt = default;
            _fleetError = null;
            _wizardStep = WizardStep.Account;
            _accountFeedback.Text = "Abgemeldet.";
        }
        catch (Exception error)
        {
            ShowToast("Abmelden nicht möglich: " + error.Message, Ui.Amber);
        }
        finally
        {
            _accountBusy = false;
            RefreshShell();
        }
    }

    private void BuildFooter()
    {
        // Columns: label, address taking the remaining width, then three buttons.
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"), Margin = new Thickness(12, 6) };
        var label = Ui.Label("Deine KI-Adresse");
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(0, 0, 10, 0);
        bar.Children.Add(label);
        Grid.SetColumn(_addressText, 1);
        bar.Children.Add(_addressText);
        var copyUrl = Ui.Button("Adresse kopieren");
        copyUrl.Click += async (_, _) => { if (Account is { } account) await CopyAsync(account.Address.BaseUrl, "KI-Adresse kopiert."); };
        var copyKey = Ui.Button("Schlüssel kopieren");
        copyKey.Click += async (_, _) => { if (Account is { } account) await CopyAsync(account.Address.Key, "Schlüssel kopiert. Behandle ihn wie ein Passwort."); };
        _testApi.Click += async (_, _) => await TestApiAsync();
        foreach (var (button, column) in new[] { (copyUrl, 2), (copyKey, 3), (_testApi, 4) })
        {
            button.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(button, column);
            bar.Children.Add(button);
        }
        _footer.Background = Ui.Bar;
        _footer.BorderBrush = Ui.Line;
        _footer.BorderThickness = new Thickness(0, 1, 0, 0);
        _footer.Child = bar;
    }

    /// <summary>Cheap: called on every refresh.</summary>
    private void RefreshAddress()
    {
        var account = Account;
        // Signed out shows an empty address. The models follow the base URL.
        _addressText.Text = account is null ? "" : account.Address.BaseUrl + "  ·  " + string.Join(", ", account.Address.Models);
    }

    private async Task CopyAsync(string text, string toast)
    {
        try
        {
            // A missing clipboard is reported through the same toast as a failed copy.
            if (Clipboard is not { } clipboard) throw new InvalidOperationException("Keine Zwischenablage verfügbar.");
            await clipboard.SetTextAsync(text);
            ShowToast(toast, Ui.Green);
        }
        catch (Exception error)
        {
            ShowToast("Kopieren nicht möglich: " + error.Message, Ui.Amber);
        }
    }

    /// <summary>Ends a running setup or probe and waits until it has cleaned up.</summary>
    private async Task CancelSetupAsync()
    {
        _setupAttempt?.Cancel();
        while (_setupBusy) await Task.Delay(50);
    }

    private async Task CancelUpdateAsync()
    {
        _updateAttempt?.Cancel();
        if (_updateTask is { } running)
        {
            // Cancellation of the update is expected here. Any other failure reaches the caller.
            try { await running; }
            catch (OperationCanceledException) { }
        }
    }
}
