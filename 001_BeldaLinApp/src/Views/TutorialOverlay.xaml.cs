/*
 * Dims the whole overlay except a padded, rounded cutout around the spotlight rectangle, rings
 * that cutout, and places the callout card with TutorialLayout.PlaceCallout. Layout reruns on
 * showing, on a real spot change, and on resizing of the root or the callout. While the TutorialVm
 * is visible, Escape, Right and Left map to Finish, Next and Back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BeldaLin.App.ViewModels;

namespace BeldaLin.App.Views;

public partial class TutorialOverlay : UserControl
{
    public TutorialOverlay()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                return;
            }
            if (SystemParameters.ClientAreaAnimation)
            {
                // FillBehavior.Stop returns opacity to its local value once the fade ends.
                Root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(180)))
                {
                    FillBehavior = FillBehavior.Stop,
                });
            }
            Layout();
        };
    }

    /// <summary>
    /// The padded spotlight surface, in THIS overlay's own device-independent
    /// pixels: the callout and ring anchor to this one rectangle. Null when
    /// nothing is spotlit.
    /// </summary>
    public Rect? CurrentSpotlight => _spot is { } spot ? Rect.Inflate(spot, SpotPadding, SpotPadding) : null;

    /// <summary>
    /// Added on every side: a spot of (10,10,100,40) becomes (2,2,116,56).
    /// </summary>
    private const double SpotPadding = 8;

    private const double SpotRadius = 12;

    private Rect? _spot;

    /// <summary>
    /// The raw spot, without the padding added by CurrentSpotlight.
    /// </summary>
    public Rect? Spot => _spot;

    public void SetSpot(Rect? spot)
    {
        // Moves under half a pixel on every edge count as unchanged and skip the relayout; for
        // example, X moving from 10 to 10.3 does nothing.
        if (spot is { } a
            && _spot is { } b
            && Math.Abs(a.X - b.X) < 0.5
            && Math.Abs(a.Y - b.Y) < 0.5
            && Math.Abs(a.Width - b.Width) < 0.5
            && Math.Abs(a.Height - b.Height) < 0.5)
        {
            return;
        }
        if (spot is null && _spot is null)
        {
            return;
        }
        _spot = spot;
        Layout();
    }

    public void FocusPrimary() => NextButton.Focus();

    private void Root_SizeChanged(object sender, SizeChangedEventArgs e) => Layout();

    private void Callout_SizeChanged(object sender, SizeChangedEventArgs e) => Layout();

    private void Layout()
    {
        var w = Root.ActualWidth;
        var h = Root.ActualHeight;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        var full = new RectangleGeometry(new Rect(0, 0, w, h));
        var spot = CurrentSpotlight;
        // A spot wholly outside the overlay counts as no spot, so the dim covers everything and
        // the callout is placed as if nothing were spotlit.
        if (spot is { } s && Rect.Intersect(s, new Rect(0, 0, w, h)).IsEmpty)
        {
            spot = null;
        }

        if (spot is { } inflated)
        {
            var cut = Rect.Intersect(inflated, new Rect(0, 0, w, h));
            if (!cut.IsEmpty)
            {
                // Exclude cuts the rounded spot out of the full-size dim.
                Dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude, full, new RectangleGeometry(cut, SpotRadius, SpotRadius));
                Ring.Margin = new Thickness(cut.X, cut.Y, 0, 0);
                Ring.Width = cut.Width;
                Ring.Height = cut.Height;
                Ring.Visibility = Visibility.Visible;
            }
            else
            {
                Dim.Data = full;
                Ring.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            Dim.Data = full;
            Ring.Visibility = Visibility.Collapsed;
        }

        // The fixed width is the authored card width; measure it so the desired
        // height for the placement math is complete and current.
        Callout.Measure(new Size(Callout.Width, double.PositiveInfinity));
        // The larger of the laid-out and measured heights is used, so a card that just grew is not
        // placed by its old height.
        var calloutSize = new Size(Callout.Width, Math.Max(Callout.ActualHeight, Callout.DesiredSize.Height));
        var p = TutorialLayout.PlaceCallout(spot, calloutSize, new Size(w, h), 18);
        Canvas.SetLeft(Callout, p.X);
        Canvas.SetTop(Callout, p.Y);
    }

    /// <summary>
    /// As a tunnelling handler it sees these keys before the focused button does, and it marks them
    /// handled; other keys pass through.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not TutorialVm vm || !vm.IsVisible)
        {
            return;
        }
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                vm.Finish();
                break;
            case Key.Right:
                e.Handled = true;
                vm.Next();
                break;
            case Key.Left:
                e.Handled = true;
                vm.Back();
                break;
        }
    }
}
