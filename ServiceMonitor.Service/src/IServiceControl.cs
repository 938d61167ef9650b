namespace ServiceMonitor.Service;

/// <summary>
/// Service operations, each addressed by service name rather than display name.
/// </summary>
public interface IServiceControl
{
    ServiceQuery Query(string serviceName);

    // True only if the service was actually moved into StartPending by this call.
    bool TryStart(string serviceName);

    ServiceExecutable DescribeExecutable(string serviceName);
}
