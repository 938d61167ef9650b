using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;

namespace ServiceMonitor.Service;

/// <summary>Reads the Windows event logs for evidence about a stop and who (or what) caused it.</summary>
public interface IStopEvidenceCollector
{
    IReadOnlyList<StopEvidence> Collect(
        string serviceDisplayName,
        string serviceName,
        DateTime fromUtc,
        DateTime toUtc);
}

/// <summary>
/// Queries the event logs for the window around a service's stop. Every read that fails degrades to
/// "this particular source told us nothing" rather than throwing: privilege, disabled logs and any
/// single malformed record must never stop the monitor from restarting the service, which is its
/// whole job.
/// </summary>
public sealed class StopEvidenceCollector : IStopEvidenceCollector
{
    // Bounded so a badly mis-clocked machine or a very long-stopped service cannot turn one stop
    // record into an unbounded XML query. Six hours comfortably covers reboot-and-patch windows.
    private static readonly TimeSpan MaxWindow = TimeSpan.FromHours(6);

    /// <summary>
    /// Both ends are widened by two minutes so that events logged just before or after the reported
    /// interval are still caught; a zero-length interval still queries four minutes.
    /// </summary>
    private static readonly TimeSpan Margin = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The cap counts only kept rows, so records rejected by the projection do not use it up; each
    /// source adds at most 40.
    /// </summary>
    private const int MaxPerQuery = 40;

    public IReadOnlyList<StopEvidence> Collect(
        string serviceDisplayName,
        string serviceName,
        DateTime fromUtc,
        DateTime toUtc)
    {
        var evidence = new List<StopEvidence>();

        // If the widened span exceeds six hours, the start is pulled forward; for example, a
        // 10-hour gap becomes the 6 hours ending two minutes after toUtc.
        var start = fromUtc - Margin;
        var end = toUtc + Margin;
        if (end - start > MaxWindow)
        {
            // Keep the end, because that is the run of events closest to the stop being reported.
            start = end - MaxWindow;
        }

        // 7036 "entered the {stopped|paused} state" from SCM. Which account wrote it is the single
        // most direct answer the logs can give: a human account here is a person, and the machine's
        // own accounts leave the cause open.
        Guard(evidence, "SCM 7036", () => Query("System", evidence, Filter(
            "Service Control Manager", new[] { 7036 }, start, end),
            record =>
            {
                var name = Property(record, 0);
                if (!Matches(name, serviceDisplayName, serviceName)) return null;

                var state = Property(record, 1) ?? "stopped";
                var account = ResolveAccount(record.UserId);
                // A 7036 written by SYSTEM or a service account, or one for any state but stopped,
                // stays Unknown, so it is kept as evidence but can never decide the cause by itself.
                var kind = IsHumanAccount(account) && state.Equals("stopped", StringComparison.OrdinalIgnoreCase)
                    ? StopCauseKind.UserAction : StopCauseKind.Unknown;

                return new StopEvidence(
                    Local(record), $"Service Control Manager 7036", kind,
                    $"service entered the {state} state", account);
            }));

        // 7040 start-type change and 7045 service install. These are what an installer does, and
        // they are emitted by SCM no matter which account does the installing.
        Guard(evidence, "SCM 7040/7045", () => Query("System", evidence, Filter(
            "Service Control Manager", new[] { 7040, 7045 }, start, end),
            record =>
            {
                var name = Property(record, 0);
                if (!Matches(name, serviceDisplayName, serviceName)) return null;

                var account = ResolveAccount(record.UserId);
                var detail = record.Id == 7045
                    ? "service was installed"
                    : $"start type changed from '{Property(record, 1)}' to '{Property(record, 2)}'";

                return new StopEvidence(Local(record), $"Service Control Manager {record.Id}",
                    StopCauseKind.SoftwareInstall, detail, account);
            }));

        // 1074 "process X has initiated the shutdown/restart".
        Guard(evidence, "User32 1074", () => Query("System", evidence, Filter(
            "User32", new[] { 1074 }, start, end),
            record =>
            {
                var process = Property(record, 0);
                var reason = Property(record, 4);
                // Property 6 is used as a plain account string with no SID translation; blank
                // values become null so the account-first ordering does not favour them.
                var account = Property(record, 6);

                return new StopEvidence(Local(record), "User32 1074",
                    StopCauseKind.SystemShutdown,
                    $"{reason ?? "shutdown"} initiated by {process ?? "unknown process"}",
                    string.IsNullOrWhiteSpace(account) ? null : account);
            }));

        // 6005/6006/6008 from EventLog itself: startup, clean shutdown and unexpected shutdown.
        Guard(evidence, "EventLog 6005/6006/6008", () => Query("System", evidence, Filter(
            "EventLog", new[] { 6005, 6006, 6008 }, start, end),
            record =>
            {
                var stamp = Local(record);
                var id = record.Id;
                var detail = id switch
                {
                    6005 => "machine started up",
                    6006 => "machine shut down cleanly",
                    _ => "previous shutdown was unexpected (power loss or hard reset)",
                };
                return new StopEvidence(stamp, $"EventLog {id}",
                    StopCauseKind.SystemShutdown, detail, null);
            }));

        // 19 "Installation Successful", 43 "Installation Started".
        Guard(evidence, "WindowsUpdateClient", () => Query("System", evidence, Filter(
            "Microsoft-Windows-WindowsUpdateClient", new[] { 19, 43 }, start, end),
            record =>
            {
                var title = Property(record, 0) ?? FirstLine(record);
                var phase = record.Id == 19 ? "installed" : "started installing";
                return new StopEvidence(Local(record), $"WindowsUpdateClient {record.Id}",
                    StopCauseKind.WindowsUpdate, $"Windows {phase} '{title}'", null);
            }));

        // MSI actions: 1033 install success, 11707 success, 11724 removed.
        Guard(evidence, "MsiInstaller", () => Query("Application", evidence, Filter(
            "MsiInstaller", new[] { 1033, 11707, 11724 }, start, end),
            record =>
            {
                var product = Property(record, 0);
                // Falls back to the formatted description when the first property is empty,
                // because FirstLine never returns null.
                if (string.IsNullOrWhiteSpace(product)) product = FirstLine(record);
                var account = ResolveAccount(record.UserId);
                var action = record.Id == 11724 ? "removed" : "installed/updated";
                return new StopEvidence(Local(record), $"MsiInstaller {record.Id}",
                    StopCauseKind.SoftwareInstall, $"{action} '{Trim(product)}'", account);
            }));

        // The Security log sees the request itself, before Service Control Manager runs anything.
        // Process creation (4688) notices `sc.exe stop`, `net stop`, or services.msc being opened.
        // Without command-line capture only the process name is there.
        Guard(evidence, "Security 4688", () => Query("Security", evidence, Filter(
            null, new[] { 4688 }, start, end),
            record =>
            {
                var description = record.FormatDescription() ?? string.Empty;
                // The filter has no provider, so every 4688 in the window is read; only ones that
                // look like a stop command are kept, which also keeps them within the 40-row cap.
                if (!LooksLikeServiceControl(description)) return null;

                // Index 1 = subject account name, 2 = subject domain.
                var subject = ExtractSubject(record);
                return new StopEvidence(Local(record), "Security 4688",
                    StopCauseKind.UserAction,
                    $"service-control command run: {Trim(FirstMeaningfulLine(description))}", subject);
            }));

        // Sources append in query order and newest first within each, so the combined list is
        // re-sorted oldest first for display.
        return evidence.OrderBy(e => e.Timestamp).ToList();
    }

