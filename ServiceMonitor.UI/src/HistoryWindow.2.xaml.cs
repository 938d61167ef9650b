/*
 * Shows the recorded service events for a chosen period as a per-service summary table and a
 * newest-first event list, and can copy the summary as text. Reload turns the period choice into a
 * start time, loads the records into _loaded and reports whether the log file exists. ApplyFilters
 * then rebuilds both bound collections from _loaded without reading the file again. Changing the
 * period reloads, while typing in the filter box or toggling problems-only only refilters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Clipboard = System.Windows.Clipboard;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

using ServiceMonitor.Core;

namespace ServiceMonitor.UI;

/// <summary>
/// The crash/restart history of the monitored services: how often each one
/// stopped, crashed or was restarted, and for how long it was down — all
/// answered from one file.
/// </summary>
public partial class HistoryWindow : Window
{
    /// <summary>
    /// Bound to the grids once; cleared and refilled rather than replaced, so the bindings stay
    /// valid.
    /// </summary>
    private readonly ObservableCollection<ServiceHistorySummary> _summaries = new();
    private readonly ObservableCollection<ServiceEventRecord> _events = new();
    /// <summary>
    /// Records for the selected period as last loaded; every filter works on this copy.
    /// </summary>
    private IReadOnlyList<ServiceEventRecord> _loaded = Array.Empty<ServiceEventRecord>();

    public HistoryWindow()
    {
        InitializeComponent();

        SummaryGrid.ItemsSource = _summaries;
        EventsGrid.ItemsSource = _events;
        SiteText.Text = ConfigStore.Load().EffectiveSiteName;

        Reload();
    }

    /// <summary>
    /// Reads the day count from the selected item's string Tag: a Tag of "30" gives 30, and no
    /// selection, another item type or a non-numeric Tag falls back to 7.
    /// </summary>
    private int SelectedDays
    {
        get
        {
            if (PeriodBox.SelectedItem is ComboBoxItem { Tag: string tag } &&
                int.TryParse(tag, out int days))
            {
                return days;
            }

            return 7;
        }
    }

    private void Reload()
    {
        try
        {
            int days = SelectedDays;
            // Zero means no lower bound, so MinValue keeps every record; otherwise 7 days gives a
            // start time exactly seven days before now.
            DateTime since = days == 0 ? DateTime.MinValue : DateTime.Now.AddDays(-days);

            _loaded = ServiceEventHistory.Load(since);
            ApplyFilters();

            string logFile = System.IO.Path.Combine(ServiceEventLog.DefaultDirectory, "service-events.log");
            StatusText.Text = File.Exists(logFile)
                ? $"{_loaded.Count} event(s) in the selected period. Log: {logFile}"
                : $"No event log yet at {logFile}. It is created the first time a monitored service stops or crashes.";
        }
        catch (Exception ex)
        {
            // A failure in Load leaves _loaded and both grids showing the previous period.
            StatusText.Text = "Could not read the event log: " + ex.Message;
        }
    }

    private void ApplyFilters()
    {
        string filter = FilterBox.Text.Trim();
        bool problemsOnly = ProblemsOnlyCheck.IsChecked == true;

        // Deferred query over the name filter, matched case-insensitively anywhere in the name,
        // plus the problems-only kind check; it is enumerated once when the event list is
        // refilled.
        var shown = _loaded.Where(record =>
            (filter.Length == 0 || record.ServiceName.Contains(filter, StringComparison.OrdinalIgnoreCase)) &&
            (!problemsOnly || IsProblem(record.Kind)));

        // Summaries computed over the name filter only, so a filtered service gives
        // its whole story even when the problems toggle would hide a routine stop.
        var forSummary = _loaded.Where(record =>
            filter.Length == 0 || record.ServiceName.Contains(filter, StringComparison.OrdinalIgnoreCase));

        _summaries.Clear();
        foreach (var summary in ServiceEventHistory.Summarise(forSummary, DateTime.Now))
        {
            _summaries.Add(summary);
        }

        _events.Clear();
        foreach (var record in shown.OrderByDescending(r => r.Timestamp))
        {
            _events.Add(record);
        }
    }

    /// <summary>
    /// Kinds counted as problems for the toggle; any kind not listed here is hidden when
    /// problems-only is on.
    /// </summary>
    private static bool IsProblem(ServiceEventKind kind) => kind is
        ServiceEventKind.Stopped or
        ServiceEventKind.Crashed or
        ServiceEventKind.WentMissing or
        ServiceEventKind.RestartFailed or
        ServiceEventKind.RestartEscalated or
        ServiceEventKind.ProtectionTriggered or
        ServiceEventKind.ProtectionAbandoned;

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => Reload();

    private void PeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change while InitializeComponent is still setting up the window; the
        // constructor calls Reload itself, so these early events are skipped.
        if (!IsLoaded) return;
        Reload();
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Same guard as the period box: the filter text can change before the window has loaded
        // and before the grids are bound.
        if (!IsLoaded) return;
        ApplyFilters();
    }

    private void ProblemsOnlyCheck_Click(object sender, RoutedEventArgs e) => ApplyFilters();

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        var s = new StringBuilder();
        s.AppendLine("PRIROBEX Service Monitor — crash history");
        s.AppendLine($"Site    : {SiteText.Text}");
        s.AppendLine($"Machine : {Environment.MachineName}");
        s.AppendLine($"Period  : {(SelectedDays == 0 ? "everything kept" : $"last {SelectedDays} day(s)")}");
        s.AppendLine($"Taken   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        s.AppendLine();

        // Summaries here reflect the name filter but not the problems-only toggle, matching the
        // table on screen.
        if (_summaries.Count == 0)
        {
            s.AppendLine("No events recorded in this period.");
        }
        else
        {
            s.AppendLine("Service | Crashes 24h | 7d | 30d | Restarts | Failed | Needed attention | Outages | Total down | Longest | Down now | Last crash | Assessment");
            foreach (var summary in _summaries)
            {
                // One pipe-separated row per service in the column order of the header above; the
                // down-time values use the summary's own text forms.
                s.AppendLine($"{summary.ServiceName} | {summary.Crashes24h} | {summary.Crashes7d} | {summary.Crashes30d} | {summary.Restarts} | {summary.FailedRestarts} | {summary.TimesNeedingAttention} | {summary.Outages} | {summary.TotalDowntimeText} | {summary.LongestOutageText} | {summary.CurrentlyDownText} | {summary.LastCrashText} | {summary.Assessment}");

                if (!string.IsNullOrWhiteSpace(summary.LastStopCause))
                {
                    s.AppendLine($"    last stop attributed to: {summary.LastStopCause}");
                }
            }
        }

        try
        {
            Clipboard.SetText(s.ToString());
            StatusText.Text = "Summary copied to the clipboard.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not copy to the clipboard",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creates the log folder first so it can be opened even before any event has been
            // written.
            Directory.CreateDirectory(ServiceEventLog.DefaultDirectory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                ServiceEventLog.DefaultDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open the log folder",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
