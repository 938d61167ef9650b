// Stand-in for the Windows Service Control Manager, which these machines do not have. It runs the
// monitor service's own engine and poll loop with every real class except IServiceControl and
// ICrashDetector, which read a folder: one file per service, named as the service, whose first
// line is "running" or "stopped <exit code>" and whose optional second line is the executable's
// version. A stop with a non-zero exit code is what the SCM would log as 7031.
using System.ServiceProcess;
using ServiceMonitor.Core;
using ServiceMonitor.Service;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: ScmStandIn <data folder> <services folder>");
    return 1;
}

ConfigStore.DataDirectory = Path.GetFullPath(args[0]);
var scm = new FolderServiceControl(Path.GetFullPath(args[1]));
var engine = new MonitorEngine(new SystemClock(), scm, scm, new StopEvidenceCollector(), new MaintenanceHold(),
    new ServiceEventLog(), new EmailSender());

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
await engine.RunAsync(stop.Token);
return 0;

/// <summary>Services as files in a folder (stand-in for the Service Control Manager).</summary>
internal sealed class FolderServiceControl(string folder) : IServiceControl, ICrashDetector
{
    private string PathOf(string serviceName) => Path.Combine(folder, serviceName);

    private string[]? Read(string serviceName) =>
        File.Exists(PathOf(serviceName)) ? File.ReadAllLines(PathOf(serviceName)) : null;

    public ServiceQuery Query(string serviceName)
    {
        if (Read(serviceName) is not { Length: > 0 } lines)
            return new ServiceQuery(null, 0, serviceName);

        var words = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words[0] == "running"
            ? new ServiceQuery(ServiceControllerStatus.Running, 0, serviceName)
            : new ServiceQuery(ServiceControllerStatus.Stopped, words.Length > 1 ? int.Parse(words[1]) : 0, serviceName);
    }

    public bool TryStart(string serviceName)
    {
        if (Read(serviceName) is not { } lines)
            return false;

        File.WriteAllLines(PathOf(serviceName), ["running", .. lines.Skip(1)]);
        return true;
    }

    public ServiceExecutable DescribeExecutable(string serviceName) =>
        new(PathOf(serviceName), Read(serviceName) is { Length: > 1 } lines ? lines[1].Trim() : string.Empty);

    public ScmCrashRecord? FindCrash(string displayName, string serviceName, DateTime afterUtc)
    {
        var query = Query(serviceName);
        var stoppedAt = File.GetLastWriteTimeUtc(PathOf(serviceName));
        return query.Status == ServiceControllerStatus.Stopped && query.ExitCode != 0 && stoppedAt >= afterUtc
            ? new ScmCrashRecord(stoppedAt, 7031)
            : null;
    }
}
