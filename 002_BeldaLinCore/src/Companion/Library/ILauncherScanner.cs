namespace BeldaLin.Core.Companion.Library;

/// <summary>
/// Finds the games one launcher has installed.
/// </summary>
public interface ILauncherScanner
{
    /// <summary>The launcher key ("steam", "epic" …) the settings enable or disable.</summary>
    string LauncherName { get; }

    IReadOnlyList<LibraryGame> Scan();
}
