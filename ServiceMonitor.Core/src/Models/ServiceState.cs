/*
 * Mutable record of one monitored service's status, crash history, down and stop tracking,
 * executable version and last message; every timestamp is nullable and stays null until set.
 */
namespace ServiceMonitor.Core.Models;

public class ServiceState
{
    /// <summary>
    /// Empty by default; MonitorState.GetOrAdd sets it to the lookup name when it creates the
    /// entry.
    /// </summary>
    public string ServiceName { get; set; } = string.Empty;
    public ServiceMonitorStatus Status { get; set; } = ServiceMonitorStatus.Ok;
    public DateTimeOffset? LastCrashUtc { get; set; }
    public int CrashCount { get; set; }
    public DateTimeOffset? PendingRestartUtc { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can append without a null check.
    /// </summary>
    public List<DateTimeOffset> RecentCrashesUtc { get; set; } = new();
    public DateTimeOffset? LastSeenRunningUtc { get; set; }
    public DateTimeOffset? DownSinceUtc { get; set; }
    public DateTimeOffset? LastStillStoppedUtc { get; set; }
    public string? LastStopCause { get; set; }
    public DateTimeOffset? StopObservedUtc { get; set; }
    public int? StopExitCode { get; set; }

    public DateTimeOffset? LastCrashEventUtc { get; set; }

    public DateTimeOffset? DownAlertSentUtc { get; set; }

    public string? ExecutableVersion { get; set; }

    public string? LastMessage { get; set; }
    public DateTimeOffset? LastUpdatedUtc { get; set; }
}
