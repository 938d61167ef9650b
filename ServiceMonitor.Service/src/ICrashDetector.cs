namespace ServiceMonitor.Service;

/// <summary>
/// Looks up the latest recorded unexpected termination of one service.
/// </summary>
public interface ICrashDetector
{
    // Most recent unexpected termination of the service at or after afterUtc.
    // null when there is no corroborating evidence.
    ScmCrashRecord? FindCrash(string displayName, string serviceName, DateTime afterUtc);
}
