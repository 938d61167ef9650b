using System.Diagnostics;
using System.Reflection;

namespace ServiceMonitor.Core;

/// <summary>Versions of the running program and of the files installed beside it.</summary>
public static class AppVersion
{
    /// <summary>The assembly's informational version without build metadata, or <c>null</c>.</summary>
    public static string? OfAssembly(Assembly assembly) =>
        Clean(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
              ?? assembly.GetName().Version?.ToString());

    /// <summary>The version of the program that is running, or <c>unknown</c>.</summary>
    public static string Running => OfAssembly(Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly) ?? "unknown";

    /// <summary>The product version recorded in a file, or <c>null</c> when the file is missing or has none.</summary>
    public static string? OfFile(string path) =>
        File.Exists(path) ? Clean(FileVersionInfo.GetVersionInfo(path).ProductVersion) : null;

    /// <summary>When the file was last written (local time), or <c>null</c> when it is missing.</summary>
    public static DateTime? FileDate(string path) => File.Exists(path) ? File.GetLastWriteTime(path) : null;

    /// <summary>The folder this program runs from.</summary>
    public static string InstallDirectory => AppContext.BaseDirectory;

    /// <summary>Whether the UI and the service are the same version; <c>null</c> when either is unknown.</summary>
    public static bool? UiAndServiceMatch(string? ui, string? service) =>
        Clean(ui) is not { } a || a == "unknown" || Clean(service) is not { } b
            ? null
            : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Drops build metadata ("1.0.0+abc" gives "1.0.0"); blank gives <c>null</c>.</summary>
    private static string? Clean(string? version) =>
        string.IsNullOrWhiteSpace(version) ? null : version.Split('+')[0].Trim();
}
