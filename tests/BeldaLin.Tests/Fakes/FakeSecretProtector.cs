/*
 * Protect puts "dpapi:" in front of the base64 of the UTF-8 text, and Unprotect reverses this, so
 * a round trip returns the input. A missing prefix or bad base64 throws CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;
using BeldaLin.Core.Companion;

namespace BeldaLin.Tests.Fakes;

/// <summary>Stands in for DPAPI: "dpapi:" plus base64, and CryptographicException on anything else.</summary>
public sealed class FakeSecretProtector : ISecretProtector
{
    public string Protect(string plain) => "dpapi:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));

    public string Unprotect(string protectedValue)
    {
        if (!protectedValue.StartsWith("dpapi:", StringComparison.Ordinal))
            throw new CryptographicException("Not a protected value.");
        // [6..] skips the six characters of "dpapi:".
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(protectedValue[6..])); }
        catch (FormatException ex) { throw new CryptographicException("Damaged.", ex); }
    }
}
