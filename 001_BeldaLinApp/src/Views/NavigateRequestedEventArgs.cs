using System.Windows;

namespace BeldaLin.App.Views;

/// <summary>Reusable in-app navigation command from a page (View → host).</summary>
public class NavigateRequestedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// The target page's name, handed to the host as given.
    /// </summary>
    public string PageName { get; }
    public NavigateRequestedEventArgs(RoutedEvent routedEvent, object source, string pageName)
        : base(routedEvent, source) => PageName = pageName;
}
