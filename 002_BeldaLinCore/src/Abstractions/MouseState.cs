namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Snapshot of Windows mouse configuration (mouse speed + enhanced pointer precision).
/// </summary>
/// <param name="Speed">Mouse speed as exposed by SPI_GETMOUSESPEED (1–20).</param>
/// <param name="Threshold1">Enhanced precision threshold 1.</param>
/// <param name="Threshold2">Enhanced precision threshold 2.</param>
public sealed record MouseState(int Speed, int Threshold1, int Threshold2);
