using System.Globalization;
using System.Text.RegularExpressions;

namespace ServiceMonitor.Core;

/// <summary>
/// Reads the local service-event log back and turns it into a per-service history.
///
/// There is no second store: the history is built from the same log the
/// monitor writes.
/// </summary>
public static class ServiceEventHistory
{
    /// <summary>
    /// Hard ceiling on how many records one read keeps; the oldest are dropped first.
    /// </summary>
    private const int MaxRecords = 50_000;

    /// <summary>
    /// Reads every record since <paramref name="since"/>, oldest write-first so a
    /// later event overrides an earlier one. Only looks at the live file and
    /// its one archive.
    /// </summary>
    public static IReadOnlyList<ServiceEventRecord> Load(DateTime since, string? directory = null)
    {
        // A null directory falls back to the machine-wide events folder, the same one
        // ServiceEventLog writes by default.
        string dir = directory ?? ServiceEventLog.DefaultDirectory;
        var records = new List<ServiceEventRecord>();

        // Archive first, so "older" sorts before "newer" above.
        foreach (string file in new[] { "service-events.1.log", "service-events.log" })
        {
            string path = Path.Combine(dir, file);
            // A missing file is normal before the first write or the first roll, and simply
            // contributes nothing.
            if (!File.Exists(path)) continue;

            try
            {
                // Shared for writing and deleting, so the service can still append and roll the log
                // while it is read.
                using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete));
                while (reader.ReadLine() is { } line)
                {
                    // Lines that fail to parse are dropped silently, so one torn or hand-edited
                    // line does not lose the rest of the file.
                    if (TryParse(line, out ServiceEventRecord record) && record.Timestamp >= since)
                        records.Add(record);
                }
            }
            catch (IOException)
            {
                // A rolling writer holds the file; skip rather than failing the tab.
            }
        }

        // Records are in archive-then-live order, so trimming from the front drops the oldest. At
        // 50,010 records the first 10 go.
        if (records.Count > MaxRecords) records.RemoveRange(0, records.Count - MaxRecords);
        return records;
    }

    /// <summary>
    /// Folds the event stream into one summary per service. Pure over its inputs,
    /// so the logic behind the History tab is tested without a log file.
    /// </summary>
    public static IReadOnlyList<ServiceHistorySummary> Summarise(
        IEnumerable<ServiceEventRecord> records,
        DateTime now)
    {
        // Service names are matched case-insensitively, so "Spooler" and "spooler" fold into one
        // summary.
        var byService = new Dictionary<string, ServiceHistorySummary>(StringComparer.OrdinalIgnoreCase);
        // Holds the timestamp of the crash or user stop that began each service's current outage,
        // until a Started closes it.
        var openOutage = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        // Sorted by time because outage tracking depends on seeing the opening event before its
        // Started. OrderBy is stable, so equal timestamps keep file order.
        foreach (ServiceEventRecord record in records.OrderBy(r => r.Timestamp))
        {
            if (!byService.TryGetValue(record.ServiceName, out ServiceHistorySummary summary))
            {
                summary = new ServiceHistorySummary { ServiceName = record.ServiceName };
                byService[record.ServiceName] = summary;
            }

            // Age is measured against the caller's now, not the clock, which keeps the fold
            // repeatable in tests.
            TimeSpan age = now - record.Timestamp;

            switch (record.Kind)
            {
                case ServiceEventKind.Crashed:
                    // The windows nest: a crash 3 days old counts toward 7d and 30d but not 24h.
                    if (age <= TimeSpan.FromHours(24)) summary.Crashes24h++;
                    if (age <= TimeSpan.FromDays(7)) summary.Crashes7d++;
                    if (age <= TimeSpan.FromDays(30)) summary.Crashes30d++;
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
                case ServiceEventKind.Started:
                {
                    // How long it was actually out: measured from the crash or
                    // stop that opened it when we have one, otherwise from the
                    // time in the message ("after 1 hours 16 minutes 53 seconds").
                    summary.Outages++;
                    // Example: crash at 10:00 and Started at 11:16:53 gives 1h16m53s from the
                    // timestamps. Without a recorded opening, the message text is parsed instead.
                    TimeSpan? duration = openOutage.TryGetValue(record.ServiceName, out DateTime openedAt)
                        ? record.Timestamp - openedAt
                        : ParseDuration(record.Message);

                    // A zero or negative span, such as an unparseable message or clock skew, adds
                    // nothing to downtime but still counts as an outage.
                    if (duration is { } span && span > TimeSpan.Zero)
                    {
                        summary.TotalDowntime += span;
                        if (span > summary.LongestOutage) summary.LongestOutage = span;
                    }

                    openOutage.Remove(record.ServiceName);
                    summary.CurrentlyDownFor = null;
                    break;
                }
                case ServiceEventKind.StillStopped:
                    // The repeat carries the original downtime in its own message.
                    // Add the time since that repeat, so the figure keeps growing
                    // between now and the next repeat rather than freezing.
                    summary.CurrentlyDownFor = ParseDuration(record.Message) is { } downFor && downFor > TimeSpan.Zero
                        ? downFor + (now - record.Timestamp)
                        : now - record.Timestamp;
                    // Example: the message says 2 hours, written 10 minutes before now, so this
                    // reports 2h10m.
                    break;
            }

            // An outage open from the moment the service was seen down.
            if (record.Kind is ServiceEventKind.Crashed or ServiceEventKind.StoppedByUser)
                openOutage[record.ServiceName] = record.Timestamp;
        }

        // Services that are down now sort first, then those that needed hands, then the most
        // crash-prone, with the name as the tiebreak.
        return byService.Values
            .OrderByDescending(s => s.CurrentlyDownFor ?? TimeSpan.Zero)
            .ThenByDescending(s => s.TimesNeedingAttention)
            .ThenByDescending(s => s.Crashes7d)
            .ThenByDescending(s => s.Crashes30d)
            .ThenBy(s => s.ServiceName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>"for 1 hours 16 minutes 53 seconds" / "for 30 seconds" → a span.</summary>
    public static TimeSpan ParseDuration(string? message)
    {
        // Every number-unit pair is summed, so "1 hours 16 minutes 53 seconds" gives 4613 seconds.
        // "hours" matches through its "hour" prefix. No match returns zero.
        MatchCollection matches = Regex.Matches(
            message ?? string.Empty,
            @"(\d+(?:\.\d+)?)\s*(second|minute|hour|day)",
            RegexOptions.IgnoreCase);

        TimeSpan total = TimeSpan.Zero;
        foreach (Match match in matches)
        {
            // Invariant culture keeps "1.5" reading as one and a half on machines whose locale
            // uses a decimal comma.
            if (!double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double amount))
                continue;

            total += match.Groups[2].Value.ToLowerInvariant() switch
            {
                "second" => TimeSpan.FromSeconds(amount),
                "minute" => TimeSpan.FromMinutes(amount),
                "hour" => TimeSpan.FromHours(amount),
                "day" => TimeSpan.FromDays(amount),
                _ => TimeSpan.Zero,
            };
        }

        return total;
    }

    /// <summary>
    /// "2026-05-22 14:05:01 - Harlequin - Crashed: nope" → a record.
    /// Copes with an empty message, and with extra " - " inside the text.
    /// </summary>
    public static bool TryParse(string line, out ServiceEventRecord record)
    {
        record = null!;

        // "yyyy-MM-dd HH:mm:ss" is 19 chars, then " - " and at least one more field.
        if (string.IsNullOrWhiteSpace(line) || line.Length < 22) return false;

        if (!DateTime.TryParseExact(
                line[..19],
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime timestamp))
        {
            return false;
        }

        // The search starts after the timestamp, so the space and hyphens inside the date cannot
        // be taken for a separator.
        int firstSeparator = line.IndexOf(" - ", 19, StringComparison.Ordinal);
        if (firstSeparator < 0) return false;

        int serviceStart = firstSeparator + " - ".Length;
        int secondSeparator = line.IndexOf(" - ", serviceStart, StringComparison.Ordinal);
        if (secondSeparator < 0) return false; // no message at all

        // The service name ends at the second separator, so any further " - " stays in the
        // message.
        string serviceName = line[serviceStart..secondSeparator].Trim();
        string rest = line[(secondSeparator + " - ".Length)..].Trim();

        // "<Kind>: <message>". If the first token is not a kind, treat the
        // whole of it as a message.
        var kind = ServiceEventKind.Info;
        string message = rest;
        int colon = rest.IndexOf(':');
        // colon > 0 rejects a leading colon. An unknown word before the colon, or a number such as
        // a clock time, leaves the kind as Info and keeps the whole text as the message.
        if (colon > 0 && char.IsLetter(rest[0]) && Enum.TryParse(rest[..colon], ignoreCase: true, out ServiceEventKind parsed))
        {
            kind = parsed;
            message = rest[(colon + 1)..].Trim();
        }

        record = new ServiceEventRecord
        {
            Timestamp = timestamp,
            ServiceName = serviceName,
            Kind = kind,
            Message = message,
        };
        return true;
    }
}

