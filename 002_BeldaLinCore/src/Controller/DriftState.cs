namespace BeldaLin.Core.Controller;

/// <summary>A stick's drift verdict.</summary>
public enum DriftState
{
    /// <summary>The stick has not yet rested long enough to judge.</summary>
    Inconclusive,
    /// <summary>It rests at centre.</summary>
    Centred,
    /// <summary>It rests off centre: possible drift.</summary>
    Driftish,
}
