using System.Runtime.InteropServices;

namespace BRIRARO.Connector;

/// <summary>
/// `--status` ist die headless Antwort auf „was macht der Connector da?“.
/// Der Verbindungsbericht steht als status.txt im Datenordner; auf Windows
/// hängt sich der Befehl an die Konsole des aufrufenden Prozesses, damit die
/// Ausgabe dort erscheint.
/// </summary>
internal static class StatusCommand
{
    /// <summary>
    /// The return value is ignored, and with SetLastError = false no error code is kept; a process
    /// without a parent console just goes on without one.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = false)]
    private static extern bool TryAttach(int processId);

    public static int Run(string dataDir)
    {
        if (OperatingSystem.IsWindows())
            TryAttach(-1); // -1 = an die Konsole des Eltern-Prozesses

        // Die cp850-Zwischentabelle der Windows-Konsole zerstört Umlaute;
        // direkt nach der Attach-Operation, vor dem ersten Text.
        try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); }
        catch (IOException) { /* keine Konsole (gestartet aus GUI) */ }

        var report = System.IO.Path.Combine(dataDir, "status.txt");
        Console.WriteLine();
        if (System.IO.File.Exists(report))
        {
            // Local time on both sides, so the age is not skewed by the UTC offset.
            var age = DateTime.Now - System.IO.File.GetLastWriteTime(report);
            Console.WriteLine(System.IO.File.ReadAllText(report));
            Console.WriteLine(age < TimeSpan.FromMinutes(1)
                ? $"(Bericht vor {age.TotalSeconds:F0} s geschrieben, Connector läuft.)"
                : $"(Bericht ist {age.TotalMinutes:F0} min alt: der Connector läuft vermutlich nicht.)");
        }
        else
        {
            Console.WriteLine("Kein Statusbericht in " + dataDir
                + ". Der Connector lief hier noch nie mit Version 0.4.1 oder neuer.");
        }

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            // The three-second timeout makes a hung module end in TaskCanceledException rather
            // than blocking the command; the blocking wait is fine because this runs headless on
            // the calling thread.
            var body = client.GetStringAsync("http://127.0.0.1:12349/health").GetAwaiter().GetResult();
            Console.WriteLine("Live: Rechenmodul http://127.0.0.1:12349/health antwortet: " + body.Trim());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Console.WriteLine("Live: Rechenmodul http://127.0.0.1:12349 antwortet nicht.");
        }

        // Always 0, even when no report exists or the module is silent; the verdict is in the
        // printed text, not the exit code.
        return 0;
    }
}
