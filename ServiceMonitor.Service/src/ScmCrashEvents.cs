using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Runtime.InteropServices;
using ServiceMonitor.Core;

namespace ServiceMonitor.Service;

/// <summary>
/// One Service Control Manager crash event (Event ID 7031/7032) read from the System log.
/// </summary>
public sealed record ScmCrashRecord(DateTime TimeUtc, int EventId)
{
    /// <summary>
    /// Unknown event IDs still get a generic description, so a record built with another ID never
    /// throws.
    /// </summary>
    public string Describe() => EventId switch
    {
        7031 => "Service Control Manager 7031: terminated unexpectedly (Windows recovery action configured)",
        7032 => "Service Control Manager 7032: Windows recovery action failed",
        _ => $"Service Control Manager {EventId}: terminated unexpectedly",
    };
}

/// <summary>
/// Finds the Service Control Manager's crash records (7031/7032) for a service in the System log.
/// </summary>
public sealed class ScmCrashEvents : ICrashDetector
{
    public ScmCrashRecord? FindCrash(string displayName, string serviceName, DateTime afterUtc)
    {
        var xpath = "*[System[Provider[@Name='Service Control Manager'] and (EventID=7031 or EventID=7032)"
                  + $" and TimeCreated[@SystemTime>='{afterUtc:o}']]]";
        using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true });
        for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
        {
            using (record)
            {
                // Property 0 is the service as SCM names it: its display name or its service name.
                var affected = record.Properties.Count > 0 ? record.Properties[0].Value?.ToString() : null;
                if (string.Equals(affected, displayName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(affected, serviceName, StringComparison.OrdinalIgnoreCase))
                    return new ScmCrashRecord((record.TimeCreated ?? DateTime.Now).ToUniversalTime(), record.Id);
            }
        }

        return null;
    }
}

/// <summary>
/// A file in the service's own directory that is being executed (BinaryPathName target) or
/// loaded (loaded module) — i.e. genuinely part of the service executable's footprint. A
/// matching VERSIONINFO diff on such a file is worth a notification; on anything else (a log
/// file, a plugin, a data file) it is not.
/// </summary>
public sealed record ServiceExecutable(string Path, string Version)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}

/// <summary>
/// Reads the host machine's raw Service Control Manager status (Running/Stopped/etc.) via the
/// Windows service control APIs.
/// </summary>
internal static class NativeServiceStatus
{
    /// <summary>
    /// Only the minimum access rights are requested. Connecting to the manager and querying status
    /// are all TryQuery needs, and asking for more could fail without administrator rights.
    /// </summary>
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const int ScStatusProcessInfo = 0;

    /// <summary>
    /// Field order and width must match the native SERVICE_STATUS_PROCESS layout. Nine 4-byte
    /// fields give the 36 bytes passed as bufferSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
    private static extern nint OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
    private static extern nint OpenService(nint scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "QueryServiceStatusEx")]
    private static extern bool QueryServiceStatusEx(nint service, int infoLevel, out ServiceStatusProcess buffer, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CloseServiceHandle")]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// False if the SCM or the named service could not be opened (e.g. insufficient access).
    /// </summary>
    public static bool TryQuery(string serviceName, out ServiceStatusProcess status)
    {
        // Assigned first so every early false return leaves a zeroed status.
        status = default;

        // Null machine and database names select the local machine's active service database.
        var scManager = OpenSCManager(null, null, ScManagerConnect);
        if (scManager == nint.Zero)
        {
            return false;
        }

        // The nested finally blocks close the service handle before the manager handle, on every
        // return path.
        try
        {
            var service = OpenService(scManager, serviceName, ServiceQueryStatus);
            if (service == nint.Zero)
            {
                return false;
            }

            try
            {
                return QueryServiceStatusEx(
                    service,
                    ScStatusProcessInfo,
                    out status,
                    Marshal.SizeOf<ServiceStatusProcess>(),
                    out _);
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scManager);
        }
    }
}
