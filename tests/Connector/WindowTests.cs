/*
 * Drives the Avalonia MainWindow headlessly with Skia rendering. Each preview state must show the
 * expected screen, drawer and banner and save a PNG. A full run goes from signed-out through the
 * wizard's code redemption and model setup to the cockpit, where switching on and testing sends a
 * request through the relay. Helpers find controls in the visual tree by predicate and poll
 * conditions while pumping the UI dispatcher.
 */
using System.Net.Http.Json;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRIRARO.Connector;
using BRIRARO.Connector.Application.Runtime;
using BRIRARO.Connector.Application.Setup;

[assembly: AvaloniaTestApplication(typeof(Tests.Connector.TestApp))]

namespace Tests.Connector;

public static class TestApp
{
    /// <summary>
    /// Turning headless drawing off makes Skia actually render frames, so the previews can be saved
    /// as PNG images.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

[Collection("Serial")]
public class WindowTests
{
    /// <summary>
    /// First throws when no descendant matches, which fails the test at once.
    /// </summary>
    private static T Find<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(match);

    /// <summary>
    /// The Body content control holds the current screen, and its Name tells Wizard from Cockpit.
    /// </summary>
    private static Control Screen(Window window) => (Control)((ContentControl)Find<Control>(window, c => c.Name == "Body")).Content!;

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// RunJobs processes queued UI work between checks so that bindings and posted continuations
    /// advance while the test waits; after the deadline it throws TimeoutException.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Die Oberfläche hat den erwarteten Zustand nicht erreicht.");
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public void EachPreviewStateRendersItsScreen()
    {
        using var dir = new TempDir();
        // The four wizard states run from account to probe; the rest share the cockpit and differ
        // in drawer and banner.
        foreach (var (state, screen) in new[] { ("account", "Wizard"), ("location", "Wizard"), ("install", "Wizard"), ("probe", "Wizard"),
                     ("ready", "Cockpit"), ("working", "Cockpit"), ("error", "Cockpit"), ("settings", "Cockpit"), ("admin", "Cockpit") })
        {
            var window = new MainWindow(preview: true);
            window.Show();
            window.ShowPreview(state);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(screen, Screen(window).Name);
            // The settings drawer shows only for settings and admin, and on the cockpit the
            // problem banner shows only for error.
            Assert.Equal(state is "settings" or "admin", Find<Control>(window, c => c.Name == "SettingsDrawer").IsVisible);
            if (screen == "Cockpit") Assert.Equal(state == "error", Find<Control>(window, c => c.Name == "ProblemBanner").IsVisible);
            // --capture-preview saves exactly this rendering.
            var png = dir.Combine(state + ".png");
            window.SavePreview(png);
            // The first four bytes must be the start of the PNG signature.
            Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(png)[..4]);
            window.Dispose();
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task SignedOutThroughTheWizardToTheCockpit()
    {
        await using var fleet = new FleetHost();
        using var dir = new TempDir();
        using var http = new HttpClient();
        // XDG_DATA_HOME moves the app's data into the temp folder, which is why the module goes
        // into its briraro-connector subfolder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Path);
        Environment.SetEnvironmentVariable("BRIRARO_FLEET_URL", fleet.Base.AbsoluteUri);
        FleetHost.InstallModule(dir.Combine("briraro-connector"));
        var window = new MainWindow();
        try
        {
            window.Show();
            await Until(() => Screen(window).Name == "Wizard");
            var issued = await (await http.PostAsync(new Uri(fleet.Base, "account/enroll-code"), null)).Content.ReadFromJsonAsync<Dictionary<string, string>>();
            Find<TextBox>(window, t => t.Watermark == "XXXX-XXXX-XXXX-XXXX").Text = issued!["code"];
            Click(Find<Button>(window, b => "Code einlösen".Equals(b.Content)));

            // Location: the catalogue's model on a drive with room; then download, verification and probe.
            await Until(() => window.GetVisualDescendants().OfType<Button>().Any(b => b.Content is string s && s.StartsWith("Einrichten · ") && b.IsEffectivelyEnabled));
            Click(Find<Button>(window, b => b.Content is string s && s.StartsWith("Einrichten · ")));
            // Download, verification and probe get 60 seconds instead of the default 30.
            await Until(() => Screen(window).Name == "Cockpit", 60);
            Assert.NotNull(new SetupService(http, dir.Combine("briraro-connector")).LoadPreferences());

            // Connected in Auto; "Ein" offers the computer at once, and "Testen" sends a request through the relay.
            await Until(() => Find<Button>(window, b => "Ein".Equals(b.Content)).IsEffectivelyEnabled);
            Click(Find<Button>(window, b => "Ein".Equals(b.Content)));
            await Until(() => Find<TextBlock>(window, t => t.Text is "Bereit").IsVisible);
            // The relay turns clients away until the node has checked in once.
            var worker = (ConnectorWorkerHost)typeof(MainWindow).GetField("_workerHost", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
            await Until(() => worker.LastPollOkUtc != DateTime.MinValue);
            Click(Find<Button>(window, b => "Testen".Equals(b.Content)));
            var toast = (TextBlock)((Border)Find<Control>(window, c => c.Name == "Toast")).Child!;
            await Until(() => toast.Text?.StartsWith("Antwort erhalten") == true, 60);
            Assert.Contains("BRIRARO-Test OK", toast.Text);
            // The job ticker mentions tokens only after the test job has been counted.
            await Until(() => Find<TextBlock>(window, t => t.Name == "JobTicker").Text?.Contains("Token") == true);
        }
        finally
        {
            // "Beenden" drains the worker and stops the module.
            typeof(MainWindow).GetMethod("Exit", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null);
            // Waits until the window reports Exiting before it is disposed and closed.
            await Until(() => window.Exiting);
            window.Dispose();
            window.Close();
            // Clearing both variables gives later tests in the serial collection the default data
            // directory and fleet URL.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("BRIRARO_FLEET_URL", null);
        }
    }
}
