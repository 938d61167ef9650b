using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;

namespace ServiceMonitor.Service;

/// <summary>
/// Reads the event logs for evidence about why a service stopped. Every query here
/// is read-only and scoped to a time window around the stop, so the cost is a few
/// small XPath queries per detected stop.
///
/// Run as LocalSystem this has read access to the Security log and the other
/// channels, which is what makes user attribution possible at all.
/// Elevated-but-not-SYSTEM sessions would see less.
/// </summary>
public sealed class StopEvidenceCollector : IStopEvidenceCollector
{
    // The Security log on a busy host can produce thousands of matches even in a
    // tight window; we only need a handful, and cause scoring picks from those.
    private const int MaxPerQuery = 40;

    /// <summary>
    /// Upper bound on end - start. It applies after the margins are added.
    /// </summary>
    private static readonly TimeSpan MaxWindow = TimeSpan.FromHours(6);

    // Symmetric padding around the detected stop. Generous on purpose: the interval
    // only bounds WHEN we found the service running, not when the stop happened, so
    // evidence can legitimately precede or follow it by a little.
    private static readonly TimeSpan Margin = TimeSpan.FromMinutes(2);

    public IReadOnlyList<StopEvidence> Collect(
        string serviceDisplayName,
        string serviceName,
        string executableFileName,
        DateTime fromUtc,
        DateTime toUtc,
        DateTime? crashFloorUtc)
    {
        var evidence = new List<StopEvidence>();

        // Example: fromUtc 10:00 and toUtc 10:05 give a query window of 09:58 to 10:07.
        var start = fromUtc - Margin;
        var end = toUtc + Margin;

        // Cap the query window. Unbounded reads on a busy log burn CPU; a few hours
        // of context is plenty.
        if (end - start > MaxWindow)
        {
            // Trimming moves the start forward and keeps the end. From 00:00 to 12:00 becomes
            // 06:02 to 12:02, so the newest context survives.
            start = end - MaxWindow;
        }

        // When the window spans the current boot, crash evidence is bounded by the boot time; the
        // shutdown records from before it still explain the stop.
        var bootFloor = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        // TickCount64 is milliseconds since boot, so bootFloor is roughly when the machine
        // started. When the clamp applies, the crash start is never earlier than that boot.
        var crashStart = start;
        if (toUtc > bootFloor && start < bootFloor)
        {
            crashStart = bootFloor;
        }

        // Only the crash queries use this later start. A crash record before crashFloorUtc is not
        // accepted, while the other sources still use the full window.
        crashStart = crashFloorUtc is { } floor && floor > crashStart ? floor : crashStart;

        // Each source is wrapped separately. An unreadable log or a query error becomes a single
        // note and does not stop the remaining sources.
        Guard(evidence, "SCM 7031/7034", () =>
            Query("System", evidence, Filter("Service Control Manager", new[] { 7031, 7034 }, crashStart, end),
                record =>
                {
                    // Property 0 is the service name as SCM wrote it. It may be either the display
                    // name or the service name.
                    if (!Matches(Property(record, 0), serviceDisplayName, serviceName)) return null;
                    return new StopEvidence(Local(record), $"Service Control Manager {record.Id}",
                        StopCauseKind.Crash, "service terminated unexpectedly", null);
                }));

        // Without an executable name the two exe-based crash sources cannot be scoped to this
        // service. They are skipped entirely.
        if (!string.IsNullOrWhiteSpace(executableFileName))
        {
            Guard(evidence, "Application Error 1000", () =>
                Query("Application", evidence, Filter("Application Error", new[] { 1000 }, crashStart, end),
                    record =>
                    {
                        // Application Error 1000: [0]=Application Name [3]=Faulting Module Name
                        // [6]=Exception Code. Filtering by the exe this service runs is the
                        // whole point: every other crash on the machine is somebody else's.
                        if (!string.Equals(Property(record, 0), executableFileName, StringComparison.OrdinalIgnoreCase))
                            return null;

                        var module = Property(record, 3) ?? "an unknown module";
                        var exception = Property(record, 6) ?? "unknown";
                        return new StopEvidence(Local(record), "Application Error 1000",
                            StopCauseKind.Crash, $"{executableFileName} crashed in {module} (exception {exception})", null);
                    }));

            // .NET Runtime 1026 carries the exception type and message, only for managed code.
            Guard(evidence, ".NET Runtime 1026", () =>
                Query("Application", evidence, Filter(".NET Runtime", new[] { 1026 }, crashStart, end),
                    record =>
                    {
                        // Property 0 holds the whole 1026 message text.
                        var text = Property(record, 0) ?? string.Empty;
                        if (!text.Contains("Application: " + executableFileName, StringComparison.OrdinalIgnoreCase))
                            return null;

                        return new StopEvidence(Local(record), ".NET Runtime 1026", StopCauseKind.Crash,
                            "unhandled .NET exception: " + (ExceptionType(text) ?? "unknown"), null);
                    }));
        }

        // "Stopped" events bound to this service specifically.
        Guard(evidence, "SCM 7036", () =>
            Query("System", evidence, Filter("Service Control Manager", new[] { 7036 }, start, end),
                record =>
                {
                    var affected = Property(record, 0);
                    if (!Matches(affected, serviceDisplayName, serviceName)) return null;

                    var state = Property(record, 1) ?? "stopped";
                    var actor = ResolveAccount(record.UserId);
                    // 7036 has no actor field of its own, so the security principal on
                    // the record is all there is; service accounts do not count as a user,
                    // and only a stop is a person stopping it.
                    var cause = IsHumanAccount(actor) && state.Equals("stopped", StringComparison.OrdinalIgnoreCase)
                        ? StopCauseKind.UserAction : StopCauseKind.Unknown;

                    return new StopEvidence(Local(record), "Service Control Manager 7036", cause,
                        $"service entered the {state} state", actor);
                }));

        Guard(evidence, "SCM 7040/7045", () =>
            Query("System", evidence, Filter("Service Control Manager", new[] { 7040, 7045 }, start, end),
                record =>
                {
                    var affected = Property(record, 0);
                    if (!Matches(affected, serviceDisplayName, serviceName)) return null;

                    var actor = ResolveAccount(record.UserId);
                    // For 7040, properties 1 and 2 are the old and new start type as text.
                    var detail = record.Id == 7045
                        ? "service was installed"
                        : $"start type changed from '{Property(record, 1)}' to '{Property(record, 2)}'";

                    // Disabling a service or reinstalling one out from under it is the
                    // installer doing its job on behalf of whoever triggered it.
                    return new StopEvidence(Local(record), $"Service Control Manager {record.Id}",
                        StopCauseKind.SoftwareInstall, detail, actor);
                }));

        Guard(evidence, "User32 1074", () =>
            Query("System", evidence, Filter("User32", new[] { 1074 }, start, end),
                record =>
                {
                    var process = Property(record, 0);
                    var reason = Property(record, 4);
                    // The 1074 actor arrives as a name string rather than a SID. It is therefore
                    // used as is, without translation.
                    var actor = Property(record, 6);

                    return new StopEvidence(Local(record), "User32 1074", StopCauseKind.SystemShutdown,
                        (reason ?? "shutdown") + " initiated by " + (process ?? "unknown process"),
                        string.IsNullOrWhiteSpace(actor) ? null : actor);
                }));

        // Clean shutdown (6006) vs. hard reset (6008) vs. boot (6005). A hard reset
        // leaves no SCM record because SCM never got a chance to write anything.
        Guard(evidence, "EventLog 6005/6006/6008", () =>
            Query("System", evidence, Filter("EventLog", new[] { 6005, 6006, 6008 }, start, end),
                record =>
                {
                    var when = Local(record);
                    var source = $"EventLog {record.Id}";
                    // Only 6005, 6006 and 6008 are queried, so the default arm is 6008.
                    return record.Id switch
                    {
                        6005 => new StopEvidence(when, source, StopCauseKind.SystemShutdown, "machine started up", null),
                        6006 => new StopEvidence(when, source, StopCauseKind.SystemShutdown, "machine shut down cleanly", null),
                        _ => new StopEvidence(when, source, StopCauseKind.SystemShutdown,
                            "previous shutdown was unexpected (power loss or hard reset)", null),
                    };
                }));

        Guard(evidence, "WindowsUpdateClient", () =>
            Query("System", evidence, Filter("Microsoft-Windows-WindowsUpdateClient", new[] { 19, 43 }, start, end),
                record =>
                {
                    // 19 = installed, 43 = started installing.
                    var update = Property(record, 0) ?? FirstLine(record);
                    // Only 19 and 43 are queried, so anything other than 19 is 43.
                    var verb = record.Id == 19 ? "installed" : "started installing";
                    return new StopEvidence(Local(record), $"WindowsUpdateClient {record.Id}",
                        StopCauseKind.WindowsUpdate, $"Windows {verb} '{update}'", null);
                }));

        Guard(evidence, "MsiInstaller", () =>
            Query("Application", evidence, Filter("MsiInstaller", new[] { 1033, 11707, 11724 }, start, end),
                record =>
                {
                    var product = Property(record, 0);
                    if (string.IsNullOrWhiteSpace(product)) product = FirstLine(record);

                    var actor = ResolveAccount(record.UserId);
                    // 1033 and 11707 are both reported as installed/updated. Only 11724 counts as
                    // a removal.
                    var verb = record.Id == 11724 ? "removed" : "installed/updated";
                    return new StopEvidence(Local(record), $"MsiInstaller {record.Id}",
                        StopCauseKind.SoftwareInstall, $"{verb} '{Trim(product)}'", actor);
                }));

        // Process-creation auditing is off by default (command-line capture doubly
        // so), so this is opportunistic: whoever stopped it this way left a record.
        Guard(evidence, "Security 4688", () =>
            Query("Security", evidence, Filter(null, new[] { 4688 }, start, end),
                record =>
                {
                    // FormatDescription can throw. Query catches that per record and skips it.
                    var text = record.FormatDescription() ?? string.Empty;
                    if (!LooksLikeServiceControl(text)) return null;

                    var actor = ExtractSubject(record);
                    return new StopEvidence(Local(record), "Security 4688", StopCauseKind.UserAction,
                        "service-control command run: " + Trim(FirstMeaningfulLine(text)), actor);
                }));

        // Oldest first. Guard notes are stamped with the local time when the note was added, so
        // they sort near the end of the list.
        return evidence.OrderBy(e => e.Timestamp).ToList();
    }