    /// <summary>
    /// 4688 reports <c>sc stop foo</c> as <c>C:\Windows\System32\sc.exe stop foo</c>. So the two
    /// halves are checked together: it has to both be one of the control tools and mention a stop verb.
    /// </summary>
    private static bool LooksLikeServiceControl(string description)
    {
        var text = description.ToLowerInvariant();

        var isControlTool = text.Contains("\\sc.exe")
            || text.Contains("\\net.exe")
            || text.Contains("\\net1.exe")
            || text.Contains("\\powershell.exe")
            || text.Contains("\\pwsh.exe")
            || text.Contains("\\services.exe")
            || text.Contains("\\mmc.exe");

        if (!isControlTool) return false;

        // Require an actual stop verb, so merely launching one of these tools does not count.
        return text.Contains("stop-service") || text.Contains("stop ")
            || text.Contains("services.msc") || text.Contains(" stop");
    }

    private static string Filter(string? provider, IEnumerable<int> eventIds, DateTime startUtc, DateTime endUtc)
    {
        // Each ID is its own comparison and the list is OR'd.
        var ids = string.Join(" or ", eventIds.Select(id => $"EventID={id}"));
        // The provider name is inserted into the XPath unescaped, so it must be a literal without
        // quotes; every caller passes a constant or null.
        var providerPart = provider is null ? string.Empty : $"Provider[@Name='{provider}'] and ";

        return "*[System["
            + providerPart
            + $"({ids})"
            + $" and TimeCreated[@SystemTime>='{startUtc:o}' and @SystemTime<='{endUtc:o}']]]";
    }

