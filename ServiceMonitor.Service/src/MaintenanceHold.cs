using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ServiceMonitor.Core;

namespace ServiceMonitor.Service;

/// <summary>
/// Whether a maintenance window is in effect, and why.
/// </summary>
/// <param name="Active">True while a maintenance window is in effect.</param>
/// <param name="Reason">Short human-readable reason, or null when <see cref="Active"/> is false.</param>
public readonly record struct HoldStatus(bool Active, string? Reason)
{
    public static readonly HoldStatus None = new(Active: false, null);
}

/// <summary>
/// Detects a maintenance window covering ServiceMonitor's own heavy work. Two independent
/// signals, either one sufficient:
/// <list type="bullet">
///   <item><description>The magic file <see cref="HoldFilePath"/> — a maintenance flag that is
///   honoured while it is younger than <see cref="MaxHoldFileAge"/>.</description></item>
///   <item><description>The PRIROBEX NinjaUpgrader lock file (held open for the entire upgrade run),
///   so that ServiceMonitor is not restarted mid-upgrade.</description></item>
/// </list>
/// <para>
/// Deliberately not checked: the Windows Installer/MSIExecutingCommandLine flag.
/// </para>
/// </summary>
public sealed class MaintenanceHold : IMaintenanceHold
{
    /// <summary>
    /// Location of the maintenance flag file.
    /// </summary>
    public static string HoldFilePath => Path.Combine(ConfigStore.DataDirectory, "maintenance.hold");

    /// <summary>
    /// Location of the NinjaUpgrader lock file under the common application data folder.
    /// </summary>
    public static string NinjaUpgraderLockPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PRIROBEX",
            "NinjaUpgrader",
            "run.lock");

    /// <summary>
    /// A hold file older than this is treated as stale (a crash or hard stop can leave one
    /// behind) rather than as an indefinite maintenance window.
    /// </summary>
    public static readonly TimeSpan MaxHoldFileAge = TimeSpan.FromHours(2);

    public HoldStatus Check()
    {
        // The upgrade lock is checked first, so a running upgrade takes precedence over the hold
        // file and its age check.
        if (IsHeldOpenExclusively(NinjaUpgraderLockPath))
        {
            return new HoldStatus(
                Active: true,
                "a PRIROBEX upgrade is running (NinjaOne upgrader lock is held)");
        }

        try
        {
            var fileInfo = new FileInfo(HoldFilePath);

            // A missing file is no hold, and neither is one last written two hours or more ago.
            // For example, a file written 90 minutes ago still counts.
            if (fileInfo.Exists && DateTime.UtcNow - fileInfo.LastWriteTimeUtc < MaxHoldFileAge)
            {
                // The first non-blank line, trimmed, becomes the reason. An empty or all-blank
                // file yields "no reason given".
                var firstLine = File.ReadLines(fileInfo.FullName)
                    .Select(l => l.Trim())
                    .FirstOrDefault(l => l.Length > 0);
                return new HoldStatus(
                    Active: true,
                    "maintenance.hold present (" + (firstLine is null ? "no reason given" : Shorten(firstLine)) + ")");
            }
        }
        catch
        {
            // Any failure while reading the hold file errs toward holding rather than running
            // heavy work.
            return new HoldStatus(Active: true, "maintenance.hold present (unreadable)");
        }

        return HoldStatus.None;
    }

    /// <summary>
    /// True only while the file exists and some other process holds it open in a way that
    /// causes a sharing or lock violation on open. Any other outcome (file missing, or opening
    /// it succeeds because nothing else currently holds it) reads as "no lock held".
    /// </summary>
    internal static bool IsHeldOpenExclusively(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            // Read access with read, write and delete sharing only fails if another process's
            // share mode refuses it. The stream is closed straight away.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            return false;
        }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33)
        {
            // The low 16 bits of the HResult carry the Win32 code: 32 is a sharing violation and
            // 33 a lock violation.
            return true;
        }
        catch
        {
            // Other failures, such as access denied, read as no lock, so they never block work.
            return false;
        }
    }

    /// <summary>
    /// Reasons are capped at 120 characters plus "...". For example, a 200-character line becomes
    /// 123 characters.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 120 ? text : text[..120] + "...";
}
