/*
 * Wraps one TweakStatus for display and derives a severity chip, short texts and flags from it.
 * Update swaps in a new status and raises PropertyChanged with an empty name, which WPF treats as
 * all properties changed. The three commands are assigned from outside.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using BeldaLin.Core.Tweaks;

namespace BeldaLin.App.ViewModels;

public class TweakItemVm : INotifyPropertyChanged
{
    private TweakStatus _status;

    public TweakStatus Model => _status;

    public string Id => _status.Definition.Id;

    public string Title => _status.Definition.Title;

    public string Location => _status.Definition.Location;

    public string WindowsDefault => _status.Definition.WindowsDefault;

    public string WhyPlacebo => _status.Definition.WhyPlacebo;

    /// <summary>
    /// Prefers Source when it has text. Otherwise it falls back to SourceUrl.
    /// </summary>
    public string SourceUrl => string.IsNullOrWhiteSpace(_status.Definition.Source)
        ? _status.Definition.SourceUrl
        : _status.Definition.Source;

    /// <summary>
    /// A missing verdict counts as "Placebo", which makes a detected tweak Useless.
    /// </summary>
    public string Verdict => _status.Definition.Verdict ?? "Placebo";

    public bool IsDetected => _status.IsDetected;

    public string CurrentValueDescription => _status.CurrentValueDescription;

    public bool CanUndo => _status.CanUndo;

    public bool HasBackup => _status.HasBackup;

    public bool IsOnPc => _status.IsDetected;

    /// <summary>
    /// A tweak that is not detected is Ok. A detected tweak is Harmful only when its verdict equals
    /// "Harmful", ignoring case; any other verdict makes it Useless.
    /// </summary>
    public TweakChip Chip => !_status.IsDetected
        ? TweakChip.Ok
        : string.Equals(Verdict, "Harmful", System.StringComparison.OrdinalIgnoreCase)
            ? TweakChip.Harmful
            : TweakChip.Useless;

    public string ChipText => Chip switch
    {
        TweakChip.Harmful => "Harmful",
        TweakChip.Useless => "Useless",
        _ => "OK",
    };

    public string WhyLine => FirstSentence(_status.Definition.WhyPlacebo);

    /// <summary>
    /// Cuts at the first period that is followed by a space and keeps the period, so "Does nothing.
    /// It is ignored." becomes "Does nothing.". Text without ". " is returned whole after trimming.
    /// </summary>
    public static string FirstSentence(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        text = text.Trim();
        var cut = text.IndexOf(". ", System.StringComparison.Ordinal);
        return cut < 0 ? text : text[..(cut + 1)];
    }

    public string StatusBadgeText => _status.IsDetected
        ? "Found"
        : "Not found (default)";

    /// <summary>
    /// Needs both conditions: the tweak is present and the status allows undo.
    /// </summary>
    public bool CanRestoreDefault => _status.IsDetected && _status.CanUndo;

    public bool CanPutBack => _status.HasBackup;

    public ICommand? RestoreDefaultCommand { get; set; }

    public ICommand? PutBackCommand { get; set; }

    public ICommand? OpenSourceCommand { get; set; }

    public TweakItemVm(TweakStatus status)
    {
        _status = status;
    }

    public void Update(TweakStatus status)
    {
        _status = status;
        OnPropertyChanged(string.Empty);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
