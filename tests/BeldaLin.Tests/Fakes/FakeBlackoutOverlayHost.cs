/*
 * Records the monitors it was asked to cover and whether the overlay is shown.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeBlackoutOverlayHost : IBlackoutOverlayHost
{
    public List<CoverBounds> Covered { get; } = new();
    public bool Visible { get; private set; }

    /// <summary>
    /// Repeated calls add to the same list, so the bounds from every cover are kept until CloseAll;
    /// opacity is not stored.
    /// </summary>
    public void Cover(IReadOnlyList<CoverBounds> monitors, double opacity)
    {
        Covered.AddRange(monitors);
        Visible = true;
    }

    public void SetOpacity(double opacity) { }
    public void SetVisible(bool visible) => Visible = visible;
    public void CloseAll() { Covered.Clear(); Visible = false; }
}
