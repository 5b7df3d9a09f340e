namespace BeldaLin.Core.GameMode;

/// <summary>The outcome of turning Game Mode on or off, with what it counted.</summary>
public class GameModeResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();

    /// <summary>Restore steps that failed; their changes stay on file for a retry.</summary>
    public List<string> Failures { get; set; } = new();

    public int ServicesStopped { get; set; }
    public int Closed { get; set; }
    public int Frozen { get; set; }
    public int Caged { get; set; }
    public int Displays { get; set; }
}

/// <summary>A Game Mode state left over from an earlier run, found at start.</summary>
public class RecoveryInfo
{
    public DateTime CreatedUtc { get; set; }
    public string Stage { get; set; } = string.Empty;
    public int ServicesStopped { get; set; }
    public int Closed { get; set; }
    public int Frozen { get; set; }
    public int Caged { get; set; }
    public int Displays { get; set; }
}
