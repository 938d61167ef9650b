/*
 * Checks how StopCauseAnalyzer picks one cause from a list of evidence, and how MaintenanceHold
 * reads its hold file. Priority between kinds, preference for a named account, and the empty and
 * unknown-only cases are traced through Determine. The hold is active only while the file exists
 * and has been written to recently.
 */
using ServiceMonitor.Service;

namespace ServiceMonitor.Tests;

public class ServiceTests : TempDataFolder
{
    /// <summary>
    /// All evidence shares one hour and differs only by minute, so the tests can order items in
    /// time.
    /// </summary>
    private static StopEvidence Evidence(StopCauseKind kind, string detail, string? account = null, int minute = 0) =>
        new(new DateTime(2026, 6, 1, 10, minute, 0), "test", kind, detail, account);

    [Fact]
    public void StopCauseAnalyzer_picks_the_highest_priority_cause_and_prefers_a_named_actor()
    {
        var evidence = new List<StopEvidence>
        {
            Evidence(StopCauseKind.SystemShutdown, "machine shut down cleanly"),
            Evidence(StopCauseKind.SoftwareInstall, "installed 'Agent'", "CORP\\setup"),
            Evidence(StopCauseKind.UserAction, "service entered the stopped state", minute: 5),
            Evidence(StopCauseKind.UserAction, "service-control command run: sc stop x", "CORP\\bob", minute: 1),
            Evidence(StopCauseKind.Unknown, "not checked: access denied to this log"),
        };

        // UserAction outranks shutdown, install and Unknown here. Between the two user actions,
        // the one naming an account wins even though it is the earlier one (minute 1 against
        // minute 5).
        var cause = StopCauseAnalyzer.Determine(evidence);
        Assert.Equal(StopCauseKind.UserAction, cause.Kind);
        Assert.Equal("stopped by user CORP\\bob (service-control command run: sc stop x)", cause.Description);
        Assert.Same(evidence, cause.Evidence);

        // An added Crash outranks UserAction, and its description quotes the source and detail
        // instead of an account.
        evidence.Add(Evidence(StopCauseKind.Crash, "service terminated unexpectedly"));
        Assert.Equal("terminated unexpectedly (test: service terminated unexpectedly)", StopCauseAnalyzer.Determine(evidence).Description);

        var unknownOnly = StopCauseAnalyzer.Determine([Evidence(StopCauseKind.Unknown, "not checked")]);
        Assert.Equal(StopCauseKind.Unknown, unknownOnly.Kind);
        Assert.NotNull(unknownOnly.Evidence);
        // Unknown-only evidence keeps the list, while an empty list gives null Evidence.
        Assert.Null(StopCauseAnalyzer.Determine([]).Evidence);
    }

    [Fact]
    public void MaintenanceHold_honours_a_fresh_hold_file_and_ignores_a_stale_one()
    {
        var hold = new MaintenanceHold();
        Assert.Equal(HoldStatus.None, hold.Check());

        // Surrounding whitespace and newlines in the file are trimmed, and the text is shown in
        // parentheses in the reason.
        File.WriteAllText(MaintenanceHold.HoldFilePath, "\n  patching SQL tonight  \n");
        Assert.Equal(new HoldStatus(true, "maintenance.hold present (patching SQL tonight)"), hold.Check());

        // Back-dating the write time by three hours makes the same file inactive, so a file that
        // is too old is not honoured.
        File.SetLastWriteTimeUtc(MaintenanceHold.HoldFilePath, DateTime.UtcNow - TimeSpan.FromHours(3));
        Assert.False(hold.Check().Active);
    }
}
