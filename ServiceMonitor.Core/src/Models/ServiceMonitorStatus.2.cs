namespace ServiceMonitor.Core.Models;

/// <summary>
/// Where the monitor currently stands with a service. These are separate from the event kinds
/// written to the log.
/// </summary>
public enum ServiceMonitorStatus
{
    Ok,
    RestartPending,
    Restarted,
    AwaitingIntervention,

    /// <summary>
    /// The service was stopped on purpose, instead of being treated as a crash.
    /// </summary>
    StoppedByUser,
}
