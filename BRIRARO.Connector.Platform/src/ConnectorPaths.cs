/*
 * Picks the per-user data folder: a given path made absolute, otherwise local application data on
 * Windows, Application Support on macOS, or XDG_DATA_HOME when it is set and rooted, else
 * ~/.local/share.
 */
namespace BRIRARO.Connector.Platform;

public sealed class ConnectorPaths
{
    public string DataDir { get; }
    public ConnectorPaths(string? dataDirectory = null)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        DataDir = dataDirectory is not null ? Path.GetFullPath(dataDirectory) :
            OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "A78Connector") :
            OperatingSystem.IsMacOS() ? Path.Combine(home, "Library", "Application Support", "A78Connector") :
            Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } data && Path.IsPathRooted(data) ? data : Path.Combine(home, ".local", "share"), "briraro-connector");
    }
}
