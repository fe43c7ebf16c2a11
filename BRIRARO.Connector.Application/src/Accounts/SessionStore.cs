using System.Text.Json;

namespace BRIRARO.Connector.Application.Accounts;

/// <summary>session.json in the data folder; it holds the secrets of the session, so only its owner may read it.</summary>
public sealed class SessionStore(string dataDir)
{
    private string FilePath => Path.Combine(dataDir, "session.json");

    public ConnectorSession? Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<ConnectorSession>(File.ReadAllText(FilePath), ConnectorApiClient.Json) : null;
        }
        catch (JsonException)
        {
            // A damaged file counts as signed out; the next sign-in replaces it.
            return null;
        }
    }

    public void Save(ConnectorSession session)
    {
        Directory.CreateDirectory(dataDir);
        var temp = FilePath + ".tmp";
        // The mode is set before the secret is written, so the file is never readable by others.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            JsonSerializer.Serialize(stream, session, ConnectorApiClient.Json);
        }
        File.Move(temp, FilePath, true);
    }

    public void Delete() => File.Delete(FilePath);
}
