/*
 * SMTP transport security: none, a STARTTLS upgrade, or TLS on connect.
 */
namespace ServiceMonitor.Core.Models;

public enum SmtpSecurityMode
{
    None,
    StartTls,
    SslOnConnect,
}
