using System.Security.Cryptography;
using System.Text;

namespace Mrdp.Services;

/// <summary>
/// Saved passwords are encrypted with Windows DPAPI for the current user, so the settings file is
/// useless on another account or machine.
/// </summary>
public static class PasswordProtector
{
    public static string Protect(string password) =>
        Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    public static string? Unprotect(string? encrypted)
    {
        if (string.IsNullOrEmpty(encrypted)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser));
        }
        // Text saved by another user or machine can't be decrypted; the caller then falls back
        // to a password typed for this session.
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
