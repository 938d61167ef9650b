namespace ServiceMonitor.Core;

/// <summary>
/// What one service has done, folded out of its event stream. Built by
/// <see cref="ServiceEventHistory.Summarise"/>.
///
/// Everything is derived from the log the monitor itself writes — there is no
/// second store.
/// </summary>
public sealed class ServiceHistorySummary
{
    public string ServiceName { get; init; } = "";

    /// <summary>Crashes seen inside each window.</summary>
    public int Crashes24h { get; set; }
    /// <summary>
    /// The windows nest, so Crashes7d is always at least Crashes24h.
    /// </summary>
    public int Crashes7d { get; set; }
    public int Crashes30d { get; set; }

    /// <summary>
    /// The newest crash time among the records read.
    /// </summary>
    public DateTime? LastCrash { get; set; }

    /// <summary>Successful service-level restarts.</summary>
    public int Restarts { get; set; }

    /// <summary>Restart attempts recorded as failed.</summary>
    public int FailedRestarts { get; set; }

    /// <summary>How many times it went to AwaitingIntervention — it needed hands.</summary>
    public int TimesNeedingAttention { get; set; }

    /// <summary>
    /// The message of the most recent deliberate stop.
    /// </summary>
    public string? LastStopCause { get; set; }

    /// <summary>
    /// Wall-clock downtime, summed across every completed outage in the records read.
    /// </summary>
    public TimeSpan TotalDowntime { get; set; }

    /// <summary>
    /// The single longest completed outage. An outage still in progress is not included.
    /// </summary>
    public TimeSpan LongestOutage { get; set; }

    /// <summary>
    /// Set while the service is still down, from the latest "still stopped"
    /// record; cleared when it starts again.
    /// </summary>
    public TimeSpan? CurrentlyDownFor { get; set; }

    /// <summary>Completed outages only — an open one is not a count yet.</summary>
    public int Outages { get; set; }

    /// <summary>What the service is doing now; set by <see cref="ServiceEventHistory.Summarise"/>.</summary>
    public ServiceCurrentState? State { get; set; }

    public ServiceHealth Health => State?.Health ?? ServiceHealth.Unknown;

    public string TotalDowntimeText => Durations.Describe(TotalDowntime);

    public string LongestOutageText => Durations.Describe(LongestOutage);

    public string CurrentlyDownText => CurrentlyDownFor is { } span ? Durations.Describe(span) : "-";

    public string LastCrashText => LastCrash?.ToString("yyyy-MM-dd HH:mm") ?? "-";

    /// <summary>Why the service is judged as it is now.</summary>
    public string Assessment => State?.Reason ?? "no state-changing events in this period";
}
