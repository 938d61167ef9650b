namespace ServiceMonitor.Core.Models;

public enum SmtpSecurityMode
{
    None,
    StartTls,
    SslOnConnect,
}

/// <summary>
/// Defaults are plain SMTP on port 25 with no security.
/// </summary>
public class SmtpSettings
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 25;
    public SmtpSecurityMode Security { get; set; } = SmtpSecurityMode.None;
    public string? Username { get; set; }

    /// <summary>
    /// DPAPI-protected. Empty if no password is needed.
    /// </summary>
    public string? EncryptedPassword { get; set; }

    public string FromAddress { get; set; } = string.Empty;

    /// <summary>Comma or semicolon separated list.</summary>
    public string ToAddresses { get; set; } = string.Empty;

    /// <summary>
    /// True once host, sender and recipients are set. The port is not checked.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Host)
        && !string.IsNullOrWhiteSpace(FromAddress)
        && !string.IsNullOrWhiteSpace(ToAddresses);
}
