/*
 * Keeps state for each service, keyed by service name without regard to case, plus the last
 * heartbeat time; GetOrAdd creates a missing entry on first use.
 */
namespace ServiceMonitor.Core.Models;

public class MonitorState
{
    private Dictionary<string, ServiceState> _services =
        new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, ServiceState> Services
    {
        get => _services;
        // Copies any assigned dictionary into a new case-insensitive one and treats null as empty,
        // so lookups ignore case whatever comparer the source used.
        set => _services = new Dictionary<string, ServiceState>(
            value ?? new Dictionary<string, ServiceState>(),
            StringComparer.OrdinalIgnoreCase);
    }

    public DateTimeOffset? LastHeartbeatUtc { get; set; }

    public ServiceState GetOrAdd(string serviceName)
    {
        if (!Services.TryGetValue(serviceName, out var existing))
        {
            existing = new ServiceState { ServiceName = serviceName };
            Services[serviceName] = existing;
        }

        return existing;
    }
}