    private static void Query(string logName, List<StopEvidence> sink, string xpath,
        Func<EventRecord, StopEvidence?> project)
    {
        // Reading newest first means the 40-row cap keeps the events closest to the stop.
        var query = new EventLogQuery(logName, PathType.LogName, xpath) { ReverseDirection = true };

        using var reader = new EventLogReader(query);
        var taken = 0;
        for (var record = reader.ReadEvent(); record is not null && taken < MaxPerQuery; record = taken < MaxPerQuery ? reader.ReadEvent() : null)
        {
            using (record)
            {
                StopEvidence? item;
                try
                {
                    // A malformed record that throws inside the projection is skipped on its own,
                    // without ending the query for that source.
                    item = project(record);
                }
                catch
                {
                    // Each record is disposed by the using block even when skipped, because
                    // continue leaves the using scope.
                    continue;
                }

                if (item is null) continue;
                sink.Add(item);
                taken++;
            }
        }
    }

    /// <summary>
    /// Each source is isolated, so one failure loses only that source and Collect itself never
    /// throws from a query.
    /// </summary>
    private static void Guard(List<StopEvidence> evidence, string source, Action work)
    {
        try
        {
            work();
        }
        catch (UnauthorizedAccessException)
        {
            // Worth saying out loud: the monitor's account cannot read this log.
            evidence.Add(new StopEvidence(
                DateTime.Now, source, StopCauseKind.Unknown, "not checked: access denied to this log", null));
        }
        catch (EventLogNotFoundException)
        {
            // A log that is not installed on this edition of Windows is a perfectly normal answer.
        }
        catch (Exception ex)
        {
            // Any other failure leaves an Unknown row naming only the exception type, so the
            // report shows the source was not checked.
            evidence.Add(new StopEvidence(
                DateTime.Now, source, StopCauseKind.Unknown,
                $"not checked: {ex.GetType().Name}", null));
        }
    }

    private static bool Matches(string? affected, string displayName, string serviceName)
    {
        if (string.IsNullOrWhiteSpace(affected)) return false;
        return affected.Equals(displayName, StringComparison.OrdinalIgnoreCase)
            || affected.Equals(serviceName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A record with no TimeCreated is stamped with the current time, which places it last after
    /// sorting.
    /// </summary>
    private static DateTime Local(EventRecord record) =>
        (record.TimeCreated ?? DateTime.Now).ToLocalTime();

    private static string? Property(EventRecord record, int index)
    {
        try
        {
            var props = record.Properties;
            // A missing index returns null instead of throwing; callers treat null as "not
            // reported".
            return props.Count > index ? props[index].Value?.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    private static string FirstLine(EventRecord record)
    {
        try
        {
            return FirstMeaningfulLine(record.FormatDescription() ?? string.Empty);
        }
        catch
        {
            return $"event {record.Id}";
        }
    }

    private static string FirstMeaningfulLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;

    private static string Trim(string? text, int max = 160)
    {
        text = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        // With the default of 160, a longer string keeps its first 160 characters plus "...",
        // giving 163 in total.
        return text.Length <= max ? text : text[..max] + "...";
    }

    private static string? ExtractSubject(EventRecord record)
    {
        // Index 1 subject account, 2 subject domain on a 4688.
        var account = Property(record, 1);
        var domain = Property(record, 2);
        if (string.IsNullOrWhiteSpace(account)) return null;
        return string.IsNullOrWhiteSpace(domain) ? account : $"{domain}\\{account}";
    }

    private static string? ResolveAccount(SecurityIdentifier? sid)
    {
        if (sid is null) return null;
        try
        {
            // If the SID cannot be translated, for example a deleted or foreign account, the raw
            // SID string is returned, and the S-1-5-18/19/20 checks below still recognize machine
            // accounts.
            return ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
        }
        catch
        {
            return sid.Value;
        }
    }

    /// <summary>
    /// True for an account a person could plausibly be sitting at: not one of the machine's own
    /// service accounts or their well-known SIDs. "NT AUTHORITY\SYSTEM" names a machine.
    /// </summary>
    private static bool IsHumanAccount(string? account)
    {
        if (string.IsNullOrWhiteSpace(account)) return false;
        var a = account.ToUpperInvariant();
        // Every NT AUTHORITY and NT SERVICE name counts as a machine account, and any other
        // string, including unknown SIDs, counts as human.
        return !a.EndsWith("\\SYSTEM")
            && !a.EndsWith("\\LOCAL SERVICE")
            && !a.EndsWith("\\NETWORK SERVICE")
            && a != "SYSTEM"
            && !a.StartsWith("NT AUTHORITY\\")
            && !a.StartsWith("NT SERVICE\\")
            && !a.StartsWith("S-1-5-18")
            && !a.StartsWith("S-1-5-19")
            && !a.StartsWith("S-1-5-20");
    }
}
