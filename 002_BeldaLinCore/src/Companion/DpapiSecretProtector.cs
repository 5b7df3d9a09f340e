using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace BeldaLin.Core.Companion;

/// <summary>
/// Protects secrets with DPAPI for the current Windows user; the stored form is
/// <c>dpapi:</c> followed by base64. The older companion app stores its token the same way.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    public const string Prefix = "dpapi:";

    public string Protect(string plain)
    {
        ArgumentNullException.ThrowIfNull(plain);
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(blob);
    }

    public string Unprotect(string protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue) || !protectedValue.StartsWith(Prefix, StringComparison.Ordinal))
            throw new CryptographicException("Not a protected value.");
        try
        {
            var blob = Convert.FromBase64String(protectedValue[Prefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser));
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("The protected value is damaged.", ex);
        }
    }
}
