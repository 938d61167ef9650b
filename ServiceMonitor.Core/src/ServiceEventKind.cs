namespace ServiceMonitor.Core;

/// <summary>Event kinds written to the service event log.</summary>
public enum ServiceEventKind
{
    /// <summary>
    /// Log lines write the member name, so renaming a member changes the logged text.
    /// </summary>
    Info,
    Crashed,
    RestartScheduled,
    Restarted,
    RestartFailed,
    AwaitingIntervention,
    Recovered,
    StartedExternally,
    StoppedByUser,
    StopCause,
    StillStopped,
    Started,
    Heartbeat,
}
