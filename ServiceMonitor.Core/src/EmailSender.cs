using System.Text;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using ServiceMonitor.Core.Models;

namespace ServiceMonitor.Core;

/// <summary>Sends alert and test emails through the configured SMTP server.</summary>
public sealed class EmailSender
{
    public Task SendAsync(SmtpSettings smtp, string subject, string body, CancellationToken cancellationToken = default) =>
        DeliverAsync(smtp, subject, body, _ => { }, null, null, cancellationToken);

    /// <summary>
    /// Sends the same mail as <see cref="SendAsync(SmtpSettings, string, string, CancellationToken)"/>,
    /// reporting each step and the SMTP conversation through <paramref name="log"/>; throws on failure.
    /// </summary>
    /// <param name="timeout">How long one network operation may take; <c>null</c> keeps the client's default.</param>
    public Task RunDiagnosticAsync(SmtpSettings smtp, string subject, string body, Action<string> log,
        TimeSpan? timeout, CancellationToken cancellationToken) =>
        DeliverAsync(smtp, subject, body, log, new ConversationLog(log), timeout, cancellationToken);

    private static async Task DeliverAsync(SmtpSettings smtp, string subject, string body, Action<string> log,
        IProtocolLogger? conversation, TimeSpan? timeout, CancellationToken cancellationToken)
    {
        var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = body } };
        message.From.Add(MailboxAddress.Parse(smtp.FromAddress));
        foreach (var to in smtp.ToAddresses.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            message.To.Add(MailboxAddress.Parse(to));

        using var client = conversation is null ? new SmtpClient() : new SmtpClient(conversation);
        if (timeout is { } limit)
            client.Timeout = (int)limit.TotalMilliseconds;

        log($"Connecting to {smtp.Host}:{smtp.Port} ({smtp.Security})…");
        await client.ConnectAsync(smtp.Host, smtp.Port, Map(smtp.Security), cancellationToken);

        if (!string.IsNullOrWhiteSpace(smtp.Username))
        {
            log($"Authenticating as {smtp.Username}…");
            var password = string.IsNullOrEmpty(smtp.EncryptedPassword) ? string.Empty : CredentialProtector.Unprotect(smtp.EncryptedPassword);
            await client.AuthenticateAsync(smtp.Username, password, cancellationToken);
        }

        log($"Sending from {smtp.FromAddress} to {string.Join(", ", message.To)}…");
        await client.SendAsync(message, cancellationToken);
        await client.DisconnectAsync(true, cancellationToken);
        log("Sent.");
    }

    private static SecureSocketOptions Map(SmtpSecurityMode mode) => mode switch
    {
        SmtpSecurityMode.StartTls => SecureSocketOptions.StartTls,
        SmtpSecurityMode.SslOnConnect => SecureSocketOptions.SslOnConnect,
        _ => SecureSocketOptions.None,
    };

    /// <summary>Passes the SMTP conversation to the log line by line, with credentials masked.</summary>
    private sealed class ConversationLog(Action<string> log) : IProtocolLogger
    {
        public IAuthenticationSecretDetector? AuthenticationSecretDetector { get; set; }

        public void LogConnect(Uri uri) => log("Connected to " + uri);

        public void LogClient(byte[] buffer, int offset, int count) => Write("C: ", buffer, offset, count);

        public void LogServer(byte[] buffer, int offset, int count) => Write("S: ", buffer, offset, count);

        private void Write(string prefix, byte[] buffer, int offset, int count)
        {
            var bytes = buffer.AsSpan(offset, count).ToArray();
            foreach (var secret in AuthenticationSecretDetector?.DetectSecrets(buffer, offset, count) ?? [])
                bytes.AsSpan(secret.StartIndex - offset, secret.Length).Fill((byte)'*');
            foreach (var line in Encoding.UTF8.GetString(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                log(prefix + line);
        }

        public void Dispose()
        {
        }
    }
}
