namespace ServiceMonitor.Service;

/// <summary>Abstraction over the system clock so durations can be advanced deterministically in tests.</summary>
public interface IClock
{
    /// <summary>
    /// Must return UTC; code that measures durations compares values read from here.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
