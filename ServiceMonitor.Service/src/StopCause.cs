namespace ServiceMonitor.Service;

/// <summary>One thing an event log recorded around a stop, and the cause it points to.</summary>
/// <param name="Timestamp">Local time of the record.</param>
/// <param name="Account">Who acted, when the record names someone.</param>
public sealed record StopEvidence(DateTime Timestamp, string Source, StopCauseKind Suggests, string Detail, string? Account);

/// <summary>The verdict on why a service stopped, with the evidence it was drawn from.</summary>
public sealed record StopCause(StopCauseKind Kind, string Description, IReadOnlyList<StopEvidence>? Evidence)
{
    public static StopCause Unknown(string description, IReadOnlyList<StopEvidence>? evidence) =>
        new(StopCauseKind.Unknown, description, evidence);
}
