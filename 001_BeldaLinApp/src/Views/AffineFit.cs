namespace BeldaLin.App.Views;

/// <summary>An affine map from a flat source plane into the wall's photo pixels.</summary>
public readonly record struct AffineFit(double M11, double M12, double M21, double M22, double OffsetX, double OffsetY)
{
    /// <summary>
    /// Row-vector convention: M21 and M22 carry y, as in WPF's Matrix.
    /// </summary>
    public (double X, double Y) Apply(double x, double y) =>
        (M11 * x + M21 * y + OffsetX, M12 * x + M22 * y + OffsetY);
}
