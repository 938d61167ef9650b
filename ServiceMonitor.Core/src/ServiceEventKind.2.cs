namespace ServiceMonitor.Core;

/// <summary>
/// Names are written verbatim as the log prefix and parsed back case-insensitively, so renaming a
/// member orphans old lines.
/// </summary>
public enum ServiceEventKind
{
    /// <summary>
    /// Also assigned to lines whose prefix matches no kind.
    /// </summary>
    Info,
    Crashed,
    RestartScheduled,
    Restarted,
    RestartFailed,
    AwaitingIntervention,
    Recovered,
    StartedExternally,

    /// <summary>A deliberate stop by the user.</summary>
    StoppedByUser,

    /// <summary>What the stop was attributed to.</summary>
    StopCause,

    /// <summary>Written every reminder window while a service stays down.</summary>
    StillStopped,

    /// <summary>
    /// Started again, and how long it was out of service.
    /// </summary>
    Started,
}