    /// <summary>
    /// Both conditions are required: a known control tool in the text and a stop keyword. A tool
    /// without "stop" is not counted.
    /// </summary>
    private static bool LooksLikeServiceControl(string description)
    {
        // Matching on the backslash-prefixed executable name so a path that merely
        // contains "sc" or "net" does not false-positive.
        var lower = description.ToLowerInvariant();
        var tool =
            lower.Contains("\\sc.exe") ||
            lower.Contains("\\net.exe") ||
            lower.Contains("\\net1.exe") ||
            lower.Contains("\\powershell.exe") ||
            lower.Contains("\\pwsh.exe") ||
            lower.Contains("\\services.exe") ||
            lower.Contains("\\mmc.exe");
        if (!tool) return false;

        // "stop " and " stop" catch both "sc stop x" and "net stop x" whatever comes before or
        // after.
        return lower.Contains("stop-service") ||
               lower.Contains("stop ") ||
               lower.Contains("services.msc") ||
               lower.Contains(" stop");
    }

    // --- XPath construction ---------------------------------------------------

    private static string Filter(
        string? provider,
        IEnumerable<int> eventIds,
        DateTime startUtc,
        DateTime endUtc)
    {
        // Example: [7031, 7034] becomes "EventID=7031 or EventID=7034". It is parenthesised below
        // so the "and" clauses bind correctly.
        var ids = string.Join(" or ", eventIds.Select(id => $"EventID={id}"));
        // A null provider matches every provider in the log. The Security 4688 query relies on
        // that.
        var providerClause = provider is null ? string.Empty : $"Provider[@Name='{provider}'] and ";

        // SystemTime is UTC on the event, so the window is expressed in UTC too.
        return "*[System[" + providerClause + "(" + ids + ")" +
               $" and TimeCreated[@SystemTime>='{startUtc:o}' and @SystemTime<='{endUtc:o}']]]";
    }

