namespace BeldaLin.Core.Companion.Account;

/// <summary>
/// The older companion app's config file, read for the one-time import.
/// </summary>
public interface ICompanionConfigSource
{
    bool Exists();
    string ReadAllText();
}
