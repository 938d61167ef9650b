using System.ServiceProcess;

namespace ServiceMonitor.Service;

/// <summary>What the Service Control Manager reports for one service.</summary>
/// <param name="Status">The service's state; <c>null</c> when it is not installed or cannot be read.</param>
/// <param name="ExitCode">The exit code of its last stop (the service-specific code where it set one).</param>
public sealed record ServiceQuery(ServiceControllerStatus? Status, int ExitCode, string DisplayName);
