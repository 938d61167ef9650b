/*
 * Tests for settings and state persistence, the event log and its per-service summaries,
 * install-folder checks, the command-line dispatcher and the package scripts that drive it. Each
 * test gets a fresh empty data folder from TempDataFolder, because ConfigStore reads and writes a
 * single process-wide DataDirectory. The dispatcher tests replace the real install actions with
 * RecordingActions, so they check only which action each command reaches and which exit code comes
 * back.
 */
using ServiceMonitor.Core;
using ServiceMonitor.Core.Models;

namespace ServiceMonitor.Tests;

/// <summary>
/// xUnit builds a new instance for every test, so the TempDataFolder constructor runs once per test
/// and each test starts with no config or state files.
/// </summary>
public class CoreTests : TempDataFolder
{
    [Fact]
    public void ConfigStore_saves_and_loads_settings_and_state_and_starts_from_the_seed()
    {
        Assert.Null(new AppConfig().Smtp);
        // With no saved config and no seed, Load still returns a config, with an empty service
        // list.
        Assert.Empty(ConfigStore.Load().MonitoredServices);

        // A seed file is written with no config.json present, so the next Load has to start from
        // it.
        File.WriteAllText(ConfigStore.SeedPath, """{ "SiteName": "Seeded", "MonitoredServices": ["Spooler"] }""");
        try
        {
            Assert.Equal("Seeded", ConfigStore.Load().SiteName);

            var config = new AppConfig
            {
                SiteName = "Plant 4",
                MonitoredServices = ["Spooler", "W32Time"],
                Smtp = new SmtpSettings { Host = "mail.test", Security = SmtpSecurityMode.StartTls, FromAddress = "a@test", ToAddresses = "b@test" },
            };
            ConfigStore.Save(config);
            var loaded = ConfigStore.Load();
            Assert.Equal("Plant 4", loaded.SiteName);
            Assert.Equal(["Spooler", "W32Time"], loaded.MonitoredServices);
            Assert.Equal(SmtpSecurityMode.StartTls, loaded.Smtp.Security);
        }
        finally
        {
            // The finally block removes the seed even when an assertion fails, so nothing after
            // the try block starts from it.
            File.Delete(ConfigStore.SeedPath);
        }

        var state = new MonitorState();
        var service = state.GetOrAdd("Spooler");
        service.Status = ServiceMonitorStatus.RestartPending;
        service.PendingRestartUtc = new DateTimeOffset(2026, 5, 1, 10, 0, 0, TimeSpan.Zero);
        ConfigStore.SaveState(state);

        // The entry was saved as "Spooler" but is read back as "SPOOLER"; the assertions pass only
        // if the lookup ignores case.
        var read = ConfigStore.LoadState().GetOrAdd("SPOOLER");
        Assert.Equal(ServiceMonitorStatus.RestartPending, read.Status);
        Assert.Equal(service.PendingRestartUtc, read.PendingRestartUtc);
        // Saving settings and state must leave exactly these two files in the data folder.
        Assert.Equal(["config.json", "state.json"], Directory.GetFiles(Data).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Events_written_to_the_log_are_read_back_and_summarised()
    {
        var dir = Path.Combine(Data, "events");
        var log = new ServiceEventLog(dir);
        log.Write(ServiceEventHistory.MonitorSourceName, ServiceEventKind.Heartbeat, "monitoring 2 service(s)");
        log.Write("Spooler", ServiceEventKind.Crashed, "exited with code 1");
        // The message contains a line break; the check on records[2] shows it is read back with a
        // space in its place.
        log.Write("Spooler", ServiceEventKind.AwaitingIntervention, "crashed 3 times\nwithin 60 minutes");
        log.Write("Audio", ServiceEventKind.StoppedByUser, "stopped by user CORP\\alice");
        // A line without a kind word whose text starts with a clock time reads as Info.
        File.AppendAllText(log.FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Audio - 11:58 restarted by hand\n");

        // DateTime.MinValue as the lower bound loads every record: four written through the log
        // plus the appended line, which gives the count of 5.
        var records = ServiceEventHistory.Load(DateTime.MinValue, dir);
        Assert.Equal(5, records.Count);
        Assert.Equal("crashed 3 times within 60 minutes", records[2].Message);
        Assert.Equal((ServiceEventKind.Info, "11:58 restarted by hand"), (records[4].Kind, records[4].Message));

        // Using now plus one second keeps every record just written inside the summary's windows.
        var summaries = ServiceEventHistory.Summarise(records, DateTime.Now.AddSeconds(1));
        // The heartbeat, written under the monitor's own source name, produces no summary of its
        // own.
        Assert.Equal(["Spooler", "Audio"], summaries.Select(s => s.ServiceName));
        Assert.Equal(ServiceHealth.Unhealthy, summaries[0].Health);
        Assert.Equal("crashed repeatedly and was left stopped; needs a human", summaries[0].Assessment);
        // Only the Crashed record counts as a crash; the AwaitingIntervention record does not add
        // to it.
        Assert.Equal(1, summaries[0].Crashes24h);
        Assert.Equal("stopped by user CORP\\alice", summaries[1].LastStopCause);
        Assert.Equal(ServiceHealth.Healthy, summaries[1].Health);
    }

    [Fact]
    public void Summarise_counts_crash_windows_outages_and_current_downtime()
    {
        // A fixed "now" keeps the crash windows and downtime figures deterministic.
        var now = new DateTime(2026, 6, 30, 12, 0, 0);
        ServiceEventRecord At(TimeSpan ago, ServiceEventKind kind, string message = "", string service = "Spooler") =>
            new() { Timestamp = now - ago, ServiceName = service, Kind = kind, Message = message };

        var summary = ServiceEventHistory.Summarise(
        [
            At(TimeSpan.FromDays(20), ServiceEventKind.Crashed),
            At(TimeSpan.FromDays(3), ServiceEventKind.Crashed),
            At(TimeSpan.FromHours(2), ServiceEventKind.Crashed),
            At(TimeSpan.FromHours(2) - TimeSpan.FromMinutes(5), ServiceEventKind.Restarted),
            At(TimeSpan.FromHours(1), ServiceEventKind.Started, "back in service after 60 minutes"),
            At(TimeSpan.FromMinutes(50), ServiceEventKind.StoppedByUser, "stopped during Windows Update"),
            At(TimeSpan.FromMinutes(10), ServiceEventKind.StillStopped, "still stopped, down for 40 minutes"),
            At(TimeSpan.FromDays(1), ServiceEventKind.Started, "back in service after 90 minutes", "Audio"),
            At(TimeSpan.FromDays(2), ServiceEventKind.Started, "back in service after 1 minutes", "Fax"),
            At(TimeSpan.FromMinutes(5), ServiceEventKind.StillStopped, "still stopped, down for 3 days", "Fax"),
        ], now).ToDictionary(s => s.ServiceName);

        var spooler = summary["Spooler"];
        // Crashes were 20 days, 3 days and 2 hours ago, so the 24-hour, 7-day and 30-day windows
        // hold 1, 2 and 3 of them.
        Assert.Equal((1, 2, 3), (spooler.Crashes24h, spooler.Crashes7d, spooler.Crashes30d));
        // The last crash was 2 hours before 12:00 on 2026-06-30, so it shows as 10:00.
        Assert.Equal("2026-06-30 10:00", spooler.LastCrashText);
        // Total downtime is the 60 minutes in the Started message. The open outage is not added to
        // it.
        Assert.Equal(TimeSpan.FromHours(1), spooler.TotalDowntime);
        // The current outage runs from the StoppedByUser event 50 minutes ago, not from the 40
        // minutes named in the later still-stopped text.
        Assert.Equal(TimeSpan.FromMinutes(50), spooler.CurrentlyDownFor);
        Assert.Equal("50m", spooler.CurrentlyDownText);
        Assert.Equal("stopped during Windows Update", spooler.LastStopCause);
        // The deliberate stop decides over the still-stopped report that repeats it.
        Assert.Equal(ServiceHealth.Healthy, spooler.Health);

        // A still-stopped report decides over an older start when its stop is not loaded.
        var fax = summary["Fax"].State!;
        Assert.Equal((ServiceHealth.Degraded, true), (fax.Health, fax.IsDown));
        // The report said 3 days and was made 5 minutes before now, so the outage is 3 days plus 5
        // minutes.
        Assert.Equal(TimeSpan.FromDays(3) + TimeSpan.FromMinutes(5), fax.DownFor);

        // With no opening event loaded, the outage comes from the message; a Started clears "down now".
        var audio = summary["Audio"];
        // The 90 minutes parsed from the Started message are shown as 1.5 hours.
        Assert.Equal("1.5h", audio.TotalDowntimeText);
        Assert.Null(audio.CurrentlyDownFor);
        Assert.Equal(ServiceHealth.Healthy, audio.Health);
    }

    [Fact]
    public void InstallLocation_allows_only_the_standard_or_registered_folder()
    {
        // The comparison ignores case and the trailing slash.
        Assert.Null(InstallLocation.WhyNotInstallFrom("/opt/PRIROBEX/ServiceMonitor/", "/OPT/prirobex/ServiceMonitor"));
        Assert.Contains("It can only install the service when it runs from\n/opt/PRIROBEX/ServiceMonitor",
            InstallLocation.WhyNotInstallFrom("/home/op/Downloads", "/opt/PRIROBEX/ServiceMonitor"));

        // A folder outside the standard one is allowed when the registered service command already
        // runs an executable from it.
        Assert.Null(InstallLocation.WhyNotSetUpFrom("/srv/sm", "/opt/PRIROBEX/ServiceMonitor", "\"/srv/sm/ServiceMonitor.Service.exe\" -run"));
        // Running from the standard folder is refused when the registered service points at an
        // executable somewhere else.
        Assert.Contains("already runs\n/srv/sm/ServiceMonitor.Service.exe",
            InstallLocation.WhyNotSetUpFrom("/opt/PRIROBEX/ServiceMonitor", "/opt/PRIROBEX/ServiceMonitor", "/srv/sm/ServiceMonitor.Service.exe -run"));
        // A command line that yields no program path is quoted back as it stands.
        Assert.Contains("already runs\nnot-a-program",
            InstallLocation.WhyNotSetUpFrom("/srv/sm", "/srv/sm", "not-a-program"));

        // A quoted path may hold spaces, and leading whitespace is skipped.
        Assert.Equal("/x y/svc.exe", InstallLocation.ExecutablePathFrom("  \"/x y/svc.exe\" -run"));
        Assert.Equal("/x/svc.EXE", InstallLocation.ExecutablePathFrom("/x/svc.EXE -run"));
        // An empty quoted path, an unclosed quote and a bare ".exe" all give null.
        Assert.Null(InstallLocation.ExecutablePathFrom("\"\" -run"));
        Assert.Null(InstallLocation.ExecutablePathFrom("\"/x/svc.exe"));
        Assert.Null(InstallLocation.ExecutablePathFrom(".exe"));
    }

    [Fact]
    public void Installation_refuses_to_install_a_copy_outside_the_install_folder()
    {
        // The temporary data folder is not an install folder, so the install is refused.
        var result = new Installation(Data).InstallService();

        Assert.False(result.Succeeded);
        Assert.Contains("This window is running from", result.Text);
        Assert.Contains(Data, result.Lines);
    }

    /// <summary>
    /// Stands in for the real install actions. It logs each call and returns a fixed success flag
    /// with one line of output named after the action.
    /// </summary>
    private sealed class RecordingActions(bool succeeds) : IInstallActions
    {
        public List<string> Calls { get; } = [];

        private ActionResult Record(string name)
        {
            Calls.Add(name);
            return new ActionResult(succeeds, [name + " line"]);
        }

        public ActionResult InstallService() => Record("InstallService");
        public ActionResult UninstallService() => Record("UninstallService");
        public ActionResult StartService() => Record("StartService");
        public ActionResult StopService() => Record("StopService");
        public ActionResult Register() => Record("Register");
        public ActionResult Unregister() => Record("Unregister");
    }

    [Fact]
    public void Cli_runs_each_command_through_its_action_for_an_administrator_only()
    {
        // "STOP" in upper case checks that command words are matched without regard to case.
        var commands = new Dictionary<string, string>
        {
            ["install"] = "InstallService", ["uninstall"] = "UninstallService", ["start"] = "StartService",
            ["STOP"] = "StopService", ["register"] = "Register", ["unregister"] = "Unregister",
        };
        foreach (var (command, method) in commands)
        {
            var actions = new RecordingActions(succeeds: true);
            var output = new StringWriter();
            Assert.Equal(ExitCodes.Done, Cli.Run([command], output, actions, isAdministrator: true));
            Assert.Equal([method], actions.Calls);
            Assert.Contains(method + " line", output.ToString());
        }

        var failing = new RecordingActions(succeeds: false);
        Assert.Equal(ExitCodes.Failed, Cli.Run(["start"], TextWriter.Null, failing, isAdministrator: true));

        var refused = new RecordingActions(succeeds: true);
        // A caller who is not an administrator is refused before any action runs.
        Assert.Equal(ExitCodes.Refused, Cli.Run(["install"], TextWriter.Null, refused, isAdministrator: false));
        Assert.Empty(refused.Calls);

        var usage = new StringWriter();
        // An unknown command prints the usage text, fails, and runs no action.
        Assert.Equal(ExitCodes.Failed, Cli.Run(["frobnicate"], usage, refused, isAdministrator: true));
        Assert.Contains("Usage: ServiceMonitor.UI.exe <install|uninstall|start|stop|register|unregister>", usage.ToString());
        Assert.Empty(refused.Calls);
        Assert.True(Cli.IsCommandLine(["install"]));
        Assert.False(Cli.IsCommandLine([]));
    }

    [Theory]
    [InlineData("Install-Service.bat", "install register start")]
    [InlineData("Upgrade-Service.bat", "stop install register start")]
    public void Package_scripts_run_cli_commands_in_order_and_stop_at_a_failure(string script, string commands)
    {
        // The scripts are read from the test output folder, so they must be copied there at build
        // time.
        var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, script));
        // A step is a line that calls the UI program through %UI%; its second word is the command.
        var steps = lines.Select((line, i) => (line, i)).Where(s => s.line.StartsWith("\"%UI%\" ")).ToArray();

        Assert.Equal(commands.Split(' '), steps.Select(s => s.line.Split(' ')[1]));
        foreach (var (line, i) in steps)
        {
            // Each step must be followed at once by an errorlevel check, so a failing step stops
            // the script.
            Assert.Equal("if errorlevel 1 goto stepfailed", lines[i + 1]);
            // Each command word in the script must also be accepted by Cli.
            Assert.Equal(ExitCodes.Done, Cli.Run([line.Split(' ')[1]], TextWriter.Null, new RecordingActions(succeeds: true), isAdministrator: true));
        }
    }
}
