using System.Runtime.Versioning;

namespace BeldaLin.Core.Companion.Account;

/// <summary>
/// The older AldaBexNews Companion app's <c>config.json</c> under the user's roaming app data.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealCompanionConfigSource : ICompanionConfigSource
{
    public const string FolderName = "AldaBexNews Companion";

    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName, "config.json");

    public bool Exists() => File.Exists(ConfigPath);

    public string ReadAllText() => File.ReadAllText(ConfigPath);
}
