using System.Text.Json;
using BRIRARO.Connector.Application.Accounts;
using LLMProxy2.Models;

namespace BRIRARO.Connector.Application.Runtime;

public sealed record WorkerPreference(ProvideMode Mode);

/// <summary>The mode the user chose, per session's node (worker-preferences.json); the enum's numbers are stored.</summary>
public sealed class WorkerPreferenceStore(string dataDir)
{
    private string FilePath => Path.Combine(dataDir, "worker-preferences.json");

    public WorkerPreference? ForSession(ConnectorSession session) =>
        Load().TryGetValue(session.NodeId, out var preference) ? preference : null;

    public void Save(ConnectorSession session, ProvideMode mode)
    {
        var all = Load();
        all[session.NodeId] = new WorkerPreference(mode);
        Directory.CreateDirectory(dataDir);
        // Written to a side file and then moved over the old one, so a write that breaks off
        // leaves the previous file as it was.
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(all));
        File.Move(FilePath + ".tmp", FilePath, true);
    }

    private Dictionary<string, WorkerPreference> Load()
    {
        try
        {
            // Keyed by NodeId, one entry per node. A damaged file reads as empty, and the next
            // Save then keeps only this node's entry.
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, WorkerPreference>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
