using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeBlackoutOverlayHost : IBlackoutOverlayHost
{
    public List<CoverBounds> Covered { get; } = new();
    public double Opacity { get; private set; }
    public bool Visible { get; private set; }

    public void Cover(IReadOnlyList<CoverBounds> monitors, double opacity)
    {
        Covered.AddRange(monitors);
        Opacity = opacity;
        Visible = true;
    }

    public void SetOpacity(double opacity) => Opacity = opacity;
    public void SetVisible(bool visible) => Visible = visible;
    public void CloseAll() { Covered.Clear(); Visible = false; }
}
