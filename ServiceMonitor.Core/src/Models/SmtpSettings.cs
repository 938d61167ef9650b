/*
 * SMTP delivery settings, defaulting to port 25 with no transport security.
 */
using System.Text.Json.Serialization;

namespace ServiceMonitor.Core.Models;

public class SmtpSettings
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 25;
    public SmtpSecurityMode Security { get; set; } = SmtpSecurityMode.None;
    public string FromAddress { get; set; } = string.Empty;
    public string ToAddresses { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? EncryptedPassword { get; set; }

    /// <summary>
    /// Computed and left out of JSON; true only when host, sender and recipient all contain
    /// non-whitespace text, while port and credentials go unchecked.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Host)
        && !string.IsNullOrWhiteSpace(FromAddress)
        && !string.IsNullOrWhiteSpace(ToAddresses);
}
