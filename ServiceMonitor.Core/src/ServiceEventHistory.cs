namespace ServiceMonitor.Core;

/// <summary>
/// Reading the service event history back.
///
/// <see cref="ServiceEventLog"/> only writes; deciding what the services
/// are doing <i>now</i> needs the written events read back. The current and the
/// rotated log file are both read.
/// </summary>
public static class ServiceEventHistory
{
    /// <summary>How long a crash recovery may stay unresolved before it counts as stale.</summary>
    public static readonly TimeSpan StaleRecoveryAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a deliberate stop is considered quiet; a service down past that is degraded.
    /// </summary>
    public static readonly TimeSpan DefaultDeliberateStopGrace = TimeSpan.FromHours(4);

    /// <summary>How many records to keep. Bounds memory on a file that grows all day.</summary>
    private const int MaxRecords = 50000;

    /// <summary>
    /// The service name the monitor uses for events that are about the monitor itself.
    /// </summary>
    public const string MonitorSourceName = "(monitor)";

    /// <summary>
    /// The current contents of the event log, oldest first.
    ///
    /// Missing files are skipped, and a file that cannot be read to the end keeps
    /// what was read from it.
    /// </summary>
    public static IReadOnlyList<ServiceEventRecord> Load(DateTime since, string? directory = null)
    {
        var dir = directory ?? ServiceEventLog.DefaultDirectory;

        var records = new List<ServiceEventRecord>();
        // The rotated file is read before the current one, so records come out oldest first.
        // StateOf relies on that order to break timestamp ties.
        foreach (var file in new[] { "service-events.1.log", "service-events.log" })
        {
            var path = Path.Combine(dir, file);
            if (!File.Exists(path))
                continue;

            try
            {
                // The reader streams the file, so an IOException partway through keeps the lines
                // already added. It shares writing and deleting, so the service can still append
                // and roll the log while it is read.
                using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete));
                while (reader.ReadLine() is { } line)
                {
                    // Lines that do not parse are skipped silently.
                    if (TryParse(line, out var record) && record.Timestamp >= since)
                        records.Add(record);
                }
            }
            catch (IOException)
            {
                // What is readable is still evidence.
            }
        }

        // Drops the oldest records and keeps the newest; for example, 50,200 records lose the
        // first 200.
        if (records.Count > MaxRecords)
            records.RemoveRange(0, records.Count - MaxRecords);

        return records;
    }

    /// <summary>
    /// Whether each named service is up, down or indeterminate, worst first.
    /// </summary>
    public static IReadOnlyList<ServiceCurrentState> CurrentStates(
        IEnumerable<ServiceEventRecord> records,
        DateTime now,
        TimeSpan? deliberateStopGrace = null)
    {
        var grace = deliberateStopGrace ?? DefaultDeliberateStopGrace;
        // The monitor's own events are left out. Grouping ignores case, so "Spooler" and "spooler"
        // count as one service.
        var states = records
            .Where(r => !string.Equals(r.ServiceName, MonitorSourceName, StringComparison.OrdinalIgnoreCase))
            .GroupBy(r => r.ServiceName, StringComparer.OrdinalIgnoreCase)
            .Select(group => StateOf(group.Key, group, now, grace));

        // Unhealthy comes first, then Degraded, then the longest outage, then the name. Healthy
        // and Unknown services are separated only by the last two keys.
        return states.OrderByDescending(s => s.Health == ServiceHealth.Unhealthy)
                     .ThenByDescending(s => s.Health == ServiceHealth.Degraded)
                     .ThenByDescending(s => s.DownFor ?? TimeSpan.Zero)
                     .ThenBy(s => s.ServiceName, StringComparer.OrdinalIgnoreCase)
                     .ToList();
    }

    /// <summary>One service's current state.</summary>
    public static ServiceCurrentState? CurrentState(
        IEnumerable<ServiceEventRecord> records,
        DateTime now,
        string serviceName,
        TimeSpan? deliberateStopGrace = null)
    {
        var grace = deliberateStopGrace ?? DefaultDeliberateStopGrace;
        // Unlike CurrentStates, this does not filter out the monitor's own name. It returns an
        // Unknown state, never null, when nothing matches.
        var matching = records.Where(r => string.Equals(r.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        return StateOf(serviceName, matching, now, grace);
    }

    /// <summary>
    /// Records must arrive in log order, because their position breaks ties between records with
    /// the same timestamp.
    /// </summary>
    private static ServiceCurrentState StateOf(
        string serviceName,
        IEnumerable<ServiceEventRecord> records,
        DateTime now,
        TimeSpan grace)
    {
        // Newest first; order within a timestamp must follow the log, so carry the
        // position as a tie-breaker.
        var newestFirst = records
            .Select((record, position) => (record, position))
            .OrderByDescending(x => x.record.Timestamp)
            .ThenByDescending(x => x.position)
            .Select(x => x.record)
            .ToList();

        // The newest event that decides "up" or "down" wins; informational ones are skipped.
        var stillStoppedSeen = false;
        for (var i = 0; i < newestFirst.Count; i++)
        {
            var record = newestFirst[i];
            // These kinds never decide health on their own.
            if (record.Kind is ServiceEventKind.Info
                            or ServiceEventKind.StopCause
                            or ServiceEventKind.Heartbeat)
                continue;

            // A still-stopped report repeats the deliberate stop below it, which decides. Any other
            // older record is outranked by it: the state after the loop takes the report.
            if (record.Kind == ServiceEventKind.StillStopped)
            {
                stillStoppedSeen = true;
                continue;
            }
            if (stillStoppedSeen && record.Kind != ServiceEventKind.StoppedByUser)
                break;

            // Computed for every deciding record, although only the down cases use it. It is
            // negative when a record is stamped later than now, and Describe then renders "-".
            var outageStart = OutageStart(newestFirst, i);
            var downFor = now - outageStart;

            switch (record.Kind)
            {
                case ServiceEventKind.Recovered:
                case ServiceEventKind.Restarted:
                case ServiceEventKind.StartedExternally:
                case ServiceEventKind.Started:
                    return new ServiceCurrentState
                    {
                        ServiceName = serviceName,
                        Health      = ServiceHealth.Healthy,
                        DecidedBy   = record.Kind,
                        DecidedAt   = record.Timestamp,
                        IsDown      = false,
                        Reason      = $"running (last event: {record.KindText} at {record.Timestamp:yyyy-MM-dd HH:mm})",
                    };

                case ServiceEventKind.AwaitingIntervention:
                    return new ServiceCurrentState
                    {
                        ServiceName = serviceName,
                        Health      = ServiceHealth.Unhealthy,
                        DecidedBy   = record.Kind,
                        DecidedAt   = record.Timestamp,
                        IsDown      = true,
                        DownFor     = downFor,
                        StopCause   = record.Message,
                        Reason      = "crashed repeatedly and was left stopped; needs a human",
                    };

                case ServiceEventKind.RestartFailed:
                    return new ServiceCurrentState
                    {
                        ServiceName = serviceName,
                        Health      = ServiceHealth.Unhealthy,
                        DecidedBy   = record.Kind,
                        DecidedAt   = record.Timestamp,
                        IsDown      = true,
                        DownFor     = downFor,
                        StopCause   = record.Message,
                        Reason      = "the automatic restart failed",
                    };

                // A deliberate stop is healthy until it has lasted longer than the grace period.
                case ServiceEventKind.StoppedByUser:
                {
                    // A grace of TimeSpan.MaxValue means a deliberate stop never becomes Degraded.
                    // With the 4-hour default, a service stopped 5 hours ago becomes Degraded.
                    // IsDown stays true either way.
                    var overdue = grace != TimeSpan.MaxValue && downFor > grace;
                    return new ServiceCurrentState
                    {
                        ServiceName    = serviceName,
                        Health         = overdue ? ServiceHealth.Degraded : ServiceHealth.Healthy,
                        DecidedBy      = record.Kind,
                        DecidedAt      = record.Timestamp,
                        IsDown         = true,
                        IsDeliberate   = true,
                        DownFor        = downFor,
                        StopCause      = record.Message,
                        Reason         = overdue
                            ? $"stopped cleanly but has been down {Durations.Describe(downFor)}"
                            : "stopped cleanly and deliberately left alone",
                    };
                }

                // A recovery in progress is degraded once it has taken too long.
                case ServiceEventKind.Crashed:
                // Staleness is measured from this record, not from the outage start. A crash
                // logged exactly 10 minutes ago already counts as stale.
                case ServiceEventKind.RestartScheduled:
                {
                    var stale = now - record.Timestamp >= StaleRecoveryAfter;
                    return new ServiceCurrentState
                    {
                        ServiceName = serviceName,
                        Health      = stale ? ServiceHealth.Degraded : ServiceHealth.Healthy,
                        DecidedBy   = record.Kind,
                        DecidedAt   = record.Timestamp,
                        IsDown      = true,
                        DownFor     = downFor,
                        Reason      = stale
                            ? "crash recovery has not completed; the monitor may have stopped"
                            : "crashed, automatic recovery in progress",
                    };
                }
            }
        }

        // Reported as still stopped, with nothing later deciding otherwise.
        var stillStopped = newestFirst.FirstOrDefault(r => r.Kind == ServiceEventKind.StillStopped);
        // Reached when no record of a kind handled above exists at all, or when a StillStopped is
        // newer than the deciding record and that is not a StoppedByUser. FirstOrDefault picks the
        // newest StillStopped.
        if (stillStopped is not null)
        {
            // The outage adds the duration quoted in the message to the time since it was logged.
            // For example, logged 3 minutes ago saying "down for 5 minutes" gives 8 minutes.
            return new ServiceCurrentState
            {
                ServiceName = serviceName,
                Health      = ServiceHealth.Degraded,
                DecidedBy   = ServiceEventKind.StillStopped,
                DecidedAt   = stillStopped.Timestamp,
                IsDown      = true,
                DownFor     = now - stillStopped.Timestamp + ParseDuration(stillStopped.Message),
                Reason      = "reported still down, with no later event to say it came back",
            };
        }

        // Also the result for an empty record set.
        return new ServiceCurrentState
        {
            ServiceName = serviceName,
            Health   = ServiceHealth.Unknown,
            DecidedBy = ServiceEventKind.Info,
            IsDown   = false,
            Reason   = "no state-changing events in this period",
        };
    }

    /// <summary>
    /// When the current outage began, given the record that decided it.
    ///
    /// Walks back through the same outage and stops at the first event that means the
    /// service was up in between.
    /// </summary>
    private static DateTime OutageStart(IReadOnlyList<ServiceEventRecord> newestFirst, int decidingIndex)
    {
        // The walk starts at the deciding record itself, so an up-kind deciding record returns its
        // own timestamp at once.
        var start = newestFirst[decidingIndex].Timestamp;

        for (var i = decidingIndex; i < newestFirst.Count; i++)
        {
            switch (newestFirst[i].Kind)
            {
                case ServiceEventKind.Info:
                case ServiceEventKind.StopCause:
                case ServiceEventKind.Heartbeat:
                    continue;

                case ServiceEventKind.Restarted or ServiceEventKind.Recovered
                                                or ServiceEventKind.StartedExternally
                                                or ServiceEventKind.Started:
                    return start;   // it had recovered by then

                default:
                    // Any kind other than the informational and up ones, including StillStopped
                    // and StoppedByUser, pushes the start back. For example, Crashed 10:00,
                    // RestartScheduled 10:01, RestartFailed 10:05 gives 10:00.
                    start = newestFirst[i].Timestamp;   // still down, going further back
                    break;
            }
        }

        // No up event was found, so the outage is taken to start at the oldest loaded down record.
        // It cannot reach back past the loaded window.
        return start;
    }

    /// <summary>The newest heartbeat in the records, or <c>null</c> when there is none.</summary>
    public static ServiceEventRecord? LastHeartbeat(IEnumerable<ServiceEventRecord> records) =>
        records.Where(r => r.Kind == ServiceEventKind.Heartbeat)
               .OrderByDescending(r => r.Timestamp)
               .FirstOrDefault();

    /// <summary>Per-service totals over the records, worst first.</summary>
    public static IReadOnlyList<ServiceHistorySummary> Summarise(
        IEnumerable<ServiceEventRecord> records,
        DateTime now,
        TimeSpan? deliberateStopGrace = null)
    {
        // The records are enumerated twice, here and in CurrentStates, so they are materialised
        // once.
        var all = records as IReadOnlyList<ServiceEventRecord> ?? records.ToList();
        var summaries = new Dictionary<string, ServiceHistorySummary>(StringComparer.OrdinalIgnoreCase);
        var downSince = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        // OrderBy is stable, so records with equal timestamps keep their input order.
        foreach (var record in all.OrderBy(r => r.Timestamp))
        {
            // The monitor's own lifecycle events are not "a service it looks after".
            if (string.Equals(record.ServiceName, MonitorSourceName, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!summaries.TryGetValue(record.ServiceName, out var summary))
            {
                summary = new ServiceHistorySummary { ServiceName = record.ServiceName };
                // The first spelling seen becomes the displayed name; later lookups ignore case.
                summaries[record.ServiceName] = summary;
            }

            var age = now - record.Timestamp;

            switch (record.Kind)
            {
                case ServiceEventKind.Crashed:
                    // The windows nest, so a crash 3 days old counts toward 7d and 30d but not
                    // toward 24h.
                    if (age <= TimeSpan.FromHours(24)) summary.Crashes24h++;
                    if (age <= TimeSpan.FromDays(7))   summary.Crashes7d++;
                    if (age <= TimeSpan.FromDays(30))  summary.Crashes30d++;
                    if (summary.LastCrash is null || record.Timestamp > summary.LastCrash)
                        summary.LastCrash = record.Timestamp;
                    break;

                case ServiceEventKind.Restarted:
                    summary.Restarts++;
                    break;

                case ServiceEventKind.RestartFailed:
                    summary.FailedRestarts++;
                    break;

                case ServiceEventKind.AwaitingIntervention:
                    summary.TimesNeedingAttention++;
                    break;

                case ServiceEventKind.StoppedByUser:
                    summary.LastStopCause = record.Message;
                    break;

                case ServiceEventKind.StillStopped:
                    // The repeat carries the original downtime in its own message. Add the time
                    // since that repeat, so the figure keeps growing between repeats.
                    // ParseDuration gives zero when the message quotes none.
                    summary.CurrentlyDownFor = ParseDuration(record.Message) + (now - record.Timestamp);
                    break;

                case ServiceEventKind.Started:
                    // Every Started record counts as an outage, even when no duration can be found
                    // for it.
                    summary.Outages++;
                    // Each outage is counted once, at the record that ends it.
                    var outage = downSince.TryGetValue(record.ServiceName, out var went)
                        ? record.Timestamp - went
                        : ParseDuration(record.Message);
                    // With no open start recorded, for example when the stop predates the loaded
                    // records, the duration quoted in the message is used. Zero or less adds no
                    // downtime.
                    if (outage > TimeSpan.Zero)
                    {
                        summary.TotalDowntime += outage;
                        if (outage > summary.LongestOutage)
                            summary.LongestOutage = outage;
                    }
                    // Only Started closes an outage; Restarted and Recovered leave downSince as it
                    // is.
                    downSince.Remove(record.ServiceName);
                    summary.CurrentlyDownFor = null;
                    break;
            }

            // This runs after the switch, and a later Crashed or StoppedByUser overwrites the
            // earlier one. For example, Crashed 10:00, StoppedByUser 10:05, Started 10:20 adds 15
            // minutes.
            if (record.Kind is ServiceEventKind.Crashed or ServiceEventKind.StoppedByUser)
            {
                downSince[record.ServiceName] = record.Timestamp;
            }
        }

        // Both sides apply the same monitor-name filter and ignore case, so every summarised
        // service finds its state.
        foreach (var state in CurrentStates(all, now, deliberateStopGrace))
        {
            if (summaries.TryGetValue(state.ServiceName, out var summary))
                summary.State = state;
        }

        // Same ranking as CurrentStates, with 7-day and then 30-day crash counts before the name.
        return summaries.Values
                        .OrderByDescending(s => s.Health == ServiceHealth.Unhealthy)
                        .ThenByDescending(s => s.Health == ServiceHealth.Degraded)
                        .ThenByDescending(s => s.CurrentlyDownFor ?? TimeSpan.Zero)
                        .ThenByDescending(s => s.Crashes7d)
                        .ThenByDescending(s => s.Crashes30d)
                        .ThenBy(s => s.ServiceName, StringComparer.OrdinalIgnoreCase)
                        .ToList();
    }

    /// <summary>
    /// Reads a duration quoted in a message, e.g.
    /// <c>could not be restarted for over 2.5 minutes</c> → 150 seconds;
    /// zero when there is none.
    /// </summary>
    public static TimeSpan ParseDuration(string message)
    {
        // Only the first number that is directly followed by a unit word counts, and plurals match
        // through their stem. For example, "3 attempts over 2 minutes" gives 2 minutes.
        var match = System.Text.RegularExpressions.Regex.Match(
            message ?? string.Empty,
            @"(\d+(?:\.\d+)?)\s*(second|minute|hour|day)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        if (!match.Success) return TimeSpan.Zero;
        // The invariant culture keeps "2.5" readable whatever the machine's locale.
        if (!double.TryParse(match.Groups[1].Value,
                             System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture,
                             out var value)) return TimeSpan.Zero;

        // Lowercased because IgnoreCase also lets "Minute" or "HOURS" match.
        return match.Groups[2].Value.ToLowerInvariant() switch
        {
            "second" => TimeSpan.FromSeconds(value),
            "minute" => TimeSpan.FromMinutes(value),
            "hour"   => TimeSpan.FromHours(value),
            "day"    => TimeSpan.FromDays(value),
            _        => TimeSpan.Zero,
        };
    }

    /// <summary>
    /// Parses one line of the service log file.
    /// Format: <c>2026-05-16 15:32:40 - &lt;service&gt; - &lt;kind-word&gt;: &lt;detail&gt;</c>
    /// where the kind word may be missing, in which case the line reads as Info.
    /// </summary>
    public static bool TryParse(string line, out ServiceEventRecord? record)
    {
        record = null;
        // 22 is the 19-character timestamp plus the first " - ".
        if (string.IsNullOrWhiteSpace(line) || line.Length < 22) return false;

        // The timestamp is a fixed-width prefix.
        if (!DateTime.TryParseExact(line[..19], "yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var timestamp))
            return false;

        // The first two occurrences of " - " are the separators.
        var first = line.IndexOf(" - ", 19, StringComparison.Ordinal);
        // Searching from index 19 ignores the timestamp itself. Any text between the timestamp and
        // the first separator is dropped.
        if (first < 0) return false;

        var secondStart = first + " - ".Length;
        var second = line.IndexOf(" - ", secondStart, StringComparison.Ordinal);
        if (second < 0) return false;

        // The service name sits between the first two separators, so a name containing " - "
        // cannot be represented.
        var serviceName = line[secondStart..second].Trim();
        var rest = line[(second + " - ".Length)..].Trim();

        // Third field: an optional "Kind:" prefix. Only the first colon is looked at -
        // the message itself may contain colons.
        var kind = ServiceEventKind.Info;
        var message = rest;

        var colon = rest.IndexOf(':');
        // A leading colon, or a word before the colon that is not a kind name, leaves the whole
        // text as an Info message. Kind names match regardless of case; numbers such as a clock
        // time are not kind names.
        if (colon > 0 && char.IsLetter(rest[0]) && Enum.TryParse(rest[..colon], true, out ServiceEventKind parsed))
        {
            kind = parsed;
            message = rest[(colon + 1)..].Trim();
        }

        record = new ServiceEventRecord
        {
            Timestamp   = timestamp,
            ServiceName = serviceName,
            Kind        = kind,
            Message     = message,
        };
        return true;
    }
}
