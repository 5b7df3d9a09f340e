using System;

namespace BeldaLin.App.ViewModels;

/// <summary>
/// Row for one Windows service. IsTicked means it is on the disable list, and IsSelected is only an
/// alias for it.
/// </summary>
public class ServiceItemVm : ViewModelBase
{
    private bool _isTicked;
    private bool _isAlreadyOff;
    private bool _isRunning;
    private bool _isMicrosoft;
    private bool _isThirdParty;
    private string _tier;
    private string _whatBreaks;
    private bool _isLocked;
    private string _lockedReason;
    private bool _suggestedSafeMark;

    /// <summary>
    /// Invoked after <see cref="IsTicked"/> changes (managed-bundle undo tracking, binding-driven toggles).
    /// Set by MainViewModel when building rows; standalone construction leaves this null (the safer default of
    /// doing nothing), so a row only reports its own toggles through here.
    /// </summary>
    public Action<ServiceItemVm>? TickedChanged { get; set; }

    public bool IsTicked
    {
        get => _isTicked;
        set
        {
            // IsLocked rows are forced unchecked and disabled in the UI, but a programmatic
            // IsSelected set can route through IsTicked before the row knows it's locked (CRITICAL-D9).
            // Refuse the tick at the single funnel both entry points share — IsSelected
            // is just an alias of IsTicked at UI level.
            if (IsLocked && value) return;
            // Unticking stays allowed on locked rows, which the IsLocked setter relies on.
            if (SetProperty(ref _isTicked, value))
            {
                OnPropertyChanged(nameof(IsSelected));
                OnPropertyChanged(nameof(IsSuggestedSafe));
                OnPropertyChanged(nameof(HasInlineWarning));
                OnPropertyChanged(nameof(InlineWarning));
                OnPropertyChanged(nameof(SecondaryText));
                // Called only when the value actually changes, so setting the same value is not
                // reported for undo tracking.
                TickedChanged?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Amber override on the row — set by MainViewModel. Marks the row as suggested-safe
    /// without reformatting the secondary text.
    /// </summary>
    public bool SuggestedSafeMark
    {
        get => _suggestedSafeMark;
        set
        {
            if (SetProperty(ref _suggestedSafeMark, value))
                OnPropertyChanged(nameof(IsSuggestedSafe));
        }
    }

    /// <summary>UI flag: this row carries an amber Suggested-safe mark (set by MainViewModel).</summary>
    public bool IsSuggestedSafe => SuggestedSafeMark && IsTicked;
    public bool IsSelected // UI alias for IsTicked — keeps ServicesView's IsChecked binding working
    {
        get => IsTicked;
        set => IsTicked = value;
    }
    public bool IsAlreadyOff { get => _isAlreadyOff; set => SetProperty(ref _isAlreadyOff, value); }
    public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public bool IsRunning { get => _isRunning; set => SetProperty(ref _isRunning, value); }
    public string StartType { get => _startType; set => SetProperty(ref _startType, value); }
    public string Reason { get => _reason; set => SetProperty(ref _reason, value); }

    public bool IsMicrosoft
    {
        get => _isMicrosoft;
        set
        {
            // The dependent texts are recomputed on every change because they are computed
            // getters, not stored values.
            if (SetProperty(ref _isMicrosoft, value))
            {
                OnPropertyChanged(nameof(PublisherKindText));
                OnPropertyChanged(nameof(KindText));
                OnPropertyChanged(nameof(HasInlineWarning));
                OnPropertyChanged(nameof(InlineWarning));
                OnPropertyChanged(nameof(SecondaryText));
            }
        }
    }

    public bool IsThirdParty { get => _isThirdParty; set => SetProperty(ref _isThirdParty, value); }

    /// <summary>Second chip beside Tier: "Microsoft" or "Third-party".</summary>
    public string PublisherKindText => IsMicrosoft ? "Microsoft" : "Third-party";
    public string KindText => PublisherKindText; // legacy alias; same string

    public string Tier
    {
        get => _tier;
        set
        {
            if (SetProperty(ref _tier, value))
            {
                OnPropertyChanged(nameof(TierChipText));
                OnPropertyChanged(nameof(HasInlineWarning));
                OnPropertyChanged(nameof(InlineWarning));
                OnPropertyChanged(nameof(SecondaryText));
            }
        }
    }

    public string TierChipText => string.IsNullOrWhiteSpace(Tier) ? string.Empty : Tier;

    /// <summary>What stops when you turn it off (catalog-backed); empty if unknown.</summary>
    public string WhatBreaks
    {
        get => _whatBreaks;
        set
        {
            if (SetProperty(ref _whatBreaks, value))
            {
                OnPropertyChanged(nameof(InlineWarning));
                OnPropertyChanged(nameof(SecondaryText));
            }
        }
    }

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (SetProperty(ref _isLocked, value))
            {
                // A row that just locked must come off the disable list, whichever path locked it.
                if (value && _isTicked) IsTicked = false;
            }
        }
    }

    public string LockedReason
    {
        get => _lockedReason;
        set => SetProperty(ref _lockedReason, value);
    }

    /// <summary>
    /// Warns only on ticked Microsoft services that have no tier, or the tier "None". Third-party
    /// rows never warn.
    /// </summary>
    public bool HasInlineWarning =>
        IsTicked
        && IsMicrosoft
        && (string.IsNullOrWhiteSpace(Tier) || string.Equals(Tier, "None", StringComparison.OrdinalIgnoreCase));

    public string InlineWarning
    {
        get
        {
            if (!HasInlineWarning) return string.Empty;
            if (string.IsNullOrWhiteSpace(WhatBreaks))
                return "Not on our checked list — stop it only if you know what it does";
            return WhatBreaks;
        }
    }

    public string SecondaryText
    {
        get
        {
            // Priority: inline warning, then WhatBreaks, then Reason, then empty.
            if (HasInlineWarning) return InlineWarning;
            if (!string.IsNullOrWhiteSpace(WhatBreaks)) return WhatBreaks;
            // Fallback: the structural reason.
            if (!string.IsNullOrWhiteSpace(Reason)) return Reason;
            return string.Empty;
        }
    }

    private string _displayName = string.Empty;
    private string _name = string.Empty;
    private string _startType = string.Empty;
    private string _reason = string.Empty;
}