    private static void Query(
        string logName,
        List<StopEvidence> sink,
        string xpath,
        Func<EventRecord, StopEvidence?> project)
    {
        // Newest first, so when the cap is hit it is the oldest matches in the window that get
        // dropped.
        var query = new EventLogQuery(logName, PathType.LogName, xpath)
        {
            ReverseDirection = true, // newest first
        };

        using var reader = new EventLogReader(query);
        var taken = 0;
        // The cap counts accepted items only. Records rejected by the projection do not use up the
        // 40.
        for (var record = reader.ReadEvent(); record is not null && taken < MaxPerQuery; record = taken < MaxPerQuery ? reader.ReadEvent() : null)
        {
            // Every record read is disposed, including ones that are skipped.
            using (record)
            {
                StopEvidence? item;
                try
                {
                    item = project(record);
                }
                catch
                {
                    // A single unparseable record must not cost the whole diagnostic.
                    continue;
                }

                if (item is null) continue;

                sink.Add(item);
                taken++;
            }
        }
    }

    private static void Guard(List<StopEvidence> evidence, string source, Action work)
    {
        try
        {
            work();
        }
        catch (UnauthorizedAccessException)
        {
            // The note is stamped with the local time it was added, not with any event's time.
            evidence.Add(new StopEvidence(DateTime.Now, source, StopCauseKind.Unknown,
                "not checked: access denied to this log", null));
        }
        catch (EventLogNotFoundException)
        {
            // The channel simply is not there; that is not a gap worth reporting.
        }
        catch (Exception ex)
        {
            evidence.Add(new StopEvidence(DateTime.Now, source, StopCauseKind.Unknown,
                "not checked: " + ex.GetType().Name, null));
        }
    }

