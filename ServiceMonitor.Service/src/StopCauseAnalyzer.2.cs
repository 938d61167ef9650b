using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;

namespace ServiceMonitor.Service;

/// <summary>
/// Decides what made a service stop, from the evidence gathered around its Stopped transition.
/// Pure: no event-log access of its own.
/// </summary>
/// <remarks>
/// <para>The decision is a priority order, not a single sweep, and that order is the whole
/// design. A Windows Update or an MSI install makes Service Control Manager record the very same
/// 7036 "stopped" transition as a user pressing Stop, because both go through the same SCM code
/// path. Telling them apart is not in the 7036 record at all; it is in which other evidence sits
/// on top of it. Evidence is therefore grouped by what kind of cause it implies and the
/// strongest group wins:</para>
/// <list type="number">
///   <item><description>A human attributed to the stop itself (4688, or 7036 written by a person's
///   account) beats everything, because a person deliberately stopping a service during an
///   update is still a person stopping it.</description></item>
///   <item><description>Windows Update activity beats a generic install, because WU drives most
///   servicing installs even on boxes where nobody is signed in.</description></item>
///   <item><description>A shutdown event (1074/6005/6006/6008) is the weakest attributable cause and
///   only wins when nothing more specific happened, because plenty of services stop ahead of a
///   shutdown that was triggered by something else entirely.</description></item>
/// </list>
/// </remarks>
public static class StopCauseAnalyzer
{
    /// <summary>
    /// The array order is the precedence: earlier kinds win whenever any evidence of them exists,
    /// and Unknown is deliberately absent so "not checked" and machine-account rows can never be
    /// chosen as the cause.
    /// </summary>
    private static readonly StopCauseKind[] Priority =
    {
        StopCauseKind.UserAction,
        StopCauseKind.WindowsUpdate,
        StopCauseKind.SoftwareInstall,
        StopCauseKind.SystemShutdown,
    };

    /// <summary>Picks the most specific explanation the evidence supports.</summary>
    public static StopCause Determine(IReadOnlyList<StopEvidence> evidence)
    {
        // An empty list means no source produced anything, not even an access-denied row, so null
        // evidence is passed rather than an empty list.
        if (evidence.Count == 0)
        {
            return StopCause.Unknown(
                "cause could not be determined: nothing found in the event logs around this time", null);
        }

        foreach (var kind in Priority)
        {
            // Within one kind, a row with an account sorts ahead of any row without one even if it
            // is older, then the latest timestamp breaks ties.
            var match = evidence
                .Where(e => e.Suggests == kind)
                // Prefer the row that names an account, then the latest one.
                .OrderByDescending(e => e.Account is not null)
                .ThenByDescending(e => e.Timestamp)
                .FirstOrDefault();

            if (match is not null)
            {
                return new StopCause(kind, Describe(kind, match), evidence);
            }
        }

        // Reached when every row is Unknown, for example only machine-account 7036 records or "not
        // checked" rows; the full list is still attached.
        return StopCause.Unknown(
            "cause could not be determined; see the evidence below for what was happening", evidence);
    }

    /// <summary>
    /// The default arm only covers Unknown or any future kind; it is unreachable from Determine
    /// because Priority never includes Unknown.
    /// </summary>
    private static string Describe(StopCauseKind kind, StopEvidence match) => kind switch
    {
        StopCauseKind.UserAction =>
            match.Account is null
                ? $"stopped by a user action ({match.Detail})"
                : $"stopped by user {match.Account} ({match.Detail})",

        StopCauseKind.WindowsUpdate =>
            $"stopped during Windows Update: {match.Detail}",

        StopCauseKind.SoftwareInstall =>
            match.Account is null
                ? $"stopped during a software install/update: {match.Detail}"
                : $"stopped during a software install/update by {match.Account}: {match.Detail}",

        StopCauseKind.SystemShutdown =>
            match.Account is null
                ? $"stopped because the machine shut down or restarted ({match.Detail})"
                : $"stopped because {match.Account} shut down or restarted the machine ({match.Detail})",

        _ => match.Detail,
    };
}
