/*
 * Drives MonitorEngine one poll at a time against a Machine object whose settable properties play
 * the service, its clock, crash records, stop evidence and maintenance hold. Each step moves the
 * clock forward and then polls, so every delay in the restart ladder, reminders and holds is
 * reached exactly. Results are read from the in-memory ServiceState and from what the engine
 * writes: the event history, the persisted state and emails to a local SMTP server. StopAndVerify
 * captures the two-poll sequence that every stop goes through before the engine decides its cause.
 */
using System.ServiceProcess;
using ServiceMonitor.Core;
using ServiceMonitor.Core.Models;
using ServiceMonitor.Service;

namespace ServiceMonitor.Tests;

public class EngineTests : TempDataFolder
{
    /// <summary>One monitored service and the machine around it, under the test's control.</summary>
    private sealed class Machine : IClock, IServiceControl, ICrashDetector, IStopEvidenceCollector, IMaintenanceHold
    {
        public DateTimeOffset UtcNow { get; set; } = new(2026, 6, 1, 8, 0, 0, TimeSpan.Zero);
        public DateTimeOffset LastBootUtc { get; set; } = new(2026, 6, 1, 7, 0, 0, TimeSpan.Zero);
        public ServiceControllerStatus Status { get; set; } = ServiceControllerStatus.Running;
        public int ExitCode { get; set; }
        public bool Startable { get; set; } = true;
        public int Starts { get; private set; }
        public string Version { get; set; } = "1.0";
        public ScmCrashRecord? Crash { get; set; }
        public List<StopEvidence> Evidence { get; } = [];
        public HoldStatus Hold { get; set; } = HoldStatus.None;

        public ServiceQuery Query(string serviceName) => new(Status, ExitCode, "Print Spooler");

        /// <summary>
        /// Every attempt is counted, even failing ones, so Starts shows whether the engine tried a
        /// restart. When Startable is false the status stays Stopped and the restart fails.
        /// </summary>
        public bool TryStart(string serviceName)
        {
            Starts++;
            if (Startable)
                Status = ServiceControllerStatus.Running;
            return Startable;
        }

        public ServiceExecutable DescribeExecutable(string serviceName) => new("/svc/spoolsv.exe", Version);

        /// <summary>
        /// A crash record counts only when its time is at or after the floor the engine passes.
        /// This is how a record already used for one stop is ignored for the next one.
        /// </summary>
        public ScmCrashRecord? FindCrash(string displayName, string serviceName, DateTime afterUtc) =>
            Crash is { } crash && crash.TimeUtc >= afterUtc ? crash : null;

        /// <summary>
        /// All arguments are ignored and the same list comes back every time, so a test changes
        /// what the engine sees by adding to Evidence.
        /// </summary>
        public IReadOnlyList<StopEvidence> Collect(string serviceDisplayName, string serviceName, string executableFileName,
            DateTime fromUtc, DateTime toUtc, DateTime? crashFloorUtc) => Evidence;

        public HoldStatus Check() => Hold;

        public void Stop(int exitCode)
        {
            Status = ServiceControllerStatus.Stopped;
            ExitCode = exitCode;
        }
    }

    private readonly Machine _machine = new();
    private readonly AppConfig _config = new() { SiteName = "Plant 4", MonitoredServices = ["Spooler"] };
    private readonly MonitorEngine _engine;

    public EngineTests()
    {
        // The one Machine is passed for all five interfaces, so the clock, status, crash lookup,
        // evidence and hold all stay consistent.
        _engine = new MonitorEngine(_machine, _machine, _machine, _machine, _machine, new ServiceEventLog(), new EmailSender());
    }

    private ServiceState Spooler => _engine.State.GetOrAdd("Spooler");

    /// <summary>
    /// The clock moves before the poll, so the engine sees the whole wait as already elapsed when
    /// it compares against due times.
    /// </summary>
    private async Task PollAfter(TimeSpan wait)
    {
        _machine.UtcNow += wait;
        await _engine.PollAsync(_config);
    }

    /// <summary>Stops the service and polls until the stop is decided.</summary>
    private async Task StopAndVerify(int exitCode)
    {
        _machine.Stop(exitCode);
        await PollAfter(TimeSpan.FromSeconds(5));
        Assert.Equal(ServiceMonitorStatus.CheckingStop, Spooler.Status);
        await PollAfter(TimeSpan.FromSeconds(_config.StopVerifySeconds));
    }

    /// <summary>
    /// Loads the whole history from DateTime.MinValue and reduces each record to "service kind" for
    /// comparing sequences.
    /// </summary>
    private List<string> Events() =>
        ServiceEventHistory.Load(DateTime.MinValue).Select(r => $"{r.ServiceName} {r.Kind}").ToList();

