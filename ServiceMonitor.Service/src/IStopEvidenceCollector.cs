/*
 * Collects stop evidence for one service, identified by display name, service name and executable
 * file, between two UTC times.
 */
namespace ServiceMonitor.Service;

public interface IStopEvidenceCollector
{
    IReadOnlyList<StopEvidence> Collect(
        string serviceDisplayName,
        string serviceName,
        string executableFileName,
        DateTime fromUtc,
        DateTime toUtc,
        DateTime? crashFloorUtc);
}
