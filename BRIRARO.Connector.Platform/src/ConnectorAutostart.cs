/*
 * Turns start-at-login on and off in one of three ways: a per-user Run value in the Windows
 * registry, a launch agent property list on macOS, or a desktop entry in the XDG autostart folder
 * on Linux. The constructor fixes the platform and, outside Windows, the entry's file path. A file
 * counts as ours only if it has the marker line or the expected label, so a foreign file at that
 * path is never reported, replaced or deleted.
 */
using System.Runtime.Versioning;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using LLMProxy2.Abstractions;
using Microsoft.Win32;

namespace BRIRARO.Connector.Platform;

public sealed class ConnectorAutostart : IAutostart
{
    public const string EntryName = "A78Connector";
    public const string LaunchAgentLabel = "ch.briraro.connector";
    private const string DesktopMarker = "X-BRIRARO-Connector=true";

    public string? EntryPath { get; }
    private readonly AutostartPlatform _platform;
    private readonly IConnectorAutostartRegistry? _registry;
    public ConnectorAutostart() : this(OperatingSystem.IsWindows() ? AutostartPlatform.Windows : OperatingSystem.IsMacOS() ? AutostartPlatform.MacOS : AutostartPlatform.Linux,
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")) { }
    /// <summary>
    /// The registry can be injected so the Windows branch runs elsewhere; without one, choosing
    /// Windows on another system throws. A blank or relative config home falls back to the
    /// profile's .config folder.
    /// </summary>
    public ConnectorAutostart(AutostartPlatform platform, string userProfile, string? configHome = null, IConnectorAutostartRegistry? registry = null)
    {
        _platform = platform;
        if (platform == AutostartPlatform.Windows)
        {
            _registry = registry ?? (OperatingSystem.IsWindows() ? new WindowsRunEntry() : throw new PlatformNotSupportedException("Windows-Autostart benötigt die Windows-Registry."));
            return;
        }
        if (string.IsNullOrWhiteSpace(userProfile) || !Path.IsPathFullyQualified(userProfile)) throw new ArgumentException("Der Benutzerordner für Autostart muss absolut sein.", nameof(userProfile));
        EntryPath = platform == AutostartPlatform.MacOS
            ? Path.Combine(userProfile, "Library", "LaunchAgents", "ch.briraro.connector.plist")
            : Path.Combine(!string.IsNullOrWhiteSpace(configHome) && Path.IsPathFullyQualified(configHome) ? configHome! : Path.Combine(userProfile, ".config"), "autostart", "briraro-connector.desktop");
    }
    public bool IsEnabled()
    {
        if (_platform == AutostartPlatform.Windows) return !string.IsNullOrWhiteSpace(_registry!.Read());
        if (!OwnsFile()) return false;
        // An owned Linux entry still counts as off when a line, trimmed and compared ignoring
        // case, reads Hidden=true or X-GNOME-Autostart-enabled=false.
        if (_platform == AutostartPlatform.Linux) return !File.ReadLines(EntryPath!).Any(line => line.Trim().Equals("Hidden=true", StringComparison.OrdinalIgnoreCase) || line.Trim().Equals("X-GNOME-Autostart-enabled=false", StringComparison.OrdinalIgnoreCase));
        return true;
    }
    public void Enable(string executablePath, string args)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || executablePath.Any(c => c is '\0' or '\n' or '\r') || !IsAbsoluteExecutable(executablePath))
            throw new ArgumentException("Autostart benötigt einen absoluten Programmpfad ohne Zeilenumbruch.", nameof(executablePath));
        var commandArguments = new[] { executablePath }.Concat(AutostartCommandLine.ParseArguments(args)).ToArray();
        if (_platform == AutostartPlatform.Windows)
        {
            var command = string.Join(" ", commandArguments.Select(AutostartCommandLine.QuoteWindows));
            // The joined, quoted Windows command may hold at most 260 characters; a longer one
            // throws before the registry is touched.
            if (command.Length > 260) throw new ArgumentException("Der Windows-Autostart-Eintrag darf höchstens 260 Zeichen enthalten.", nameof(args));
            _registry!.Write(command); return;
        }
        if (File.Exists(EntryPath) && !OwnsFile()) throw new IOException("Der Autostart-Dateiname ist bereits durch einen fremden Eintrag belegt.");
        var content = _platform == AutostartPlatform.MacOS ? BuildLaunchAgent(commandArguments) : BuildDesktop(commandArguments);
        AtomicWrite(EntryPath!, content);
    }
    public void Disable()
    {
        if (_platform == AutostartPlatform.Windows) { _registry!.Delete(); return; }
        if (OwnsFile()) File.Delete(EntryPath!);
    }
    /// <summary>
    /// Rewrites the entry with the current program path only when it is already on, so a disabled
    /// or foreign entry stays as it is.
    /// </summary>
    public void RepairIfEnabled(string executablePath, string args) { if (IsEnabled()) Enable(executablePath, args); }
    /// <summary>
    /// Windows accepts a drive path such as C:\app.exe or a path starting with two backslashes;
    /// other platforms need a leading slash, and Linux also rejects any path containing an equals
    /// sign.
    /// </summary>
    private bool IsAbsoluteExecutable(string path) => _platform == AutostartPlatform.Windows
        ? (path.Length > 2 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '/' || path[2] == '\\')) || path.StartsWith("\\\\", StringComparison.Ordinal)
        : path.StartsWith('/') && !(_platform == AutostartPlatform.Linux && path.Contains('='));
    private bool OwnsFile()
    {
        if (!File.Exists(EntryPath)) return false;
        if (_platform == AutostartPlatform.Linux) return File.ReadLines(EntryPath).Any(line => line == DesktopMarker);
        try
        {
            // DTDs are ignored and no resolver is set, so nothing external is loaded; malformed
            // XML counts as not ours.
            using var reader = XmlReader.Create(EntryPath!, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            var dict = XDocument.Load(reader).Root?.Element("dict")?.Elements().ToArray();
            if (dict is null) return false;
            // Keys and values alternate inside the plist dict, so the element after the first
            // Label key decides ownership; a missing or non-string value counts as foreign.
            for (var i = 0; i + 1 < dict.Length; i++) if (dict[i].Name == "key" && dict[i].Value == "Label") return dict[i + 1].Name == "string" && dict[i + 1].Value == LaunchAgentLabel;
            return false;
        }
        catch (XmlException) { return false; }
    }
    /// <summary>
    /// OwnsFile looks for the marker as an exact line of its own, so it must stay on a separate
    /// line.
    /// </summary>
    private static string BuildDesktop(IEnumerable<string> arguments) => "[Desktop Entry]\nType=Application\nName=BRIRARO Connector\nComment=Rechner mit BRIRARO verbinden\n" + DesktopMarker + "\nExec=" + string.Join(" ", arguments.Select(AutostartCommandLine.QuoteDesktop)) + "\nTerminal=false\nStartupNotify=false\n";
    // XDocument.ToString leaves the declaration out, so it is written in front.
    private static string BuildLaunchAgent(IEnumerable<string> arguments) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("plist", new XAttribute("version", "1.0"), new XElement("dict",
        new XElement("key", "Label"), new XElement("string", LaunchAgentLabel), new XElement("key", "ProgramArguments"), new XElement("array", arguments.Select(a => new XElement("string", a))), new XElement("key", "RunAtLoad"), new XElement("true"), new XElement("key", "LimitLoadToSessionType"), new XElement("string", "Aqua")))).ToString();
    /// <summary>
    /// Writes a uniquely named temp file next to the target and moves it over the target in one
    /// step; if writing or moving fails, the finally removes the temp file.
    /// </summary>
    private static void AtomicWrite(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // On Unix the temp file is limited to owner read and write before any content goes
                // in.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                var bytes = new UTF8Encoding(false).GetBytes(content);
                s.Write(bytes);
                s.Flush(true);
            }
            File.Move(tmp, path, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    [SupportedOSPlatform("windows")] private sealed class WindowsRunEntry : IConnectorAutostartRegistry
    {
        private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Reads the raw value without expanding environment variables; a missing key or value
        /// gives null, which IsEnabled counts as off.
        /// </summary>
        public string? Read() { using var key = Registry.CurrentUser.OpenSubKey(RunPath); return key?.GetValue(EntryName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string; }
        public void Write(string command) { using var key = Registry.CurrentUser.CreateSubKey(RunPath, true)!; key.SetValue(EntryName, command, RegistryValueKind.String); }
        public void Delete() { using var key = Registry.CurrentUser.OpenSubKey(RunPath, true); key?.DeleteValue(EntryName, false); }
    }
}