    [Fact]
    public async Task Crashes_climb_the_restart_ladder_to_awaiting_intervention()
    {
        // The first poll records the monitor's Heartbeat, which is the first event expected below.
        await PollAfter(TimeSpan.Zero);

        await StopAndVerify(exitCode: 1);
        // The first crash schedules a restart 10 seconds after the stop is decided.
        Assert.Equal(ServiceMonitorStatus.RestartPending, Spooler.Status);
        Assert.Equal(_machine.UtcNow.AddSeconds(10), Spooler.PendingRestartUtc);
        await PollAfter(TimeSpan.FromSeconds(10));
        Assert.Equal(ServiceMonitorStatus.Restarted, Spooler.Status);
        await PollAfter(TimeSpan.FromSeconds(5));
        Assert.Equal(ServiceMonitorStatus.Ok, Spooler.Status);

        await StopAndVerify(exitCode: 1);
        Assert.Equal("restart in 20 minutes (second crash within 60 minutes)", Spooler.LastMessage);
        // At 19 of the 20 minutes only the first restart has happened, so the second one is still
        // waiting for its due time.
        await PollAfter(TimeSpan.FromMinutes(19));
        Assert.Equal(1, _machine.Starts);
        await PollAfter(TimeSpan.FromMinutes(1));
        await PollAfter(TimeSpan.FromSeconds(5));

        // The third crash within the window is not restarted at all; the service waits for someone
        // to act.
        await StopAndVerify(exitCode: 1);
        Assert.Equal(ServiceMonitorStatus.AwaitingIntervention, Spooler.Status);
        await PollAfter(TimeSpan.FromHours(1));
        // An hour later Starts is still 2, which shows AwaitingIntervention never retries. That
        // poll also adds the second Heartbeat.
        Assert.Equal(2, _machine.Starts);
        Assert.Equal(3, Spooler.CrashCount);

        string[] crash = ["Spooler StopCause", "Spooler Crashed", "Spooler RestartScheduled", "Spooler Restarted", "Spooler Started"];
        Assert.Equal(
            ["(monitor) Heartbeat", .. crash, .. crash, "Spooler StopCause", "Spooler Crashed", "Spooler AwaitingIntervention", "(monitor) Heartbeat"],
            Events());
        // The status is also persisted, so reloading the state from ConfigStore gives
        // AwaitingIntervention.
        Assert.Equal(ServiceMonitorStatus.AwaitingIntervention, ConfigStore.LoadState().GetOrAdd("Spooler").Status);

        // A crash outside the window starts the ladder again; the service came back by other hands.
        _machine.Status = ServiceControllerStatus.Running;
        // A running status the engine did not cause is recorded as StartedExternally followed by
        // Started. More than an hour has now passed since the earlier crashes, so the next crash
        // is treated as a first crash again.
        await PollAfter(TimeSpan.FromMinutes(1));
        Assert.Equal(["Spooler StartedExternally", "Spooler Started"], Events()[^2..]);
        await StopAndVerify(exitCode: 1);
        Assert.Equal(ServiceMonitorStatus.RestartPending, Spooler.Status);
    }

    [Fact]
    public async Task A_clean_stop_is_attributed_and_reminded_and_an_old_crash_record_does_not_count_again()
    {
        _config.StillStoppedReminderMinutes = 30;
        await PollAfter(TimeSpan.Zero);

        // Exit code 0, but the SCM recorded a crash: that is a crash.
        _machine.Crash = new ScmCrashRecord(_machine.UtcNow.UtcDateTime.AddSeconds(3), 7031);
        await StopAndVerify(exitCode: 0);
        Assert.Equal(ServiceMonitorStatus.RestartPending, Spooler.Status);
        Assert.StartsWith("Service Control Manager 7031", ServiceEventHistory.Load(DateTime.MinValue).Single(r => r.Kind == ServiceEventKind.Crashed).Message);
        await PollAfter(TimeSpan.FromSeconds(10));
        await PollAfter(TimeSpan.FromSeconds(5));

        // The same record again, and someone stopped it.
        _machine.Evidence.Add(new StopEvidence(DateTime.Now, "Service Control Manager 7036", StopCauseKind.UserAction,
            "service entered the stopped state", "CORP\\alice"));
        await StopAndVerify(exitCode: 0);
        Assert.Equal(ServiceMonitorStatus.StoppedByUser, Spooler.Status);
        Assert.Equal("stopped by user CORP\\alice (service entered the stopped state)", Spooler.LastStopCause);

        // Two polls split the 30 minutes so that the reminder is checked both just before and
        // exactly at the interval.
        await PollAfter(TimeSpan.FromMinutes(29));
        await PollAfter(TimeSpan.FromMinutes(1));
        Assert.Equal("still stopped, down for 30 minutes", Spooler.LastMessage);
        await PollAfter(TimeSpan.FromMinutes(29));
        await PollAfter(TimeSpan.FromMinutes(1));
        // Starts stays at 1 from the earlier crash restart, which shows a stop by a user is
        // reminded about but never restarted.
        Assert.Equal(1, _machine.Starts);

        var history = ServiceEventHistory.Load(DateTime.MinValue).Where(r => r.ServiceName == "Spooler").ToList();
        Assert.Equal(
            ["StopCause", "StoppedByUser", "StillStopped", "StillStopped"],
            history.SkipWhile(r => r.Kind != ServiceEventKind.Started).Skip(1).Select(r => r.Kind.ToString()));
        Assert.Equal("still stopped, down for 60 minutes", history[^1].Message);
        // Summarise reduces the history to one entry per service, carrying the most recent stop
        // cause.
        Assert.Equal("stopped by user CORP\\alice (service entered the stopped state)",
            ServiceEventHistory.Summarise(history, DateTime.Now).Single().LastStopCause);
    }

