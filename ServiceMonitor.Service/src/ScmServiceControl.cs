using System.Diagnostics;
using System.ServiceProcess;
using ServiceMonitor.Core;

namespace ServiceMonitor.Service;

/// <summary>The Windows Service Control Manager.</summary>
public sealed class ScmServiceControl : IServiceControl
{
    /// <summary>ERROR_SERVICE_SPECIFIC_ERROR: the real code is in the service-specific field.</summary>
    private const uint ServiceSpecificError = 1066;

    public ServiceQuery Query(string serviceName)
    {
        if (!NativeServiceStatus.TryQuery(serviceName, out var status))
            return new ServiceQuery(null, 0, serviceName);

        using var service = new ServiceController(serviceName);
        var exitCode = status.Win32ExitCode == ServiceSpecificError ? status.ServiceSpecificExitCode : status.Win32ExitCode;
        return new ServiceQuery((ServiceControllerStatus)status.CurrentState, unchecked((int)exitCode), service.DisplayName);
    }

    public bool TryStart(string serviceName)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            service.Start();
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public ServiceExecutable DescribeExecutable(string serviceName)
    {
        var imagePath = Installation.RegisteredImagePath(serviceName);
        var path = imagePath is null ? null : InstallLocation.ExecutablePathFrom(Environment.ExpandEnvironmentVariables(imagePath));
        return path is not null && File.Exists(path)
            ? new ServiceExecutable(path, FileVersionInfo.GetVersionInfo(path).FileVersion ?? string.Empty)
            : new ServiceExecutable(path ?? string.Empty, string.Empty);
    }
}
