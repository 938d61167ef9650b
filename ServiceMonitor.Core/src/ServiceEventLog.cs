namespace ServiceMonitor.Core;

/// <summary>Bounded rolling event log (current file + one previous file).</summary>
public sealed class ServiceEventLog
{
    /// <summary>
    /// Cap of 20 MiB (20,971,520 bytes) per file, so the current and archived files together hold
    /// at most about 40 MiB.
    /// </summary>
    private const long MaxBytes = 20 * 1024 * 1024;
    private readonly string _directory;
    private readonly string _path;
    private readonly string _archivePath;
    private readonly object _gate = new();

    public ServiceEventLog()
        : this(DefaultDirectory)
    {
    }

    public ServiceEventLog(string directory)
    {
        _directory = directory;
        _path = Path.Combine(directory, "service-events.log");
        _archivePath = Path.Combine(directory, "service-events.1.log");
    }

    public static string DefaultDirectory => Path.Combine(ConfigStore.DataDirectory, "events");

    public string FilePath => _path;

    public string ArchivePath => _archivePath;

    /// <summary>
    /// Best-effort append to the bounded log (current file plus one previous file;
    /// older data discarded), so a disk problem can never take the monitor down.
    /// The message is flattened to one line.
    /// </summary>
    public void Write(string serviceName, ServiceEventKind kind, string message)
    {
        // Replacing CR and LF keeps each entry on one line. A null message is logged as empty.
        var flattened = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        // The timestamp is local time, not UTC, unlike the UTC values kept in the service state.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {serviceName} - {kind}: {flattened}{Environment.NewLine}";
        try
        {
            // The size check, roll and append run under one lock, so writers on this instance
            // cannot interleave. The lock is per instance only.
            lock (_gate)
            {
                Installation.EnsureFolder(_directory);
                // The line's UTF-8 byte count matches the encoding File.AppendAllText uses by
                // default.
                RollIfNeeded(System.Text.Encoding.UTF8.GetByteCount(line));
                File.AppendAllText(_path, line);
            }
        }
        catch
        {
            // Diagnostics must never become an availability problem for the monitor.
        }
    }

    /// <summary>Rotation happens strictly between whole lines (no entry split across files).</summary>
    private void RollIfNeeded(int incomingBytes)
    {
        var info = new FileInfo(_path);
        // A missing file never rolls, so one line longer than the cap still goes into a fresh
        // file.
        if (!info.Exists || info.Length + incomingBytes <= MaxBytes)
        {
            return;
        }

        // File.Move throws if the target exists, so the old archive is deleted first and its data
        // is lost.
        if (File.Exists(_archivePath))
        {
            File.Delete(_archivePath);
        }

        File.Move(_path, _archivePath);
    }
}
