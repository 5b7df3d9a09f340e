namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Timer resolution values: minimum, maximum and current.
/// </summary>
public readonly record struct TimerResolutionInfo(uint Min, uint Max, uint Current);
