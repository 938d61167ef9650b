/*
 * Monitoring states for each service; Ok is first, so it is the zero, default value.
 */
namespace ServiceMonitor.Core.Models;

public enum ServiceMonitorStatus
{
    Ok,
    RestartPending,
    Restarted,
    AwaitingIntervention,
    StoppedByUser,
    CheckingStop,
}
