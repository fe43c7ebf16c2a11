/*
 * Keeps the idle time for Auto in operation.json as a single idleMinutes value limited to the
 * offered choices. Loading falls back to DefaultIdleMinutes on anything unreadable or not offered,
 * and saving refuses values that are not offered, so both sides hold only listed values.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BRIRARO.Connector.Application.Runtime;

/// <summary>The idle time after which Auto offers the computer, kept in operation.json.</summary>
public static class OperationSettings
{
    public const int DefaultIdleMinutes = 10;

    public static IReadOnlyList<int> IdleMinutes { get; } = [2, 5, 10, 15, 30, 60];

    private static string FilePath(string dataDir) => Path.Combine(dataDir, "operation.json");

    /// <summary>One of IdleMinutes; a missing, damaged or foreign value gives the default.</summary>
    public static int LoadIdleMinutes(string dataDir)
    {
        try
        {
            var value = JsonNode.Parse(File.ReadAllText(FilePath(dataDir)))?["idleMinutes"]?.GetValue<int>();
            // A stored 7 is not offered and gives 10, while a stored 15 comes back as is; a
            // missing file raises an IOException and also gives the default.
            return value is int minutes && IdleMinutes.Contains(minutes) ? minutes : DefaultIdleMinutes;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
        {
            return DefaultIdleMinutes;
        }
    }

    public static void SaveIdleMinutes(string dataDir, int minutes)
    {
        // The whole file is rewritten with only idleMinutes.
        if (!IdleMinutes.Contains(minutes)) throw new ArgumentOutOfRangeException(nameof(minutes), "Diese Ruhezeit wird nicht angeboten.");
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(FilePath(dataDir), JsonSerializer.Serialize(new { idleMinutes = minutes }));
    }
}
