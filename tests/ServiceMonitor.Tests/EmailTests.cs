/*
 * Tests the email sender against an in-process SMTP server listening on loopback at a random port.
 * One test checks that a real send reaches every recipient in a mixed-separator address list. The
 * other checks that the diagnostic run logs each connection step and the SMTP exchange, and that
 * it throws a socket error when nothing is listening. StartServer and SettingsFor are internal so
 * that the engine tests can send their alerts through the same server.
 */
using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;
using ServiceMonitor.Core;
using ServiceMonitor.Core.Models;

namespace ServiceMonitor.Tests;

public class EmailTests
{
    internal static SimpleSmtpServer StartServer() =>
        Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();

    internal static SmtpSettings SettingsFor(int port) => new()
    {
        Host = "127.0.0.1",
        Port = port,
        FromAddress = "monitor@plant.test",
        ToAddresses = "ops@plant.test; oncall@plant.test,  boss@plant.test",
    };

    [Fact]
    public async Task SendAsync_delivers_the_message_to_every_recipient()
    {
        using var server = StartServer();

        await new EmailSender().SendAsync(SettingsFor(server.Configuration.Port), "Spooler crashed", "exited with code 1");

        var mail = Assert.Single(server.ReceivedEmail);
        Assert.Equal("Spooler crashed", mail.Subject);
        Assert.Contains("exited with code 1", mail.MessageParts[0].BodyData);
        // Recipients are sorted before comparing because their order is not part of what is being
        // checked.
        Assert.Equal(["boss@plant.test", "oncall@plant.test", "ops@plant.test"], mail.ToAddresses.Select(a => a.Address).Order());
        Assert.Equal("monitor@plant.test", mail.FromAddress.Address);
    }

    [Fact]
    public async Task RunDiagnosticAsync_logs_each_step_and_the_conversation_then_throws_without_a_server()
    {
        var log = new List<string>();
        using (var server = StartServer())
        {
            await new EmailSender().RunDiagnosticAsync(SettingsFor(server.Configuration.Port), "Test", "Body", log.Add, null, CancellationToken.None);
            Assert.Single(server.ReceivedEmail);
        }

        // Server replies are logged with an "S: " prefix and client commands with "C: ", and the
        // final line is "Sent." only after a successful delivery.
        Assert.Contains(log, line => line.StartsWith("Connecting to 127.0.0.1:"));
        Assert.Contains(log, line => line.StartsWith("S: 220"));
        Assert.Contains("C: MAIL FROM:<monitor@plant.test>", log);
        Assert.Equal("Sent.", log[^1]);

        // Binding port 0 and stopping at once yields a port that was free a moment ago, so the
        // connect below finds no listener.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        log.Clear();

        await Assert.ThrowsAnyAsync<SocketException>(() =>
            new EmailSender().RunDiagnosticAsync(SettingsFor(port), "Test", "Body", log.Add, TimeSpan.FromSeconds(5), CancellationToken.None));
        // The log holds only the connect line, which shows the failure is thrown straight out of
        // the connect step without logging anything further.
        Assert.Equal([$"Connecting to 127.0.0.1:{port} (None)…"], log);
    }
}
