/*
 * Holds one detected update: its version, its download and latest URLs, and two UTC timestamps.
 */
namespace LLMProxy2.Models;

public class AutoUpdateState
{
    public string Version { get; set; } = "";
    public DateTime DetectedAtUtc { get; set; }
    public DateTime LastCheckedUtc { get; set; }
    public string DownloadUrl { get; set; } = "";
    public string LatestUrl { get; set; } = "";
}
