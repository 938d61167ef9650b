using System.ServiceProcess;
using ServiceMonitor.Core;
using ServiceMonitor.Core.Models;

namespace ServiceMonitor.Service;

/// <summary>
/// Watches the configured services: tells a crash from a deliberate stop, restarts crashed
/// services on a ladder, and keeps the event log, state.json and the alert emails current.
/// </summary>
public sealed class MonitorEngine(
    IClock clock,
    IServiceControl services,
    ICrashDetector crashes,
    IStopEvidenceCollector evidence,
    IMaintenanceHold hold,
    ServiceEventLog log,
    EmailSender email)
{
    public MonitorState State { get; } = ConfigStore.LoadState();

    /// <summary>Polls every PollIntervalSeconds, re-reading config.json each time, until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var interval = TimeSpan.FromSeconds(new AppConfig().PollIntervalSeconds);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var config = ConfigStore.Load();
                interval = TimeSpan.FromSeconds(config.PollIntervalSeconds);
                await PollAsync(config, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                log.Write(ServiceEventHistory.MonitorSourceName, ServiceEventKind.Info, "poll failed: " + ex.Message);
            }

            await Task.Delay(interval, cancellationToken).ContinueWith(_ => { }, CancellationToken.None);
        }
    }

    /// <summary>One look at every monitored service, then the heartbeat and state.json.</summary>
    public async Task PollAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        var now = clock.UtcNow;
        foreach (var name in config.MonitoredServices)
        {
            try
            {
                await PollServiceAsync(config, State.GetOrAdd(name), now, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.Write(name, ServiceEventKind.Info, "could not check the service: " + ex.Message);
            }
        }

        if (State.LastHeartbeatUtc is not { } beat || now - beat >= TimeSpan.FromMinutes(config.HeartbeatMinutes))
        {
            log.Write(ServiceEventHistory.MonitorSourceName, ServiceEventKind.Heartbeat,
                $"monitoring {config.MonitoredServices.Count} service(s)");
            State.LastHeartbeatUtc = now;
        }

        ConfigStore.SaveState(State);
    }

    private async Task PollServiceAsync(AppConfig config, ServiceState state, DateTimeOffset now, CancellationToken ct)
    {
        var query = services.Query(state.ServiceName);
        switch (query.Status)
        {
            case null:
                state.LastMessage = "not installed";
                break;
            case ServiceControllerStatus.Running:
                await RunningAsync(config, state, now, ct);
                break;
            case ServiceControllerStatus.Stopped:
                await StoppedAsync(config, state, query, now, ct);
                break;
            // Pending and paused states are left to settle.
        }

        // Any outage other than a deliberate stop: alert after DownAlertMinutes, then repeat.
        if (state.DownSinceUtc is { } downSince && state.Status is not (ServiceMonitorStatus.Ok or ServiceMonitorStatus.StoppedByUser))
        {
            var due = state.DownAlertSentUtc is { } sent
                ? now - sent >= TimeSpan.FromMinutes(config.DownAlertRepeatMinutes)
                : now - downSince >= TimeSpan.FromMinutes(config.DownAlertMinutes);
            if (due)
            {
                state.DownAlertSentUtc = now;
                await AlertAsync(config, state.ServiceName, "is down",
                    $"{state.ServiceName} has been down for {Minutes(now - downSince)} minutes. Last: {state.LastMessage}", ct);
            }
        }

        state.LastUpdatedUtc = now;
    }

    private async Task RunningAsync(AppConfig config, ServiceState state, DateTimeOffset now, CancellationToken ct)
    {
        if (state.DownSinceUtc is { } downSince)
        {
            if (state.Status == ServiceMonitorStatus.RestartPending)
                Event(state, ServiceEventKind.Recovered, "came back by itself before the scheduled restart");
            else if (state.Status is ServiceMonitorStatus.StoppedByUser or ServiceMonitorStatus.AwaitingIntervention)
                Event(state, ServiceEventKind.StartedExternally, "was started by someone else");

            Event(state, ServiceEventKind.Started, $"back in service after {Minutes(now - downSince)} minutes");
            state.DownSinceUtc = state.StopObservedUtc = state.PendingRestartUtc = null;
            state.DownAlertSentUtc = state.LastStillStoppedUtc = null;
            state.StopExitCode = null;
        }

        state.Status = ServiceMonitorStatus.Ok;
        state.LastSeenRunningUtc = now;
        state.LastMessage ??= "running";

        var executable = services.DescribeExecutable(state.ServiceName);
        if (executable.Version.Length == 0)
            return;

        if (state.ExecutableVersion is { } previous && previous != executable.Version)
        {
            var message = $"{executable.FileName} changed from version {previous} to {executable.Version}";
            Event(state, ServiceEventKind.Info, message);
            await AlertAsync(config, state.ServiceName, "was updated", message, ct);
        }

        state.ExecutableVersion = executable.Version;
    }

    private async Task StoppedAsync(AppConfig config, ServiceState state, ServiceQuery query, DateTimeOffset now, CancellationToken ct)
    {
        switch (state.Status)
        {
            case ServiceMonitorStatus.Ok or ServiceMonitorStatus.Restarted:
                state.Status = ServiceMonitorStatus.CheckingStop;
                state.StopObservedUtc = now;
                state.StopExitCode = query.ExitCode;
                state.DownSinceUtc ??= now;
                state.LastMessage = "stopped; checking why";
                break;

            case ServiceMonitorStatus.CheckingStop when now - state.StopObservedUtc >= TimeSpan.FromSeconds(config.StopVerifySeconds):
                await DecideStopAsync(config, state, query, now, ct);
                break;

            case ServiceMonitorStatus.RestartPending when now >= state.PendingRestartUtc:
                await RestartAsync(config, state, ct);
                break;

            case ServiceMonitorStatus.StoppedByUser
                when now - (state.LastStillStoppedUtc ?? state.DownSinceUtc) >= TimeSpan.FromMinutes(config.StillStoppedReminderMinutes):
                var message = $"still stopped, down for {Minutes(now - state.DownSinceUtc)} minutes";
                Event(state, ServiceEventKind.StillStopped, message);
                state.LastStillStoppedUtc = now;
                await AlertAsync(config, state.ServiceName, "is still stopped", $"{message}. It was {state.LastStopCause}", ct);
                break;
        }
    }

    /// <summary>After StopVerifySeconds: the crash records and the exit code decide crash or not.</summary>
    private async Task DecideStopAsync(AppConfig config, ServiceState state, ServiceQuery query, DateTimeOffset now, CancellationToken ct)
    {
        var boot = clock.LastBootUtc.UtcDateTime;
        var counted = state.LastCrashEventUtc?.UtcDateTime;
        var floor = counted > boot ? counted.Value : boot;
        var crash = crashes.FindCrash(query.DisplayName, state.ServiceName, floor);
        // A crash record already counted for an earlier stop does not count again.
        if (crash is not null && crash.TimeUtc <= counted)
            crash = null;
        if (crash is not null)
            state.LastCrashEventUtc = new DateTimeOffset(crash.TimeUtc, TimeSpan.Zero);

        var executable = services.DescribeExecutable(state.ServiceName);
        var from = (state.LastSeenRunningUtc ?? state.StopObservedUtc ?? now).UtcDateTime;
        var cause = StopCauseAnalyzer.Determine(
            evidence.Collect(query.DisplayName, state.ServiceName, executable.FileName, from, now.UtcDateTime, floor));
        Event(state, ServiceEventKind.StopCause, Explain(cause));

        if (crash is null && state.StopExitCode is null or 0)
        {
            state.Status = ServiceMonitorStatus.StoppedByUser;
            state.LastStopCause = cause.Description;
            state.LastStillStoppedUtc = now;
            Event(state, ServiceEventKind.StoppedByUser, cause.Description);
            await AlertAsync(config, state.ServiceName, "was stopped", Explain(cause), ct);
            return;
        }

        var window = TimeSpan.FromMinutes(config.CrashWindowMinutes);
        state.RecentCrashesUtc.Add(now);
        state.RecentCrashesUtc.RemoveAll(at => now - at > window);
        state.CrashCount++;
        state.LastCrashUtc = now;
        var what = crash?.Describe() ?? $"exited with code {state.StopExitCode}";
        Event(state, ServiceEventKind.Crashed, what);

        switch (state.RecentCrashesUtc.Count)
        {
            case 1:
                Schedule(state, now, TimeSpan.FromSeconds(config.FirstRestartDelaySeconds), $"{config.FirstRestartDelaySeconds} seconds");
                break;
            case 2:
                Schedule(state, now, TimeSpan.FromMinutes(config.SecondRestartDelayMinutes),
                    $"{config.SecondRestartDelayMinutes} minutes (second crash within {config.CrashWindowMinutes} minutes)");
                break;
            default:
                state.Status = ServiceMonitorStatus.AwaitingIntervention;
                state.PendingRestartUtc = null;
                Event(state, ServiceEventKind.AwaitingIntervention,
                    $"crashed {state.RecentCrashesUtc.Count} times within {config.CrashWindowMinutes} minutes; left stopped until someone looks at it");
                break;
        }

        await AlertAsync(config, state.ServiceName, "crashed", $"{what}\n{state.LastMessage}\n\n{Explain(cause)}", ct);
    }

    /// <summary>The verdict, then the evidence it was drawn from, one item a line.</summary>
    private static string Explain(StopCause cause) => string.Join("\n", (cause.Evidence ?? [])
        .Select(e => $"  {e.Timestamp:HH:mm:ss} {e.Source}: {e.Detail}{(e.Account is null ? "" : $" ({e.Account})")}")
        .Prepend(cause.Description));

    private void Schedule(ServiceState state, DateTimeOffset now, TimeSpan delay, string delayText)
    {
        state.Status = ServiceMonitorStatus.RestartPending;
        state.PendingRestartUtc = now + delay;
        Event(state, ServiceEventKind.RestartScheduled, "restart in " + delayText);
    }

    /// <summary>A due restart waits while a maintenance hold is active.</summary>
    private async Task RestartAsync(AppConfig config, ServiceState state, CancellationToken ct)
    {
        var held = hold.Check();
        if (held.Active)
        {
            state.LastMessage = "restart due, waiting: " + held.Reason;
            return;
        }

        state.PendingRestartUtc = null;
        if (services.TryStart(state.ServiceName))
        {
            state.Status = ServiceMonitorStatus.Restarted;
            Event(state, ServiceEventKind.Restarted, "restarted after a crash");
            return;
        }

        state.Status = ServiceMonitorStatus.AwaitingIntervention;
        Event(state, ServiceEventKind.RestartFailed, "the service could not be started");
        await AlertAsync(config, state.ServiceName, "could not be restarted", state.LastMessage!, ct);
    }

    private void Event(ServiceState state, ServiceEventKind kind, string message)
    {
        log.Write(state.ServiceName, kind, message);
        state.LastMessage = message;
    }

    /// <summary>Sends an alert when SMTP is set up; a failed send is logged and never stops the monitor.</summary>
    private async Task AlertAsync(AppConfig config, string serviceName, string what, string message, CancellationToken ct)
    {
        if (config.Smtp?.IsConfigured != true)
            return;

        var subject = $"[Service Monitor] {config.EffectiveSiteName}: {serviceName} {what}";
        var body = $"{message}\n\nSite: {config.EffectiveSiteName}\nMachine: {Environment.MachineName}\nTime: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        try
        {
            await email.SendAsync(config.Smtp, subject, body, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.Write(serviceName, ServiceEventKind.Info, $"alert email \"{subject}\" was not sent: {ex.Message}");
        }
    }

    private static string Minutes(TimeSpan? span) => $"{(span ?? TimeSpan.Zero).TotalMinutes:0}";
}
