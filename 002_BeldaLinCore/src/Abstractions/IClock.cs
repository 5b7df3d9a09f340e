namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Clock seam.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Read through this seam so time-based logic can be tested with a fixed clock.
    /// </summary>
    DateTime UtcNow { get; }
}
