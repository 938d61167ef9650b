/*
 * Exposes one parameterless Check call that returns the current HoldStatus.
 */
namespace ServiceMonitor.Service;

public interface IMaintenanceHold
{
    HoldStatus Check();
}
