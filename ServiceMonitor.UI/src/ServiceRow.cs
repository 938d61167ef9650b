/*
 * Holds one grid row for the main window: the two names are fixed when the row is created, and the
 * other four properties raise PropertyChanged whenever they are set. That notification is what
 * lets the refresh timer change CurrentStatus, MonitorStatus and LastMessage in place while the
 * grid shows the new values.
 */
using System.ComponentModel;

namespace ServiceMonitor.UI;

public class ServiceRow : INotifyPropertyChanged
{
    public string ServiceName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;

    private bool _isMonitored;
    /// <summary>
    /// The setter raises the event even when the value is unchanged.
    /// </summary>
    public bool IsMonitored { get => _isMonitored; set { _isMonitored = value; OnPropertyChanged(); } }

    private string _currentStatus = string.Empty;
    public string CurrentStatus { get => _currentStatus; set { _currentStatus = value; OnPropertyChanged(); } }

    private string _monitorStatus = string.Empty;
    public string MonitorStatus { get => _monitorStatus; set { _monitorStatus = value; OnPropertyChanged(); } }

    private string _lastMessage = string.Empty;
    public string LastMessage { get => _lastMessage; set { _lastMessage = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the name of the calling property.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
