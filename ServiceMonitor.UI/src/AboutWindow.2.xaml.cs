/*
 * Shows what is installed where: site name, machine, UI and service versions, install time and
 * folders, with a warning when the service executable is missing or its version differs from the
 * UI. Load runs once after InitializeComponent, fills the named text blocks and keeps a plain-text
 * copy of the same facts in _details, which the copy button later puts on the clipboard.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;

using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;
using SystemColors = System.Windows.SystemColors;
using TextBlock = System.Windows.Controls.TextBlock;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;

using ServiceMonitor.Core;
using ServiceMonitor.Core.Models;

namespace ServiceMonitor.UI;

/// <summary>
/// Answers "what is this?" without making anyone dig. Every support call
/// starts with "which version are you on?", so this window puts the answer
/// on screen and has a button that copies the whole block.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Report built at the end of Load; Copy sends this stored text, so its Reported time is when
    /// the window opened, not when the button was pressed.
    /// </summary>
    private string _details = string.Empty;

    public AboutWindow()
    {
        InitializeComponent();
        Load();
    }

    private void Load()
    {
        var config = ConfigStore.Load();

        string uiVersion = AppVersion.Running;
        string serviceExe = MonitorServiceManager.ServiceExePath;
        // Null when no version can be read from the service executable; the text block, the
        // mismatch check and the report each fall back on that null.
        string? serviceVersion = AppVersion.OfFile(serviceExe);
        DateTime? installedOn = AppVersion.FileDate(serviceExe);

        VersionText.Text = "Version " + uiVersion;

        // When SiteName is blank the displayed effective name gets a hint that it should be set in
        // Settings; a configured name is shown bare.
        SiteText.Text = config.EffectiveSiteName +
                        (string.IsNullOrWhiteSpace(config.SiteName)
                            ? "  (from machine name — set one in Settings)"
                            : string.Empty);

        MachineText.Text = Environment.MachineName;
        UiVersionText.Text = uiVersion;
        ServiceVersionText.Text = serviceVersion ?? "not found next to the UI";
        InstalledText.Text = installedOn.HasValue
            ? installedOn.Value.ToString("yyyy-MM-dd HH:mm")
            : "unknown";

        InstallDirText.Text = AppVersion.InstallDirectory;
        DataDirText.Text = ConfigStore.DataDirectory;

        // Three outcomes matter: false shows the mismatch warning, null with no service version
        // shows the missing-executable warning, and null with a service version found leaves the
        // panel as it was.
        bool? match = AppVersion.UiAndServiceMatch(uiVersion, serviceVersion);

        if (match == false)
        {
            MismatchPanel.Visibility = Visibility.Visible;
            MismatchText.Text =
                $"The UI ({uiVersion}) and the monitor service ({serviceVersion}) are different versions. " +
                "An upgrade probably did not finish. Re-run Upgrade-Service.bat from the new version folder.";
        }
        else if (match is null && serviceVersion is null)
        {
            MismatchPanel.Visibility = Visibility.Visible;
            MismatchText.Text =
                "ServiceMonitor.Service.exe was not found next to the UI:\n" + serviceExe +
                "\nThe UI and the service must be deployed in the same folder.";
        }

        // Takes the same values as the text blocks, so the copied report matches what the window
        // shows.
        _details = BuildDetails(uiVersion, serviceVersion, installedOn, config.EffectiveSiteName,
                                serviceExe);
    }

    private static string BuildDetails(string uiVersion, string? serviceVersion,
                                       DateTime? installedOn, string siteName, string serviceExe)
    {
        var s = new StringBuilder();

        s.AppendLine("PRIROBEX Service Monitor");
        s.AppendLine($"Site name       : {siteName}");
        s.AppendLine($"Machine         : {Environment.MachineName}");
        s.AppendLine($"UI version      : {uiVersion}");
        s.AppendLine($"Service version : {serviceVersion ?? "not found"}");
        s.AppendLine($"Installed       : {installedOn?.ToString("yyyy-MM-dd HH:mm") ?? "unknown"}");
        s.AppendLine($"Program folder  : {AppVersion.InstallDirectory}");
        s.AppendLine($"Service exe     : {serviceExe}");
        s.AppendLine($"Data folder     : {ConfigStore.DataDirectory}");
        s.AppendLine($"Windows         : {Environment.OSVersion.VersionString}");
        s.AppendLine($"Reported        : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

        return s.ToString();
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard; the failure is
            // shown as a warning rather than left unhandled.
            Clipboard.SetText(_details);
            CopyConfirmText.Text = "Copied.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not copy to the clipboard",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creates the folder first so the shell has something to open; this does nothing if it
            // already exists.
            Directory.CreateDirectory(ConfigStore.DataDirectory);
            // UseShellExecute lets the shell open a folder path in Explorer; without it
            // Process.Start would try to run the path as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                ConfigStore.DataDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open the data folder",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
