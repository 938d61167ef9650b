/*
 * Abstracts reading the current UTC time and the last boot time.
 */
namespace ServiceMonitor.Service;

public interface IClock
{
    DateTimeOffset UtcNow { get; }

    DateTimeOffset LastBootUtc { get; }
}
