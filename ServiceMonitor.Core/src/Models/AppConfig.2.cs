using System.Text.Json.Serialization;

namespace ServiceMonitor.Core.Models;

/// <summary>
/// The monitor's settings.
/// </summary>
public class AppConfig
{
    /// <summary>
    /// Names of the Windows services to watch.
    /// </summary>
    public List<string> MonitoredServices { get; set; } = new();

    /// <summary>
    /// Optional friendly name for this machine, shown in email subjects when
    /// the same rule is deployed to many servers. Left blank, the host's own
    /// machine name is used — which is what you usually want.
    /// </summary>
    public string? SiteName { get; set; }

    /// <summary>
    /// Interval values are taken as given. Nothing here checks for zero or negative values.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 5;
    public int CrashWindowMinutes { get; set; } = 60;
    public int FirstRestartDelaySeconds { get; set; } = 10;
    public int SecondRestartDelayMinutes { get; set; } = 20;

    /// <summary>
    /// While a service is sitting stopped, send a fresh "still stopped" email
    /// this often rather than only once.
    /// </summary>
    public int StillStoppedReminderMinutes { get; set; } = 30;

    /// <summary>
    /// This can be null when not set, because it has no initializer.
    /// </summary>
    public SmtpSettings Smtp { get; set; }

    /// <summary>
    /// The name to use in notifications: the configured SiteName, else this
    /// machine's name. Centralised so every alert format picks up the same value.
    /// </summary>
    [JsonIgnore]
    public string EffectiveSiteName =>
        string.IsNullOrWhiteSpace(SiteName) ? Environment.MachineName : SiteName.Trim();
}
