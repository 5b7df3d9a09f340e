namespace BeldaLin.Core.Controller;

/// <summary>One stick's signed position.</summary>
public readonly record struct StickPoint(double X, double Y)
{
    /// <summary>
    /// Euclidean length, e.g. (0.6, 0.8) gives 1.0; it is not clamped, so diagonals can exceed 1.
    /// </summary>
    public double Magnitude => Math.Sqrt(X * X + Y * Y);
}
