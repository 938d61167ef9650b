/*
 * Lists every installed Windows service, lets the user tick which ones the monitor should watch,
 * and shows each service's live status next to the monitor's saved per-service status.
 * LoadServices builds the rows from ServiceController.GetServices and the saved config. A
 * five-second DispatcherTimer then calls RefreshStatuses, which changes those rows in place rather
 * than rebuilding them, so ticks that have not been saved survive each tick. Both paths go through
 * ApplyMonitorState, which reads the state loaded from ConfigStore. The lower controls install,
 * start and stop the monitor service itself, and each action ends by re-reading its status to set
 * which buttons are enabled.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ServiceMonitor.Core;
using ServiceMonitor.Core.Models;

namespace ServiceMonitor.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// The grid binding and the filter view both use this collection; the timer changes rows in
    /// place and ServiceRow's change events update the grid.
    /// </summary>
    private readonly ObservableCollection<ServiceRow> _rows = [];
    private readonly DispatcherTimer _refreshTimer;

    public MainWindow()
    {
        InitializeComponent();
        ServicesGrid.ItemsSource = _rows;
        LoadServices();
        UpdateMonitorServiceStatus();

        // Refresh live statuses while the window is open.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // DispatcherTimer raises Tick on the UI thread, so the handler can touch _rows and the
        // controls directly.
        _refreshTimer.Tick += (_, _) =>
        {
            RefreshStatuses();
            UpdateMonitorServiceStatus();
        };
        _refreshTimer.Start();
    }

    private void LoadServices()
    {
        // A case-insensitive set lets configured names that differ only in letter case from the
        // service names still match.
        var configuredNames = new HashSet<string>(ConfigStore.Load().MonitoredServices, StringComparer.OrdinalIgnoreCase);
        // Read the monitor's per-service state (status + last message) so the grid can show it.
        var state = ConfigStore.LoadState();

        // Clearing drops any ticks that have not been saved, because each rebuilt row takes
        // IsMonitored from the saved config again.
        _rows.Clear();
        foreach (var svc in ServiceController.GetServices().OrderBy(s => s.DisplayName))
        {
            // Once the controller's values have been copied into the row as plain strings, the
            // controller is disposed.
            using (svc)
            {
                var row = new ServiceRow
                {
                    ServiceName = svc.ServiceName,
                    DisplayName = svc.DisplayName,
                    IsMonitored = configuredNames.Contains(svc.ServiceName),
                    CurrentStatus = svc.Status.ToString(),
                };
                ApplyMonitorState(row, state);
                _rows.Add(row);
            }
        }
    }

    private void RefreshStatuses()
    {
        var services = ServiceController.GetServices();
        var statusByName = services
            .ToDictionary(s => s.ServiceName, s => s.Status.ToString(), StringComparer.OrdinalIgnoreCase);
        // As in LoadServices, each controller is disposed once its status has been copied.
        foreach (var svc in services)
            svc.Dispose();
        // Re-read the monitor's per-service status on every refresh so the "Monitor status"
        // column stays current without reloading the whole grid.
        var state = ConfigStore.LoadState();

        foreach (var row in _rows)
        {
            // A service that has been uninstalled since the last load stays in the grid and shows
            // "Removed" until LoadServices runs again.
            row.CurrentStatus = statusByName.TryGetValue(row.ServiceName, out var status) ? status : "Removed";
            ApplyMonitorState(row, state);
        }
    }

    // Fills the row's monitor-status/last-message from the persisted state; a monitored service
    // with no state entry yet reads as "Pending".
    private static void ApplyMonitorState(ServiceRow row, MonitorState state)
    {
        // The lookup runs only for ticked rows, so unticking a service blanks its monitor columns
        // on the next refresh even before the change is saved.
        if (row.IsMonitored && state.Services.TryGetValue(row.ServiceName, out var serviceState))
        {
            // For example, a RestartPending entry whose PendingRestartUtc is set shows "Restart
            // at" followed by that time converted to local clock time; any status not listed falls
            // back to its enum name.
            row.MonitorStatus = serviceState.Status switch
            {
                ServiceMonitorStatus.Ok => "OK",
                ServiceMonitorStatus.RestartPending =>
                    serviceState.PendingRestartUtc is { } at ? $"Restart at {at.ToLocalTime():HH:mm:ss}" : "Restart pending",
                ServiceMonitorStatus.Restarted => "Restarted",
                ServiceMonitorStatus.AwaitingIntervention => "NEEDS ATTENTION",
                ServiceMonitorStatus.StoppedByUser => "Stopped by user",
                ServiceMonitorStatus.CheckingStop => "Stopped - checking",
                _ => serviceState.Status.ToString(),
            };
            row.LastMessage = serviceState.LastMessage ?? string.Empty;
        }
        else
        {
            // Example: a ticked service with no state entry shows "Pending", and an unticked one
            // shows blank columns.
            row.MonitorStatus = row.IsMonitored ? "Pending" : string.Empty;
            row.LastMessage = string.Empty;
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var config = ConfigStore.Load();
            // This reads _rows rather than the filtered view, so ticked rows hidden by the filter
            // are still saved.
            config.MonitoredServices = [.. _rows.Where(r => r.IsMonitored).Select(r => r.ServiceName)];
            ConfigStore.Save(config);
            StatusBarText.Text = $"Saved {config.MonitoredServices.Count} monitored service(s) at {DateTime.Now:HH:mm:ss}. " +
                                 "The monitor picks up changes automatically.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        LoadServices();
        UpdateMonitorServiceStatus();
        // Passing null is allowed because the handler ignores its event args; this applies the
        // current filter text again to the reloaded rows.
        FilterBox_TextChanged(sender, null);
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        new SettingsWindow { Owner = this }.ShowDialog();
    }

    private void HistoryButton_Click(object sender, RoutedEventArgs e)
    {
        new HistoryWindow { Owner = this }.ShowDialog();
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs? e)
    {
        var filter = FilterBox.Text.Trim();
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
        // A null filter shows every row; otherwise a row passes on a case-insensitive substring
        // match against either name, so "sql" matches a display name such as "SQL Server".
        view.Filter = string.IsNullOrEmpty(filter)
            ? null
            : item => item is ServiceRow r
                      && (r.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                          || r.ServiceName.Contains(filter, StringComparison.OrdinalIgnoreCase));
    }

    // --- monitor service controls ---

    private void UpdateMonitorServiceStatus()
    {
        // GetStatus returns null when no service with the monitor's name is registered, and that
        // null is what "Not installed" stands for here.
        var status = MonitorServiceManager.GetStatus();
        MonitorServiceStatusText.Text = status?.ToString() ?? "Not installed";
        InstallServiceButton.IsEnabled = status is null;
        // Start is allowed in every installed state except Running, including Stopped, Paused and
        // the pending states.
        StartServiceButton.IsEnabled = status is not null and not ServiceControllerStatus.Running;
        StopServiceButton.IsEnabled = status is ServiceControllerStatus.Running;
    }

    private void InstallServiceButton_Click(object sender, RoutedEventArgs e)
    {
        RunServiceAction("install", () =>
        {
            var report = MonitorServiceManager.Install();
            // Install throws on hard failures, which RunServiceAction reports; this catches
            // reports that succeeded but still carry warning or error lines.
            if (report.Contains("WARNING:") || report.Contains("ERROR:"))
            {
                MessageBox.Show(this, report, "Installed, with warnings", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });
    }

    private void StartServiceButton_Click(object sender, RoutedEventArgs e) =>
        RunServiceAction("start", MonitorServiceManager.Start);

    private void StopServiceButton_Click(object sender, RoutedEventArgs e) =>
        RunServiceAction("stop", MonitorServiceManager.Stop);

    /// <summary>
    /// Runs one monitor-service action, reports success in the status bar or shows the exception
    /// message in a dialog.
    /// </summary>
    private void RunServiceAction(string action, Action work)
    {
        try
        {
            work();
            StatusBarText.Text = $"Monitor service {action} completed.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, $"Could not {action} the monitor service", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The finally block keeps the buttons in line with the real service state even when
            // the action threw.
            UpdateMonitorServiceStatus();
        }
    }
}
