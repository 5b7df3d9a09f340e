namespace BeldaLin.Core.Checks;

/// <summary>The verdict of one pre-game check.</summary>
public enum CheckStatus
{
    Pass,
    Warning,
}
