using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.News;
using BeldaLin.Core.Platform;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BeldaLin.App.Views.Companion;

/// <summary>
/// The embedded AldaBex News site in a WebView2. It is live only while
/// <see cref="NewsWebViewPolicy.ShouldBeLive"/> says so; otherwise the WebView2 is disposed, so
/// its browser processes go away during a game. Every navigation and new window goes through
/// <see cref="NewsLinkPolicy.Decide"/>.
/// </summary>
public partial class AldaBexNewsView : UserControl
{
    private readonly RealProcessStarter _browser = new();
    private WebView2? _web;
    private bool _hold;
    private bool _windowHidden;
    private bool _gameModeOn;

    /// <summary>Escape was pressed on the page (the room closes its monitor).</summary>
    public event EventHandler? EscapePressed;

    /// <summary>The room holds the page while its monitor screen is closed.</summary>
    public bool Hold { get => _hold; set { _hold = value; UpdateLive(); } }

    /// <summary>The window is hidden, minimised or resting during a game.</summary>
    public bool WindowHidden { get => _windowHidden; set { _windowHidden = value; UpdateLive(); } }

    public bool GameModeOn { get => _gameModeOn; set { _gameModeOn = value; UpdateLive(); } }

    public AldaBexNewsView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) => UpdateLive();
        // The WebView2 hands Escape on as a key event, so this sees it from the page too.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            EscapePressed?.Invoke(this, EventArgs.Empty);
        };
    }

    private void UpdateLive()
    {
        bool live = NewsWebViewPolicy.ShouldBeLive(IsVisible && !_hold, _gameModeOn, _windowHidden);
        if (live && _web == null)
        {
            // Its browser data goes under the program's data folder: beside the exe, under Program
            // Files, a standard user can't write it and the page stays blank.
            _web = new WebView2 { CreationProperties = new CoreWebView2CreationProperties
                { UserDataFolder = System.IO.Path.Combine(RealAppDataStore.DefaultFolder(), "WebView2") } };
            _web.NavigationStarting += OnNavigationStarting;
            _web.CoreWebView2InitializationCompleted += OnCoreReady;
            Host.Children.Add(_web);
            _web.Source = new Uri(NewsLinkPolicy.HomeUrl);
        }
        else if (!live && _web != null)
        {
            Host.Children.Remove(_web);
            _web.Dispose();
            _web = null;
        }
        PausedText.Visibility = _web == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnCoreReady(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        if (e.IsSuccess && sender is WebView2 { CoreWebView2: { } core })
            core.NewWindowRequested += OnNewWindowRequested;
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        switch (NewsLinkPolicy.Decide(e.Uri))
        {
            case NewsLinkDecision.AllowInApp:
                return;
            case NewsLinkDecision.OpenInBrowser:
                OpenInBrowser(e.Uri);
                break;
        }
        e.Cancel = true;
    }

    /// <summary>Links that open a new window stay in this view or go to the browser; no popup window is made.</summary>
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        switch (NewsLinkPolicy.Decide(e.Uri))
        {
            case NewsLinkDecision.AllowInApp:
                _web?.CoreWebView2?.Navigate(e.Uri);
                break;
            case NewsLinkDecision.OpenInBrowser:
                OpenInBrowser(e.Uri);
                break;
        }
    }

    private void OpenInBrowser(string url) => SafeLink.TryOpen(url, _browser);
}
