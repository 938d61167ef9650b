/*
 * Install, uninstall, start, stop, register and unregister operations, each reporting its outcome
 * as an ActionResult.
 */
namespace ServiceMonitor.Core;

public interface IInstallActions
{
    ActionResult InstallService();
    ActionResult UninstallService();
    ActionResult StartService();
    ActionResult StopService();
    ActionResult Register();
    ActionResult Unregister();
}
