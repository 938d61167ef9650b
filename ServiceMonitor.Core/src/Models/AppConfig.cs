/*
 * Settings model for the monitored service names, SMTP and timing values; property initializers
 * supply each default whenever JSON omits that value.
 */
using System.Text.Json.Serialization;

namespace ServiceMonitor.Core.Models;

public class AppConfig
{
    public string? SiteName { get; set; }

    public List<string> MonitoredServices { get; set; } = new();

    /// <summary>
    /// Has no default object, so it stays null unless set.
    /// </summary>
    public SmtpSettings Smtp { get; set; } = null!;

    public int PollIntervalSeconds { get; set; } = 5;
    public int CrashWindowMinutes { get; set; } = 60;
    public int FirstRestartDelaySeconds { get; set; } = 10;
    public int SecondRestartDelayMinutes { get; set; } = 20;
    public int StillStoppedReminderMinutes { get; set; } = 30;
    public int HeartbeatMinutes { get; set; } = 60;
    public int StopVerifySeconds { get; set; } = 10;
    public int DownAlertMinutes { get; set; } = 15;

    public int DownAlertRepeatMinutes { get; set; } = 240;

    /// <summary>
    /// Computed and left out of JSON; a null or blank SiteName falls back to the machine name.
    /// </summary>
    [JsonIgnore]
    public string EffectiveSiteName => string.IsNullOrWhiteSpace(SiteName) ? Environment.MachineName : SiteName.Trim();
}
