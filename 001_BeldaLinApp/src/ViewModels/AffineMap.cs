namespace BeldaLin.App.ViewModels;

/// <summary>
/// An affine map in row-vector convention (the same as System.Windows.Media):
/// a point is a ROW vector (x, y, 1), and
///
///     [x y 1] · | M11 M12 |
///               | M21 M22 |
///               | DX  DY  |
///
/// This matters: <see cref="Then" /> therefore means "apply <b>this</b> first and then
/// <paramref name="n" />", exactly as <c>Matrix.Multiply(a, b)</c> composes (<c>transform(a).then(b)</c>).
/// A varying of the math here would cost a mirrored layout and nothing would catch it — hence
/// <see cref="Identity" /> and round-trips are tested directly in AffineMapTests.
///
/// <para>This type replaces <c>MatrixTransform</c>, the last WPF type left in the view-models (ADR-0008).
/// It must mirror <c>Matrix</c> bit-for-bit, so it carries <c>Matrix</c>'s operation order: multiply * and +
/// are two separate roundings; never FMA.</para>
/// </summary>
/// <remarks>
/// Equality is exact, member by member, NaN included (<see cref="double.Equals(object?)" />).
/// </remarks>
public readonly record struct AffineMap(
    double M11, double M12,
    double M21, double M22,
    double OffsetX, double OffsetY)
{
    /// <summary>T ∘ I = I ∘ T = T; the transform that moves no point.</summary>
    public static AffineMap Identity { get; } = new(1, 0, 0, 1, 0, 0);

    /// <summary>
    /// The point this maps to, computed exactly as <c>Matrix.Transform</c> does:
    ///   (M11 * x + M21 * y + OffsetX , M12 * x + M22 * y + OffsetY)
    /// </summary>
    public (double X, double Y) Apply(double x, double y) =>
        (M11 * x + M21 * y + OffsetX, M12 * x + M22 * y + OffsetY);

    /// <summary>
    /// The composition this ∘ <paramref name="n" />, applied left to right:
    ///   p·(this·n) = (p·this)·n.
    /// This expression translated from <c>Matrix.Multiply(M, n)</c> and <b>must not be re-derived</b>.
    /// </summary>
    public AffineMap Then(AffineMap n) => new(
        M11 * n.M11 + M12 * n.M21,           M11 * n.M12 + M12 * n.M22,
        M21 * n.M11 + M22 * n.M21,           M21 * n.M12 + M22 * n.M22,
        OffsetX * n.M11 + OffsetY * n.M21 + n.OffsetX,
        OffsetX * n.M12 + OffsetY * n.M22 + n.OffsetY);

    /// <summary>A counter-clockwise rotation by <paramref name="degrees" />°</summary>
    public static AffineMap Rotation(double degrees)
    {
        // Degrees to radians. The result puts (c, s) in the first row, so with row vectors the
        // point (1, 0) maps to (cos, sin); at 90° that is about (0, 1).
        var r = degrees * double.Pi / 180;
        var c = Math.Cos(r);
        var s = Math.Sin(r);
        // For 90°, cos is not exactly zero but about 6e-17, so a rotated point is very close to,
        // not exactly on, the axis, and exact equality tests must allow for that.
        return new AffineMap(c, s, -s, c, 0, 0);
    }

    /// <summary>Scaling by <paramref name="sx" /> horizontally and <paramref name="sy" /> vertically</summary>
    public static AffineMap Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);

    /// <summary>The offset-only transform; matches <c>Matrix.Translate</c> exactly</summary>
    public static AffineMap Translation(double dx, double dy) => new(1, 0, 0, 1, dx, dy);
}
