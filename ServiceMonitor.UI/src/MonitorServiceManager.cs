using System.ServiceProcess;
using ServiceMonitor.Core;

namespace ServiceMonitor.UI;

/// <summary>
/// Install/start/stop operations for the monitor service itself, shared by the GUI.
/// Everything is driven from the folder this program runs from.
/// </summary>
public static class MonitorServiceManager
{
    /// <summary>The installation folder containing the UI and service this program runs from.</summary>
    private static Installation Here => new(AppContext.BaseDirectory);

    public static string ServiceExePath => Path.Combine(AppContext.BaseDirectory, ProductInfo.ServiceExeName);

    public static ServiceControllerStatus? GetStatus()
    {
        // Only InvalidOperationException, the not-installed case, maps to null; any other
        // exception reaches the caller.
        try { using var sc = new ServiceController(ProductInfo.ServiceName); return sc.Status; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Installs, registers and starts the service from this program's folder and returns
    /// the combined report.
    /// </summary>
    public static string Install()
    {
        // Refuse to install from a location the install rules reject.
        string? reason = InstallLocation.WhyNotInstallFrom(AppContext.BaseDirectory, InstallLocation.StandardFolder);
        // A null reason means this folder may be installed from.
        if (reason != null) throw new InvalidOperationException(reason);

        // Captured once, because each read of Here builds a new Installation.
        var install = Here;

        var report = new List<string>();
        var outcome = install.InstallService();
        report.AddRange(outcome.Lines);
        // A failed install stops before register and start, and the lines gathered so far become
        // the error message.
        if (!outcome.Succeeded) throw new InvalidOperationException(string.Join("\n", report));

        // A registration problem does not abort the install; its lines only go into the report.
        report.AddRange(install.Register().Lines);

        var started = install.StartService();
        report.AddRange(started.Lines);
        // The install has already happened; failing to start still throws with the full report.
        if (!started.Succeeded) throw new InvalidOperationException(string.Join("\n", report));

        return string.Join("\n", report);
    }

    public static void Start() => ThrowIfFailed(Here.StartService());
    public static void Stop() => ThrowIfFailed(Here.StopService());

    private static void ThrowIfFailed(ActionResult result)
    {
        if (!result.Succeeded) throw new InvalidOperationException(result.Text);
    }
}
