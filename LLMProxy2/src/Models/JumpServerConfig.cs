/*
 * Settings for polling a jump server: identity and URL fields, poll interval bounds in
 * milliseconds, hot and warm windows in seconds, a request timeout, and admin access.
 */
namespace LLMProxy2.Models;

public class JumpServerConfig
{
    public string NodeId { get; set; } = "";
    public string Owner { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public string Url { get; set; } = "";
    public string ClientId { get; set; } = "";
    public int PollIntervalMs { get; set; } = 1000;
    public int MinPollIntervalMs { get; set; } = 1000;
    public int MaxPollIntervalMs { get; set; } = 10000;
    public int HotWindowSeconds { get; set; } = 3600;
    public int WarmWindowSeconds { get; set; } = 3600;
    /// <summary>
    /// 3600000 ms is one hour.
    /// </summary>
    public int TimeoutMs { get; set; } = 3600000;
    public string AdminUrl { get; set; } = "";
    public string AdminSecret { get; set; } = "";
}