    private static bool Matches(string? affected, string displayName, string serviceName)
    {
        if (string.IsNullOrWhiteSpace(affected)) return false;
        return affected.Equals(displayName, StringComparison.OrdinalIgnoreCase) ||
               affected.Equals(serviceName, StringComparison.OrdinalIgnoreCase);
    }

    private static DateTime Local(EventRecord record)
    {
        // A record without TimeCreated falls back to the current time. Every evidence timestamp is
        // local time.
        return (record.TimeCreated ?? DateTime.Now).ToLocalTime();
    }

    private static string? Property(EventRecord record, int index)
    {
        try
        {
            // An index past the end yields null. Reading a value that throws also yields null.
            return record.Properties.Count > index ? record.Properties[index].Value?.ToString() : null;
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
            // Used when the description cannot be formatted, for example because the message
            // resource is missing.
            return $"event {record.Id}";
        }
    }

    private static string? ExceptionType(string text)
    {
        // .NET Runtime 1026 layout:
        //   "Application: Example.exe
        //    Framework Version: v8.0.x
        //    Description: The process was terminated due to an unhandled exception.
        //    Exception Info: System.OutOfMemoryException
        //    Stack:
        //    at ..."
        var marker = text.IndexOf("Exception Info:", StringComparison.OrdinalIgnoreCase);
        if (marker < 0) return null;

        // Example: "Exception Info: System.OutOfMemoryException\r\nStack:" yields
        // "System.OutOfMemoryException". Without a line break or space, the rest of the text is
        // returned whole.
        var rest = text[(marker + "Exception Info:".Length)..].TrimStart();
        var end = rest.IndexOfAny(['\r', '\n', ' ']);
        return end > 0 ? rest[..end] : rest;
    }

    private static string FirstMeaningfulLine(string text)
    {
        // Splitting on '\n' leaves a trailing '\r' on each line. Trim removes it.
        return text.Split('\n')
                   .Select(l => l.Trim())
                   .FirstOrDefault(l => l.Length > 0)
               ?? string.Empty;
    }

    private static string Trim(string text, int max = 160)
    {
        text = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        // Example: a 200-character text returns its first 160 characters plus "...", 163 in total.
        return text.Length <= max ? text : text[..max] + "...";
    }

    private static string? ExtractSubject(EventRecord record)
    {
        // 4688: [1]=Account Name, [2]=Account Domain for the ACTING principal.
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
            // Translate throws for SIDs that cannot be mapped, such as deleted accounts or an
            // unreachable domain.
            return ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
        }
        catch
        {
            return sid.Value; // untranslatable SID is still better than losing the fact
        }
    }

    private static bool IsHumanAccount(string? account)
    {
        if (string.IsNullOrWhiteSpace(account)) return false;

        var upper = account.ToUpperInvariant();
        // Any account under NT AUTHORITY or NT SERVICE is excluded, as are the well-known
        // LocalSystem, LocalService and NetworkService names and SIDs. An empty name also counts
        // as not human.
        return !(upper.EndsWith("\\SYSTEM") ||
                 upper.EndsWith("\\LOCAL SERVICE") ||
                 upper.EndsWith("\\NETWORK SERVICE") ||
                 upper == "SYSTEM" ||
                 upper.StartsWith("NT AUTHORITY\\") ||
                 upper.StartsWith("NT SERVICE\\") ||
                 upper.StartsWith("S-1-5-18") ||
                 upper.StartsWith("S-1-5-19") ||
                 upper.StartsWith("S-1-5-20"));
    }
}
