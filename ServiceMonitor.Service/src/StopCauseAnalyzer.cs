/*
 * Reduces collected evidence to one StopCause by walking a fixed list of kinds and taking the best
 * item of the first kind present. Within a kind, items naming an account rank above anonymous
 * ones, and then the newest timestamp wins. The chosen kind and item produce a readable
 * description, and the whole evidence list is passed to the result.
 */
namespace ServiceMonitor.Service;

public static class StopCauseAnalyzer
{
    // Priority order: when multiple causes are plausible at the same time, the one
    // earlier in this list wins.
    private static readonly StopCauseKind[] Priority =
    [
        StopCauseKind.Crash,
        StopCauseKind.UserAction,
        StopCauseKind.WindowsUpdate,
        StopCauseKind.SoftwareInstall,
        StopCauseKind.SystemShutdown,
    ];

    public static StopCause Determine(IReadOnlyList<StopEvidence> evidence)
    {
        // Empty input yields Unknown with a null evidence list, unlike the fallback below, which
        // passes the evidence through.
        if (evidence.Count == 0)
        {
            return StopCause.Unknown(
                "cause could not be determined: nothing found in the event logs around this time", null);
        }

        // Unknown is absent from Priority, so evidence tagged Unknown is never chosen. For
        // example, an account-less Crash record beats a UserAction that names an account, because
        // Crash is checked first.
        foreach (var kind in Priority)
        {
            var match = evidence
                .Where(e => e.Suggests == kind)
                .OrderByDescending(e => e.Account is not null) // a named actor beats a log line with no one attached
                .ThenByDescending(e => e.Timestamp)            // closest in time beats older breadcrumbs
                .FirstOrDefault();

            if (match is not null)
            {
                return new StopCause(kind, Describe(kind, match), evidence);
            }
        }

        return StopCause.Unknown(
            "cause could not be determined; see the evidence below for what was happening", evidence);
    }

    /// <summary>
    /// The default arm returns the bare detail for any kind without its own wording.
    /// </summary>
    private static string Describe(StopCauseKind kind, StopEvidence match)
    {
        return kind switch
        {
            StopCauseKind.Crash => $"terminated unexpectedly ({match.Source}: {match.Detail})",

            StopCauseKind.UserAction => match.Account is null
                ? $"stopped by a user action ({match.Detail})"
                : $"stopped by user {match.Account} ({match.Detail})",

            StopCauseKind.WindowsUpdate =>
                $"stopped during Windows Update: {match.Detail}",

            StopCauseKind.SoftwareInstall => match.Account is null
                ? $"stopped during a software install/update: {match.Detail}"
                : $"stopped during a software install/update by {match.Account}: {match.Detail}",

            StopCauseKind.SystemShutdown => match.Account is null
                ? $"stopped because the machine shut down or restarted ({match.Detail})"
                : $"stopped because {match.Account} shut down or restarted the machine ({match.Detail})",

            _ => match.Detail,
        };
    }
}
