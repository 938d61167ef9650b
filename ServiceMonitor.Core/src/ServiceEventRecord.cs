namespace ServiceMonitor.Core;

/// <summary>One line of service-events.log, parsed back out.</summary>
public sealed record ServiceEventRecord
{
    /// <summary>
    /// Local wall-clock time with no zone, as written to the log.
    /// </summary>
    public DateTime Timestamp { get; init; }
    public string ServiceName { get; init; } = "";
    public ServiceEventKind Kind { get; init; }
    /// <summary>
    /// Everything after "Kind:", trimmed. This is the whole text when no kind prefix was
    /// recognised.
    /// </summary>
    public string Message { get; init; } = "";

    /// <summary>The kind in words, e.g. "restart scheduled".</summary>
    public string KindText =>
        System.Text.RegularExpressions.Regex.Replace(Kind.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
}
