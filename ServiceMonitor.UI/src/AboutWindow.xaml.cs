/*
 * Load runs once from the constructor. It reads the configuration and the version facts, fills the
 * text blocks, decides whether to show the warning panel, and stores a plain-text report in
 * _details. The copy button puts that stored report on the clipboard as it was when the window
 * opened. The data-folder button creates the folder if needed and opens it through the shell. Both
 * buttons show failures in a warning box instead of letting them escape.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;

using ServiceMonitor.Core;
using ServiceMonitor.Core.Models;

namespace ServiceMonitor.UI;

/// <summary>
/// Shows what is installed: the version, what sits in the program folder and the data folder, and whether the UI and the monitor service agree.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Report text built once at the end of Load and copied as is by CopyButton_Click. It is never
    /// rebuilt, so its values and its Reported time are those from when the window opened.
    /// </summary>
    string _details = string.Empty;

    public AboutWindow()
    {
        InitializeComponent();
        // Load must come after InitializeComponent because it writes into the named XAML elements.
        Load();
    }

    void Load()
    {
        var config = ConfigStore.Load();

        var running = AppVersion.Running;
        var serviceExe = MonitorServiceManager.ServiceExePath;
        // A null result is treated as the service executable being absent. It drives both the "not
        // found" text and the missing-exe warning below.
        var serviceVersion = AppVersion.OfFile(serviceExe);
        var installedOn = AppVersion.FileDate(serviceExe);

        VersionText.Text = "Version " + running;
        // When SiteName is blank, EffectiveSiteName is shown with a hint that it came from the
        // machine name. A configured name is shown alone.
        SiteText.Text = config.EffectiveSiteName + (string.IsNullOrWhiteSpace(config.SiteName) ? "  (from machine name — set one in Settings)" : "");
        MachineText.Text = Environment.MachineName;

        UiVersionText.Text = running;
        ServiceVersionText.Text = serviceVersion ?? "not found next to the UI";
        InstalledText.Text = installedOn?.ToString("yyyy-MM-dd HH:mm") ?? "unknown";
        InstallDirText.Text = AppVersion.InstallDirectory;
        DataDirText.Text = ConfigStore.DataDirectory;

        // match has three states. False shows the version-mismatch warning, and null with no
        // service version shows the missing-exe warning. True, or null while a service version
        // exists, leaves the panel as the XAML sets it.
        var match = AppVersion.UiAndServiceMatch(running, serviceVersion);
        if (match == false)
        {
            MismatchPanel.Visibility = Visibility.Visible;
            MismatchText.Text =
                $"The UI ({running}) and the monitor service ({serviceVersion}) are different versions. " +
                "An upgrade probably did not finish. Re-run Upgrade-Service.bat from the new version folder.";
        }
        else if (match is null && serviceVersion is null)
        {
            MismatchPanel.Visibility = Visibility.Visible;
            MismatchText.Text =
                "ServiceMonitor.Service.exe was not found next to the UI:\n" + serviceExe + "\n" +
                "The UI and the service must be deployed in the same folder.";
        }

        _details = BuildDetails(running, serviceVersion, installedOn, config.EffectiveSiteName, serviceExe);
    }

    /// <summary>
    /// Static and driven by parameters, so the report reuses the values Load already resolved. The
    /// machine name, folders and Windows version are read here directly, and the timestamp records
    /// when the report was built.
    /// </summary>
    static string BuildDetails(string uiVersion, string? serviceVersion, DateTime? installedOn, string siteName, string serviceExe)
    {
        var sb = new StringBuilder();
        sb.AppendLine("PRIROBEX Service Monitor");
        sb.AppendLine($"Site name       : {siteName}");
        sb.AppendLine($"Machine         : {Environment.MachineName}");
        sb.AppendLine($"UI version      : {uiVersion}");
        sb.AppendLine($"Service version : {serviceVersion ?? "not found"}");
        sb.AppendLine($"Installed       : {installedOn?.ToString("yyyy-MM-dd HH:mm") ?? "unknown"}");
        sb.AppendLine($"Program folder  : {AppVersion.InstallDirectory}");
        sb.AppendLine($"Service exe     : {serviceExe}");
        sb.AppendLine($"Data folder     : {ConfigStore.DataDirectory}");
        sb.AppendLine($"Windows         : {Environment.OSVersion.VersionString}");
        sb.AppendLine($"Reported        : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        return sb.ToString();
    }

    void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can fail, for example while another process holds the clipboard, so
            // the catch turns that into a warning instead of an unhandled exception.
            Clipboard.SetText(_details);
            CopyConfirmText.Text = "Copied.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not copy to the clipboard", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Installation.EnsureFolder(ConfigStore.DataDirectory);
            // UseShellExecute = true lets a folder path open in the shell's file browser rather
            // than being started as an executable.
            Process.Start(new ProcessStartInfo(ConfigStore.DataDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open the data folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
