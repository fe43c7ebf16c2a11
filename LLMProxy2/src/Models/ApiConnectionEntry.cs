/*
 * Row model for one API connection in a list view. The settings are plain settable fields.
 * ModelText, StatusText and QuotaText are computed on each read from constants, Enabled and
 * DailyTokenQuota.
 */
using System.ComponentModel;

namespace LLMProxy2.Models;

public class ApiConnectionEntry : INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    public string EndpointPath { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public int Priority { get; set; }
    public bool Enabled { get; set; }
    public long DailyTokenQuota { get; set; }
    public int RateLimitRpm { get; set; }
    public int DelayMs { get; set; }
    public string EndpointText { get; set; } = "";
    public string JumpUrlText { get; set; } = "";
    public string ModelText => "* (auto)";
    public string StatusText => Enabled ? "Active" : "Disabled";
    /// <summary>
    /// N0 adds group separators for the current culture, so under en-US a quota of 1500000 shows as
    /// "1,500,000 tokens".
    /// </summary>
    public string QuotaText => $"{DailyTokenQuota:N0} tokens";

    public event PropertyChangedEventHandler? PropertyChanged;
}
