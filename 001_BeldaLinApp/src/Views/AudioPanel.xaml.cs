using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BeldaLin.App.ViewModels;

namespace BeldaLin.App.Views;

/// <summary>
/// V1.6.1: the half-screen audio panel — a VIEW-only layout (no business logic)
/// rendering the bound <see cref="AudioPopupVm"/>. It is hosted by
/// <see cref="AudioPopupWindow"/> and does not know its host.
/// <see cref="CloseRequested"/> and <see cref="HeaderDragRequested"/> are the
/// host hooks; <see cref="Start"/>/<see cref="Stop"/> the refresh ticker.
/// </summary>
public partial class AudioPanel : UserControl
{
    /// <summary>
    /// Runs on the UI thread, so Refresh can touch the bound VM directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public AudioPanel()
    {
        InitializeComponent();
        _timer.Tick += (_, _) =>
        {
            if (DataContext is AudioPopupVm vm) vm.Refresh();
        };
        // The ticker follows the visual tree, so an unloaded panel never polls.
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();

        // The "don't snap back under the handle" latch — held while the LEFT
        // BUTTON is pressed on a slider (so a click elsewhere doesn't hold it).
        // Covers drag and track click.
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            // The latch is set only when the press lands inside a Slider; presses elsewhere leave
            // it alone.
            if (DataContext is AudioPopupVm v && IsInSlider(e.OriginalSource as DependencyObject))
                v.UserInteracting = true;
        };
        // Any left release clears the latch, whatever was pressed.
        PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (DataContext is AudioPopupVm v) v.UserInteracting = false;
        };
        // An escaped drag (cursor off the window, capture lost) must not leave
        // the latch held and the display pinned to a stale value forever.
        LostMouseCapture += (_, _) =>
        {
            if (DataContext is AudioPopupVm v) v.UserInteracting = false;
        };
    }

    /// <summary>Raised by the panel's close chip; the host decides what closing
    /// means.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Raised by a header press so the host can start its own drag
    /// (<c>DragMove</c> for the popup window).</summary>
    public event EventHandler? HeaderDragRequested;

    /// <summary>Start the 1 s refresh ticker (idempotent).</summary>
    public void Start() => _timer.Start();

    /// <summary>Stop the refresh ticker (idempotent).</summary>
    public void Stop() => _timer.Stop();

    // --- Room-cutout chrome mode ---

    /// <summary>Switch to the grey room-cutout chrome: strip the frame and
    /// drop shadow, slim chassis metal, pumpkin control-panel glow, and open
    /// combo dropdowns at the click point. Call right after the panel gets its
    /// final size and DataContext (XAML defaults remain the standalone window).</summary>
    public void UseRoomChrome(double width, double height)
    {
        Width = width;
        Height = height;

        Bezel.Margin = new Thickness(0);
        Bezel.Padding = new Thickness(5);
        Bezel.CornerRadius = new CornerRadius(8);
        Bezel.Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x0A, 0x0D));

        Card.CornerRadius = new CornerRadius(4);
        Card.Effect = null;
        Card.BorderThickness = new Thickness(1.5);
        Card.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xB3, 0x5C));
        Glow.Visibility = Visibility.Visible;

        // Registered only in room mode; every ComboBox inside the panel gets this handler on its
        // own Loaded event, or right away if it is already loaded.
        HookCombos(this);
    }

    private static void HookCombos(DependencyObject d)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(d))
        {
            if (child is ComboBox cb)
            {
                if (cb.IsLoaded) ComboLoaded_RoomMode(cb, new RoutedEventArgs(FrameworkElement.LoadedEvent, cb));
                else cb.Loaded += ComboLoaded_RoomMode;
            }
            if (child is DependencyObject c) HookCombos(c);
        }
    }

    /// <summary>
    /// Called once per loaded ComboBox; anything else that raises Loaded is ignored.
    /// </summary>
    private static void ComboLoaded_RoomMode(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not ComboBox cb) return;
        // Forces the template so PART_Popup exists before first open.
        cb.ApplyTemplate();
        if (cb.Template?.FindName("PART_Popup", cb) is Popup popup)
        {
            popup.Placement = PlacementMode.MousePoint; // opens at the click point
            // The dropdown keeps at least the combo's width even though it is no longer anchored
            // under it.
            if (popup.Child is FrameworkElement fe) fe.MinWidth = cb.ActualWidth;
        }
    }

    /// <summary>
    /// Walks up from the hit element to see whether it sits inside a Slider.
    /// </summary>
    private static bool IsInSlider(DependencyObject? d)
    {
        while (d != null)
        {
            if (d is Slider) return true;
            // Visual-tree parents for visuals; logical parents for content elements such as Run,
            // which VisualTreeHelper rejects.
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    // --- Hook surface (the host raises these upward) ---

    private void Close_Click(object sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        HeaderDragRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Clears the gaming profile selection.</summary>
    private void ClearGaming_Click(object sender, RoutedEventArgs e)
    {
        // Clearing is done through the VM; the view holds no selection state.
        if (DataContext is AudioPopupVm vm) vm.GamingProfile = null;
    }
}
