/*
 * The constructor binds the two grids to observable collections and calls Reload, which reads the
 * records for the chosen period into _loaded. ApplyFilters then rebuilds the summary and event
 * collections from that in-memory list. Changing the period reads the log again, while the text
 * filter and the failure toggle only filter the list again. The copy button writes the current
 * summary rows as a pipe-separated table under a header giving site, machine and period, and the
 * folder button creates and opens the log directory.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using ServiceMonitor.Core;

namespace ServiceMonitor.UI;

/// <summary>
/// Browses the service's crash and recovery event log, and shows each service's history over the chosen period as a per-service summary table.
///
/// Everything here is read from <see cref="ServiceEventHistory.Load"/>.
/// </summary>
public partial class HistoryWindow : Window
{
    /// <summary>
    /// Set once as ItemsSource, so updates are made with Clear and Add on these same instances
    /// rather than by replacing them.
    /// </summary>
    readonly ObservableCollection<ServiceHistorySummary> _summaries = new();
    readonly ObservableCollection<ServiceEventRecord> _events = new();
    /// <summary>
    /// Starts empty so filtering has a valid list before any load. A failed reload leaves the
    /// previous contents in place.
    /// </summary>
    IReadOnlyList<ServiceEventRecord> _loaded = Array.Empty<ServiceEventRecord>();

    public HistoryWindow()
    {
        InitializeComponent();

        SummaryGrid.ItemsSource = _summaries;
        EventsGrid.ItemsSource = _events;

        SiteText.Text = ConfigStore.Load().EffectiveSiteName;

        // Runs after binding so the first results land in the collections the grids already show.
        Reload();
    }

    int SelectedDays
    {
        get
        {
            // The period is the selected item's Tag read as a day count. With no selection or a
            // non-numeric Tag it falls back to 7, and 0 means no lower bound.
            if (PeriodBox.SelectedItem is ComboBoxItem item && item.Tag is string tag && int.TryParse(tag, out var days))
            {
                return days;
            }

            return 7;
        }
    }

    void Reload()
    {
        try
        {
            var days = SelectedDays;
            // For example, 30 gives a cutoff exactly 30 days before the current time, while 0
            // passes DateTime.MinValue so every kept record is loaded.
            var since = days == 0 ? DateTime.MinValue : DateTime.Now.AddDays(-days);

            _loaded = ServiceEventHistory.Load(since);

            ApplyFilters();

            // If this file is missing, the status explains that no log exists yet instead of
            // showing a count.
            var path = Path.Combine(ServiceEventLog.DefaultDirectory, "service-events.log");
            StatusText.Text = File.Exists(path)
                ? $"{_loaded.Count} event(s) in the selected period. Log: {path}"
                : "No event log yet at " + path + ". It is created the first time a monitored service stops or crashes.";
        }
        catch (Exception ex)
        {
            // ApplyFilters is skipped on failure, so both grids keep whatever they last showed.
            StatusText.Text = "Could not read the event log: " + ex.Message;
        }
    }

    /// <summary>
    /// Applies the text filter and the failure-events-only toggle, then rebuilds both tables from whatever survives.
    /// Filtering never re-reads the log.
    /// </summary>
    void ApplyFilters()
    {
        var filter = FilterBox.Text.Trim();
        var problemsOnly = ProblemsOnlyCheck.IsChecked == true;

        // Matching is a case-insensitive substring test on the service name, and a filter that is
        // empty after trimming matches every record.
        IEnumerable<ServiceEventRecord> visible = _loaded.Where(record =>
            (filter.Length == 0 || record.ServiceName.Contains(filter, StringComparison.OrdinalIgnoreCase))
            && (!problemsOnly || IsProblem(record.Kind)));

        // The summary applies only the text filter, not the failure-events-only toggle.
        IEnumerable<ServiceEventRecord> forSummary = _loaded.Where(record =>
            filter.Length == 0 || record.ServiceName.Contains(filter, StringComparison.OrdinalIgnoreCase));

        _summaries.Clear();
        // Summarise gets the current time as its reference point.
        foreach (var summary in ServiceEventHistory.Summarise(forSummary, DateTime.Now))
        {
            _summaries.Add(summary);
        }

        _events.Clear();
        // Newest events first.
        foreach (var record in visible.OrderByDescending(r => r.Timestamp))
        {
            _events.Add(record);
        }
    }

    /// <summary>The events that mean something went wrong.</summary>
    static bool IsProblem(ServiceEventKind kind) => kind is
        ServiceEventKind.Crashed or
        ServiceEventKind.RestartFailed or
        ServiceEventKind.AwaitingIntervention;

    void RefreshButton_Click(object sender, RoutedEventArgs e) => Reload();

    void PeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Fires while the window is still building, before the grids are bound.
        if (!IsLoaded)
        {
            return;
        }

        Reload();
    }

    void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Same guard as the period box. Text set during construction is ignored, and the
        // constructor's Reload applies the filter anyway.
        if (!IsLoaded)
        {
            return;
        }

        ApplyFilters();
    }

    void ProblemsOnlyCheck_Click(object sender, RoutedEventArgs e) => ApplyFilters();

    void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        var sb = new StringBuilder();
        sb.AppendLine("PRIROBEX Service Monitor — crash history");
        sb.AppendLine($"Site    : {SiteText.Text}");
        sb.AppendLine($"Machine : {Environment.MachineName}");
        // 0 is worded as everything kept, in line with the MinValue cutoff in Reload.
        sb.AppendLine($"Period  : {(SelectedDays == 0 ? "everything kept" : $"last {SelectedDays} day(s)")}");
        sb.AppendLine($"Taken   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();

        if (_summaries.Count == 0)
        {
            sb.AppendLine("No events recorded in this period.");
        }
        else
        {
            // The column order here must stay in step with the row format below.
            sb.AppendLine("Service | State now | Crashes 24h | 7d | 30d | Restarts | Failed | Needed attention | Outages | Total down | Longest | Down now | Last crash | Assessment");

            foreach (var summary in _summaries)
            {
                sb.AppendLine($"{summary.ServiceName} | {summary.Health} | {summary.Crashes24h} | {summary.Crashes7d} | {summary.Crashes30d} | {summary.Restarts} | {summary.FailedRestarts} | {summary.TimesNeedingAttention} | {summary.Outages} | {summary.TotalDowntimeText} | {summary.LongestOutageText} | {summary.CurrentlyDownText} | {summary.LastCrashText} | {summary.Assessment}");

                // A stop cause goes on its own indented line under its row, so the table columns
                // stay fixed.
                if (!string.IsNullOrWhiteSpace(summary.LastStopCause))
                {
                    sb.AppendLine($"    last stop attributed to: {summary.LastStopCause}");
                }
            }
        }

        try
        {
            Clipboard.SetText(sb.ToString());
            StatusText.Text = "Summary copied to the clipboard.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not copy to the clipboard", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The log folder may not exist before the first event is written, so it is created
            // before the shell opens it.
            Installation.EnsureFolder(ServiceEventLog.DefaultDirectory);
            Process.Start(new ProcessStartInfo(ServiceEventLog.DefaultDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open the log folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
