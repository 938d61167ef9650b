namespace ServiceMonitor.Core;

/// <summary>
/// What a monitored service is doing <b>now</b>, derived from its event history.
/// </summary>
public sealed class ServiceCurrentState
{
    /// <summary>The judgement.</summary>
    public ServiceHealth Health { get; init; }

    /// <summary>The event that decided <see cref="Health"/>.</summary>
    public ServiceEventKind DecidedBy { get; init; }

    /// <summary>When it happened; <c>null</c> when no event decided it.</summary>
    public DateTime? DecidedAt { get; init; }

    /// <summary>Whether the service is believed to be down.</summary>
    public bool IsDown { get; init; }

    /// <summary>Whether the service was stopped on purpose.</summary>
    public bool IsDeliberate { get; init; }

    /// <summary>How long the outage has lasted; <c>null</c> when the service is up.</summary>
    public TimeSpan? DownFor { get; init; }

    /// <summary>The message recorded with the deciding stop or failure, or <c>null</c>.</summary>
    public string? StopCause { get; init; }

    /// <summary><see cref="DownFor"/> rendered compactly, e.g. <c>12m</c>; <c>-</c> when up.</summary>
    public string DownForText => DownFor is { } span ? Durations.Describe(span) : "-";

    /// <summary>The monitored service's name.</summary>
    public string ServiceName { get; init; } = string.Empty;

    /// <summary>Why the service monitor holds this judgement.</summary>
    public string Reason { get; init; } = string.Empty;
}
