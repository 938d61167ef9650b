/*
 * Health levels; Healthy is first, so it is the default value.
 */
namespace ServiceMonitor.Core;

/// <summary>Service health.</summary>
public enum ServiceHealth
{
    Healthy,
    Degraded,
    Unhealthy,
    Unknown,
}