    [Fact]
    public async Task A_due_restart_waits_while_maintenance_is_held()
    {
        await PollAfter(TimeSpan.Zero);
        await StopAndVerify(exitCode: 3);

        // The hold is set after the stop is decided, so it blocks only the restart that is already
        // scheduled.
        _machine.Hold = new HoldStatus(true, "maintenance.hold present (patching)");
        await PollAfter(TimeSpan.FromMinutes(5));
        Assert.Equal(0, _machine.Starts);
        // The restart stays pending and the message names the hold's reason, so it is retried on
        // the next poll.
        Assert.Equal("restart due, waiting: maintenance.hold present (patching)", Spooler.LastMessage);
        Assert.Equal(ServiceMonitorStatus.RestartPending, Spooler.Status);

        _machine.Hold = HoldStatus.None;
        await PollAfter(TimeSpan.FromSeconds(5));
        // The first poll after the hold clears performs the restart.
        Assert.Equal(1, _machine.Starts);
        Assert.Equal(ServiceMonitorStatus.Restarted, Spooler.Status);
    }

    [Fact]
    public async Task Alerts_are_emailed_and_a_failed_send_is_logged()
    {
        using var server = EmailTests.StartServer();
        _config.Smtp = EmailTests.SettingsFor(server.Configuration.Port);
        // Every restart attempt fails, so the crash below ends in AwaitingIntervention and sends a
        // "could not be restarted" alert.
        _machine.Startable = false;
        await PollAfter(TimeSpan.Zero);

        // A version change in the described executable is reported by email as an update, naming
        // the old and new versions.
        _machine.Version = "1.1";
        await PollAfter(TimeSpan.FromSeconds(5));
        await StopAndVerify(exitCode: 1);
        await PollAfter(TimeSpan.FromSeconds(10));
        Assert.Equal(ServiceMonitorStatus.AwaitingIntervention, Spooler.Status);
        // Over these three polls the service stays down, and together they send exactly two "is
        // down" alerts.
        await PollAfter(TimeSpan.FromMinutes(15));
        await PollAfter(TimeSpan.FromMinutes(200));
        await PollAfter(TimeSpan.FromMinutes(40));

        // The test server keeps no order.
        Assert.Equal(
        [
            "[Service Monitor] Plant 4: Spooler could not be restarted",
            "[Service Monitor] Plant 4: Spooler crashed",
            "[Service Monitor] Plant 4: Spooler is down",
            "[Service Monitor] Plant 4: Spooler is down",
            "[Service Monitor] Plant 4: Spooler was updated",
        ], server.ReceivedEmail.Select(m => m.Subject).Order());
        Assert.Contains("spoolsv.exe changed from version 1.0 to 1.1",
            server.ReceivedEmail.Single(m => m.Subject.EndsWith("was updated")).MessageParts[0].BodyData);

        // With the server stopped, the stop alert cannot be delivered. The engine records that
        // failure as the last history event and still completes the stop decision as
        // StoppedByUser.
        server.Stop();
        _machine.Status = ServiceControllerStatus.Running;
        await PollAfter(TimeSpan.FromMinutes(1));
        _machine.Stop(exitCode: 0);
        await PollAfter(TimeSpan.FromSeconds(5));
        await PollAfter(TimeSpan.FromSeconds(10));
        Assert.Equal(ServiceMonitorStatus.StoppedByUser, Spooler.Status);
        Assert.StartsWith("alert email \"[Service Monitor] Plant 4: Spooler was stopped\" was not sent",
            ServiceEventHistory.Load(DateTime.MinValue)[^1].Message);
    }
}
