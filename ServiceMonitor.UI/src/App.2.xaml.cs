using System.Windows;

namespace ServiceMonitor.UI;

public partial class App : Application
{
}
