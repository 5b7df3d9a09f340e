namespace BeldaLin.Core.Companion;

/// <summary>
/// Protects a secret for storage on disk and reads it back.
/// </summary>
public interface ISecretProtector
{
    string Protect(string plain);

    /// <summary>Throws <see cref="System.Security.Cryptography.CryptographicException"/> when the value can't be read back.</summary>
    string Unprotect(string protectedValue);
}
