/*
 * Keeps an AutoUpdateState as indented JSON in one file whose full path is fixed at construction.
 * Load and Clear swallow every failure, with Load returning null for a missing, unreadable or
 * unparsable file. Save creates the parent directory first and lets write errors reach the caller.
 */
namespace LLMProxy2.Services;

using System.IO;
using System.Text.Json;
using LLMProxy2.Models;

public class AutoUpdateStateStore
{
    private readonly string _stateFilePath;

    public AutoUpdateStateStore(string stateFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateFilePath);
        // The path is resolved once, so later changes to the current directory do not move the
        // state file.
        _stateFilePath = Path.GetFullPath(stateFilePath);
    }

    public AutoUpdateState? Load()
    {
        try
        {
            if (!File.Exists(_stateFilePath)) return null;
            var json = File.ReadAllText(_stateFilePath);
            return JsonSerializer.Deserialize<AutoUpdateState>(json);
        }
        catch
        {
            return null;
        }
    }

    public void Save(AutoUpdateState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var directory = Path.GetDirectoryName(_stateFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_stateFilePath, json);
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_stateFilePath))
            {
                File.Delete(_stateFilePath);
            }
        }
        catch
        {
        }
    }
}
