namespace BeldaLin.Core.Performance;

/// <summary>Locates the PresentMon exe — returns null if PresentMon isn't installed.</summary>
public interface IPresentMonLocator
{
    string? Locate();
}

/// <summary>
/// Each comparison needs a recorded session on both of its named sides.
/// </summary>
public enum ProofComparison
{
    /// <summary>AldaBex active vs. the saved baseline session.</summary>
    AldaBexVsBaseline,
    /// <summary>Windows Game Mode active vs. the saved baseline session.</summary>
    WindowsGameModeVsBaseline,
    /// <summary>AldaBex vs. Windows Game Mode (both have a session).</summary>
    AldaBexVsWindowsGameMode,
}

/// <summary>
/// NotMeasuredYet is the zero value, so a default verdict claims no result.
/// </summary>
public enum ProofVerdict
{
    /// <summary>No proof data at all — the honest default.</summary>
    NotMeasuredYet,
    /// <summary>Either side has too few frames to draw a percentile from.</summary>
    NotEnoughData,
    Better,
    Worse,
    WithinNoise,
}
