/*
 * Stop cause categories; Unknown is zero and thus the enum's default value.
 */
namespace ServiceMonitor.Service;

public enum StopCauseKind
{
    Unknown = 0,
    UserAction = 1,
    WindowsUpdate = 2,
    SoftwareInstall = 3,
    SystemShutdown = 4,
    Crash = 5,
}