public sealed class ServiceEventLog
{
    // Default location is the machine-wide one — see ConfigStore.DataDirectory.
    public ServiceEventLog() : this(DefaultDirectory)
    {
    }

    // Roll over once, not never: a verbose service left running for days must not
    // be able to fill the disk. One ~20 MB file plus one archive is plenty of history.
    private const long MaxBytes = 20L * 1024 * 1024;

    private readonly object _gate = new();
    private readonly string _directory;
    private readonly string _path;
    private readonly string _archivePath;

    public ServiceEventLog(string directory)
    {
        _directory = directory;
        _path = Path.Combine(directory, "service-events.log");
        _archivePath = Path.Combine(directory, "service-events.1.log");
    }

    public static string DefaultDirectory => Path.Combine(ConfigStore.DataDirectory, "events");

    public string FilePath => _path;

    public string ArchivePath => _archivePath;

    public void Write(string serviceName, ServiceEventKind kind, string message)
    {
        string singleLineMessage = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        // Local time in the same format TryParse reads back. Newlines are flattened above so one
        // event stays one line.
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {serviceName} - {kind}: {singleLineMessage}{Environment.NewLine}";

        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(_directory);
                // The size check counts the line about to be written, so the live file never grows
                // past MaxBytes by an append.
                RollIfNeeded(System.Text.Encoding.UTF8.GetByteCount(line));
                File.AppendAllText(_path, line);
            }
        }
        catch
        {
            // Best-effort: never let log I/O take the service watcher down.
        }
    }

    private void RollIfNeeded(int incomingBytes)
    {
        var info = new FileInfo(_path);
        if (!info.Exists || info.Length + incomingBytes <= MaxBytes) return;

        // Only one archive is kept, and rolling overwrites the previous one.
        if (File.Exists(_archivePath)) File.Delete(_archivePath);
        File.Move(_path, _archivePath);
    }
}
