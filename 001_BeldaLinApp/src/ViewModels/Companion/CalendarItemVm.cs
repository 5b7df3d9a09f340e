/*
 * A display row for one release date, with a days-left label and a button that opens its link.
 */
using System.Windows.Input;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion;

namespace BeldaLin.App.ViewModels.Companion;

/// <summary>One upcoming release on the "Coming up" tab.</summary>
public class CalendarItemVm : ViewModelBase
{
    public string GameTitle { get; init; } = string.Empty;
    public string DateString { get; init; } = string.Empty;
    public int DaysRemaining { get; init; }
    public string? ImageUrl { get; init; }
    public string? Url { get; init; }
    public string? Type { get; init; }

    /// <summary>
    /// Examples: 0 or a past date gives "Out today", 1 gives "Tomorrow", and 5 gives "In 5 days".
    /// </summary>
    public string DaysText => DaysRemaining switch
    {
        <= 0 => "Out today",
        1 => "Tomorrow",
        _ => $"In {DaysRemaining} days"
    };

    public bool HasUrl => SiteApi.IsWebLink(Url);
    public ICommand OpenCommand { get; }

    public CalendarItemVm(IProcessStarter? processStarter = null)
    {
        // The predicate keeps the command off when there is no process starter, which the
        // null-forgiving call relies on.
        OpenCommand = new RelayCommand(() => SafeLink.TryOpen(Url, processStarter!), () => processStarter != null && HasUrl);
    }

    public override string ToString() => $"{GameTitle} ({DateString})";
}
