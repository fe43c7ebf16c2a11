namespace LLMProxy2.Services;

using System.IO;

/// <summary>
/// Persists the web UI admin-mode flag across requests / server restarts.
///
/// HttpListener spins up a fresh ProxyService instance per request, so an in-memory
/// field resets to non-admin on every call, which made toggling it appear broken.
/// The flag is a marker file in the given base directory (default: the application directory).
/// </summary>
public class AdminSessionService
{
    /// <summary>
    /// The marker file's presence alone is the flag; its content is never read.
    /// </summary>
    private readonly string _sessionPath;

    public AdminSessionService(string? basePath = null)
    {
        _sessionPath = Path.Combine(basePath ?? AppDomain.CurrentDomain.BaseDirectory, "admin.session");
    }

    public bool IsAdmin()
    {
        try
        {
            // Any I/O failure counts as non-admin.
            return File.Exists(_sessionPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turning admin on writes the marker, turning it off deletes it; errors are swallowed, so the
    /// in-file state may silently stay unchanged.
    /// </summary>
    public void Save(bool isAdmin)
    {
        try
        {
            if (isAdmin)
            {
                File.WriteAllText(_sessionPath, "1");
            }
            else if (File.Exists(_sessionPath))
            {
                File.Delete(_sessionPath);
            }
        }
        catch
        {
            // Best-effort: an unwritable directory just means no persistence.
        }
    }
}
