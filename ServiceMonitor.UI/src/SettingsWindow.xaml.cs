/*
 * Edits the SMTP alert settings and the site name kept by ConfigStore, and can delete the
 * deployment seed file. LoadSettings copies the saved values into the controls. BuildSettings
 * reads them back into a new SmtpSettings, and both Save and Test use it, so both apply the same
 * port check and the same IsConfigured rule. The password box is never filled from config; leaving
 * it empty keeps the encrypted password that was loaded.
 */
using System.Windows;
using ServiceMonitor.Core;
using ServiceMonitor.Core.Models;

namespace ServiceMonitor.UI;

public partial class SettingsWindow : Window
{
    // Kept so that saving without retyping the password does not wipe it out.
    private string? _existingEncryptedPassword;

    public SettingsWindow()
    {
        InitializeComponent();
        LoadSettings();
    }

    private void LoadSettings()
    {
        var config = ConfigStore.Load();
        // A config with no SMTP section fills the form with SmtpSettings defaults.
        var smtp = config.Smtp ?? new SmtpSettings();

        _existingEncryptedPassword = smtp.EncryptedPassword;
        SiteNameBox.Text = config.SiteName ?? string.Empty;
        SiteNameHintText.Text = "Identifies this site in alert emails and in the Crash History window. " +
                                "Leave blank to use the machine name (" + Environment.MachineName + ").";
        HostBox.Text = smtp.Host;
        PortBox.Text = smtp.Port.ToString();
        // This relies on the combo items being in the same order as the SmtpSecurityMode values.
        SecurityBox.SelectedIndex = (int)smtp.Security;
        UsernameBox.Text = smtp.Username ?? string.Empty;
        FromBox.Text = smtp.FromAddress;
        ToBox.Text = smtp.ToAddresses;

        // The seed note is only shown while the seed file exists.
        SeedNotePanel.Visibility = File.Exists(ConfigStore.SeedPath)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void DeleteSeedButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Delete the deployment seed file?\n\n" + ConfigStore.SeedPath +
                "\n\nYour saved SMTP settings are unaffected — this only removes the rollout template.",
                "Delete seed file", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // Answering No or closing the prompt leaves the file in place.
            return;
        }

        try
        {
            // The existence check covers a file that was removed after the window opened.
            if (File.Exists(ConfigStore.SeedPath)) File.Delete(ConfigStore.SeedPath);
            SeedNotePanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not delete seed file", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private SmtpSettings? BuildSettings()
    {
        // Example: "587" passes, while "0", "70000" or "abc" show the warning and make the method
        // return null.
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 1 or > 65535)
        {
            MessageBox.Show(this, "Port must be a number between 1 and 65535.", "Invalid port", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        return new SmtpSettings
        {
            Host = HostBox.Text.Trim(),
            Port = port,
            Security = (SmtpSecurityMode)Math.Max(SecurityBox.SelectedIndex, 0),
            Username = string.IsNullOrWhiteSpace(UsernameBox.Text) ? null : UsernameBox.Text.Trim(),
            EncryptedPassword = PasswordBox.Password.Length > 0
                ? CredentialProtector.Protect(PasswordBox.Password)
                : _existingEncryptedPassword,
            FromAddress = FromBox.Text.Trim(),
            ToAddresses = ToBox.Text.Trim(),
        };
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var smtp = BuildSettings();
        if (smtp is null) return;
        if (!smtp.IsConfigured)
        {
            MessageBox.Show(this, "Host, from address and at least one to address are required.", "Incomplete settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var config = ConfigStore.Load();
        config.Smtp = smtp;
        // A blank site name is saved as null, and the hint text says the machine name is used
        // instead.
        config.SiteName = string.IsNullOrWhiteSpace(SiteNameBox.Text) ? null : SiteNameBox.Text.Trim();
        ConfigStore.Save(config);
        // Setting DialogResult closes the dialog and reports success to the caller.
        DialogResult = true;
    }

    private void TestButton_Click(object sender, RoutedEventArgs e)
    {
        var smtp = BuildSettings();
        if (smtp is null) return;
        if (!smtp.IsConfigured)
        {
            MessageBox.Show(this, "Host, from address and at least one to address are required before testing.", "Incomplete settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The test uses the unsaved form values; nothing is written to config.
        TestResultText.Text = string.Empty;
        var dlg = new TestEmailWindow(smtp,
            "[Service Monitor] Test email from " + Environment.MachineName,
            "This is a test email from the PRIROBEX Service Monitor configuration UI. If you can read this, the SMTP settings are working.")
        {
            Owner = this,
        };
        dlg.ShowDialog();
    }
}
