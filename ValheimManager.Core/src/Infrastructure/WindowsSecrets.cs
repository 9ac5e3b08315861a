using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace ValheimManager.Infrastructure;

/// <summary>
/// Protects the server password at rest for the current Windows user, as Base64 text. Windows only:
/// elsewhere the data protection API throws.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsSecrets
{
    public static string Protect(string text) => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    /// <summary>A profile that never had a password stores an empty string, which reads as no password.</summary>
    public static string Unprotect(string text) => text.Length == 0 ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
}
