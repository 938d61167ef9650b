namespace ServiceMonitor.Service;

/// <summary>Abstraction over the Windows Service Control Manager so the engine is unit-testable.</summary>
public interface IServiceControl
{
    /// <summary>
    /// Returns the current state of the named service.
    /// </summary>
    ServiceQuery Query(string serviceName);

    /// <summary>Starts the service. Returns false when the service is not installed.</summary>
    bool TryStart(string serviceName);
}
