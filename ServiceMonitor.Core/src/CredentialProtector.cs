using System.Security.Cryptography;
using System.Text;

namespace ServiceMonitor.Core;

/// <summary>
/// Protects the SMTP password with DPAPI in machine scope, so the service (LocalSystem) can read
/// what the UI saved. Windows only.
/// </summary>
public static class CredentialProtector
{
    public static string Protect(string plainText) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.LocalMachine));

    public static string Unprotect(string protectedText) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.LocalMachine));
}
