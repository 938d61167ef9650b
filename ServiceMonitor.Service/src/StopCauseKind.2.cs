namespace ServiceMonitor.Service;

/// <summary>
/// What kind of event a correlation probe has matched against a service stop. This is distinct
/// from <see cref="StatusChange.Cause"/>, which is the service's own exit vocabulary.
/// </summary>
public enum StopCauseKind
{
    /// <summary>No evidence was found, or what was found does not point anywhere specific yet.</summary>
    Unknown = 0,

    /// <summary>Someone stopped the service deliberately (Stop-Service, sc.exe stop, services.msc).</summary>
    UserAction = 1,

    /// <summary>Windows Update is servicing, or has just installed, something on the machine.</summary>
    WindowsUpdate = 2,

    /// <summary>An installer is changing software, which routinely stops its service.</summary>
    SoftwareInstall = 3,

    /// <summary>The machine shut down or restarted.</summary>
    SystemShutdown = 4,
}
