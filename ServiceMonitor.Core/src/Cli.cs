namespace ServiceMonitor.Core;

/// <summary>The command-line interface: one command per install action.</summary>
public static class Cli
{
    private static readonly Dictionary<string, Func<IInstallActions, ActionResult>> Commands =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["install"] = a => a.InstallService(),
            ["uninstall"] = a => a.UninstallService(),
            ["start"] = a => a.StartService(),
            ["stop"] = a => a.StopService(),
            ["register"] = a => a.Register(),
            ["unregister"] = a => a.Unregister(),
        };

    public static bool IsCommandLine(string[] args) => args.Length > 0;

    /// <summary>Runs one command and returns its <see cref="ExitCodes"/> value.</summary>
    public static int Run(string[] args, TextWriter output, IInstallActions actions, bool isAdministrator)
    {
        if (args.Length == 0 || !Commands.TryGetValue(args[0], out var command))
        {
            output.WriteLine($"{ProductInfo.Name} {ProductInfo.Version}");
            output.WriteLine($"Usage: {ProductInfo.UiExeName} <{string.Join('|', Commands.Keys)}>");
            return ExitCodes.Failed;
        }

        if (!isAdministrator)
        {
            output.WriteLine($"'{args[0]}' needs an administrator: run it from an elevated command prompt.");
            return ExitCodes.Refused;
        }

        var result = command(actions);
        foreach (var line in result.Lines)
            output.WriteLine(line);
        return result.Succeeded ? ExitCodes.Done : ExitCodes.Failed;
    }
}
