namespace ServiceMonitor.Core;

/// <summary>
/// Decides whether this copy of the program is in the right place to install or
/// repair the Windows service.
/// </summary>
/// <remarks>
/// A service launches exactly the path it was registered with, so the check compares
/// this copy's folder with the standard install folder, or with the folder of the
/// executable the already-registered service runs.
/// </remarks>
public static class InstallLocation
{
    /// <summary>The folder the installers always copy the program into.</summary>
    public static string StandardFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PRIROBEX", "ServiceMonitor");

    /// <summary>
    /// Why the app should tell the operator to install from another folder instead of
    /// registering the service, or <c>null</c> when it is running from the right place.
    /// </summary>
    public static string? WhyNotInstallFrom(string programFolder, string standardFolder)
    {
        // SameFolder compares full paths case-insensitively and ignores trailing separators, so a
        // copy already in the standard folder passes.
        if (SameFolder(programFolder, standardFolder))
            return null;

        return "This window is running from\n" + Clean(programFolder)
             + "\n\nIt can only install the service when it runs from\n" + Clean(standardFolder)
             + "\nso that the service never points at a copy on the Desktop or in Downloads."
             + "\n\nClose this window and run Install-Service.bat from the unzipped package, as administrator. "
             + "It copies the program into place, installs the service and opens this window from there.";
    }

    /// <summary>The same decision, given the service's actual registered state.</summary>
    /// <param name="existingImagePath">
    /// <c>ImagePath</c> of the already-installed service, or <c>null</c> when it is not installed.
    /// May be quoted and may carry arguments and unexpanded environment variables.
    /// </param>
    /// <remarks>
    /// Once a service exists, a different service image means this is the wrong copy of
    /// the manager and the operator should be sent to the registered one.
    /// </remarks>
    public static string? WhyNotSetUpFrom(string programFolder, string standardFolder, string? existingImagePath)
    {
        // With no service registered yet, only the standard folder may install it.
        if (existingImagePath is null)
            return WhyNotInstallFrom(programFolder, standardFolder);

        // The service's ImagePath can carry unexpanded environment variables, so expand first.
        var servicePath = ExecutablePathFrom(Environment.ExpandEnvironmentVariables(existingImagePath));

        // When no executable can be found in ImagePath, no folder can match, and the message shows
        // the raw ImagePath instead.
        var serviceFolder = servicePath is null ? null : Path.GetDirectoryName(servicePath);
        if (serviceFolder is not null && SameFolder(programFolder, serviceFolder))
            return null;

        return $"The {ProductInfo.ServiceName} service already runs\n{servicePath ?? existingImagePath}\n"
             + "but this copy is in\n" + Clean(programFolder)
             + "\n\nTo upgrade, run Upgrade-Service.bat from the unzipped package. "
             + "To move the install, uninstall it first.";
    }

    /// <summary>
    /// The program file a registered <c>ImagePath</c> starts, with its arguments removed,
    /// or <c>null</c> when it cannot be found. Expand environment variables first.
    /// </summary>
    public static string? ExecutablePathFrom(string imagePath)
    {
        var command = imagePath.Trim();
        if (command.StartsWith('"'))
        {
            var close = command.IndexOf('"', 1);
            // An empty quoted name or a missing closing quote gives null. For example, "C:\Program
            // Files\X\svc.exe" -run gives C:\Program Files\X\svc.exe.
            return close > 1 ? command[1..close] : null;
        }

        // Unquoted: the executable is everything up to the first ".exe".
        var end = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // The 4 keeps ".exe" itself, so C:\X\svc.exe -run gives C:\X\svc.exe. A command that lacks
        // ".exe" or starts with it gives null.
        return end > 0 ? command[..(end + 4)] : null;
    }

    public static bool SameFolder(string a, string b) =>
        string.Equals(Clean(a), Clean(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GetFullPath resolves relative paths against the current directory, and trimming makes
    /// "C:\X\" equal "C:\X".
    /// </summary>
    private static string Clean(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');
}
