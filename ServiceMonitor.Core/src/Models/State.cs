namespace ServiceMonitor.Core.Models;

/// <summary>
/// What has happened to each monitored service, kept apart from the
/// configuration.
/// </summary>
public class MonitorState
{
    /// <summary>
    /// Keys are case-insensitive to match service names as Windows compares them.
    /// </summary>
    public Dictionary<string, ServiceState> Services { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the existing entry or creates one, so callers never see a missing service. This is
    /// not thread-safe.
    /// </summary>
    public ServiceState GetOrAdd(string serviceName)
    {
        if (!Services.TryGetValue(serviceName, out ServiceState? state))
        {
            state = new ServiceState { ServiceName = serviceName };
            Services[serviceName] = state;
        }

        return state;
    }
}

/// <summary>
/// Persisted per-service progress. The Utc timestamps are offsets, unlike the local times in the
/// event log.
/// </summary>
public class ServiceState
{
    public string ServiceName { get; set; } = string.Empty;
    public ServiceMonitorStatus Status { get; set; } = ServiceMonitorStatus.Ok;

    public DateTimeOffset? LastCrashUtc { get; set; }
    /// <summary>
    /// Crashes counted by the monitor, tracked separately from the history summaries read back from
    /// the log.
    /// </summary>
    public int CrashCount { get; set; }

    /// <summary>
    /// When a scheduled restart is due.
    /// </summary>
    public DateTimeOffset? PendingRestartUtc { get; set; }

    public DateTimeOffset? LastSeenRunningUtc { get; set; }
    public DateTimeOffset? DownSinceUtc { get; set; }

    /// <summary>
    /// When the last periodic "still stopped" email went out.
    /// </summary>
    public DateTimeOffset? LastStillStoppedUtc { get; set; }

    public string? LastStopCause { get; set; }

    /// <summary>
    /// Last message this monitor wrote to service-events.log for this service.
    /// </summary>
    public string? LastMessage { get; set; }

    public DateTimeOffset? LastUpdatedUtc { get; set; }
}
