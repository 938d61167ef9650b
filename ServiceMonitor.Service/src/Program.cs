using System.ServiceProcess;
using ServiceMonitor.Core;
using ServiceMonitor.Service;

var engine = new MonitorEngine(new SystemClock(), new ScmServiceControl(), new ScmCrashEvents(),
    new StopEvidenceCollector(), new MaintenanceHold(), new ServiceEventLog(), new EmailSender());

// Started by the Service Control Manager: run as the Windows service; anywhere else: a console program.
if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
{
    ServiceBase.Run(new MonitorWindowsService(engine));
    return;
}

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
await engine.RunAsync(stop.Token);

/// <summary>The Windows service that runs the monitor's poll loop.</summary>
internal sealed class MonitorWindowsService : ServiceBase
{
    private readonly MonitorEngine _engine;
    private readonly CancellationTokenSource _stop = new();
    private Task? _run;

    public MonitorWindowsService(MonitorEngine engine)
    {
        _engine = engine;
        ServiceName = ProductInfo.ServiceName;
    }

    protected override void OnStart(string[] args) => _run = Task.Run(() => _engine.RunAsync(_stop.Token));

    protected override void OnStop()
    {
        _stop.Cancel();
        _run?.Wait(TimeSpan.FromSeconds(30));
    }
}
