using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace BeldaLin.App.ViewModels;

/// <summary>
/// Row for one running program. Mode is the single source of truth; Bucket and IsSelected are views
/// of it, so every Mode change also raises both.
/// </summary>
public class ProcessItemVm : ViewModelBase
{
    private string _suggestedBucket;
    private bool _isLocked;
    private string _warning;
    private bool _isMicrosoft;
    private bool _isSystem;
    private bool _isProtected;
    private bool _cageEligible;
    private double _memoryMB;
    private int _threads;
    private double _cpuPercent;
    private bool _reopenAfter;
    private bool _ecoQoS;
    private bool _suggestedSafeMark;

    /// <summary>
    /// Fills ModeOptions up front, so a fresh row offers Ignore/Close/Freeze before any flag is
    /// set.
    /// </summary>
    public ProcessItemVm()
    {
        UpdateModeOptions();
    }

    /// <summary>
    /// Optional hook that lets the host (MainViewModel) prompt-and-confirm a warning before warning+Close/Freeze finalizes
    /// Set by MainViewModel when constructing rows; null in unit-test / standalone-construction paths, in
    /// which case warning is treated as not-blocking and the original Warning setter behavior is preserved.
    /// </summary>
    public Func<ProcessItemVm, string, bool>? ConfirmWarning { get; set; }

    private string _name = string.Empty;
    private string _publisher = string.Empty;
    private string _path = string.Empty;
    private int _processCount = 1;

    /// <summary>
    /// Invoked after Mode changes (IsSelected/IsSuggestedSafe stay aligned for aggregate views). Set by
    /// MainViewModel when building rows; standalone construction leaves this null (no-op).
    /// </summary>
    public Action<ProcessItemVm>? ModeChanged { get; set; }

    private string _mode = "Ignore";
    private string _suggested = string.Empty;
    private string _lockedReason = string.Empty;
    private string _reason = string.Empty;
    private string _priority = "Normal";

    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Publisher { get => _publisher; set => SetProperty(ref _publisher, value); }
    public string Path { get => _path; set => SetProperty(ref _path, value); }
    public int ProcessCount { get => _processCount; set => SetProperty(ref _processCount, value); }

    public string Mode
    {
        get => _mode;
        set
        {
            // A locked row rejects every Mode change, including a change back to Ignore. The
            // IsLocked setter already forces Ignore.
            if (IsLocked) return;
            // Cage requires CageEligible; ignore programmatic/UI sets that bypass the guard.
            if (string.Equals(value, "Cage", StringComparison.OrdinalIgnoreCase) && !CageEligible)
                return;
            // Case-sensitive compare, so "close" and "Close" count as different values and both
            // get stored.
            if (_mode == value) return;

            // A Close/Freeze/Cage change on a warning-flagged row must be
            // confirmed before the value is accepted; decline (or no wired prompt) leaves Mode unchanged.
            if (!string.IsNullOrWhiteSpace(Warning)
                && !string.Equals(value, "Ignore", StringComparison.OrdinalIgnoreCase)
                && ConfirmWarning != null
                && !ConfirmWarning(this, value))
                return;

            // The ConfirmWarning prompt runs before this line, so a declined change never raises
            // PropertyChanged or ModeChanged.
            if (SetProperty(ref _mode, value))
            {
                OnPropertyChanged(nameof(Bucket)); // Mode and Bucket have the same value
                OnPropertyChanged(nameof(IsSelected));
                OnPropertyChanged(nameof(IsSuggestedSafe));
                // Raised last, after all property notifications, so the host sees a consistent
                // Bucket and IsSelected.
                ModeChanged?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Accent-green override on the row. Owned by MainViewModel ("Select all safe tabs") — set true on the rows
    /// the Pro picked.
    /// </summary>
    public bool SuggestedSafeMark
    {
        get => _suggestedSafeMark;
        set
        {
            // IsSuggestedSafe also depends on IsSelected, which the Mode setter refreshes
            // separately.
            if (SetProperty(ref _suggestedSafeMark, value))
                OnPropertyChanged(nameof(IsSuggestedSafe));
        }
    }

    /// <summary>UI flag: this row is accent-highlighted as one of Pro's picks.</summary>
    public bool IsSuggestedSafe => SuggestedSafeMark && IsSelected;

    /// <summary>UI-facing ComboBox binding (Play Safe / Close / Freeze / Cage).</summary>
    public string Bucket
    {
        get => Mode;
        set => Mode = value;
    }

    /// <summary>UI toggle: checked = not Ignore (Close/Freeze/Cage). Setting true restores the suggested action or Close.</summary>
    public bool IsSelected
    {
        get => !string.Equals(Mode, "Ignore", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (IsLocked) return;
            // Turning the toggle on when it is already on leaves the current Close/Freeze/Cage
            // choice untouched.
            if (value)
            {
                if (string.Equals(Mode, "Ignore", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: SuggestedBucket "Freeze" restores Freeze. If it is null, empty or Ignore,
                    // the row falls back to Close.
                    var restore = !string.IsNullOrEmpty(SuggestedBucket) && !string.Equals(SuggestedBucket, "Ignore", StringComparison.OrdinalIgnoreCase) ? SuggestedBucket : "Close";
                    // Re-check Cage eligibility — the row may have lost background-app detection since it was set.
                    if (string.Equals(restore, "Cage", StringComparison.OrdinalIgnoreCase) && !CageEligible)
                        restore = "Close";
                    // Goes through the Mode setter, so a warning row can still be declined here
                    // and the toggle stays unchecked.
                    Mode = restore;
                }
            }
            else
            {
                Mode = "Ignore";
            }
        }
    }

    public string Suggested { get => _suggested; set => SetProperty(ref _suggested, value); }

    /// <summary>
    /// The scanner's original recommendation for this row. Set by MainViewModel when it builds ViewModels from scan results.
    /// Drives the "Suggested: X" label text.
    /// </summary>
    public string SuggestedBucket
    {
        get => _suggestedBucket;
        set
        {
            if (SetProperty(ref _suggestedBucket, value))
                UpdateSuggestedText();
        }
    }

    private void UpdateSuggestedText()
    {
        // Uses the field, not Suggested, so the label can be rebuilt from the raw scanner value
        // whenever CageEligible flips.
        var suggestedText = _suggestedBucket;
        // Don't label a row "Cage" suggestion if it's no longer Cage-eligible.
        if (!CageEligible && string.Equals(suggestedText, "Cage", StringComparison.OrdinalIgnoreCase))
            suggestedText = null;
        // Ignore and empty both produce no label. Example: "Freeze" gives "Suggested: Freeze".
        Suggested = !string.IsNullOrEmpty(suggestedText) && !string.Equals(suggestedText, "Ignore", StringComparison.OrdinalIgnoreCase)
            ? $"Suggested: {suggestedText}"
            : string.Empty;
    }

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (SetProperty(ref _isLocked, value))
            {
                // This runs before Mode is reset, so the ComboBox already holds only Ignore when
                // the Ignore notification arrives.
                UpdateModeOptions();
                // Mode must drop to Ignore when a process locks — otherwise a previously-allowed Close/Freeze/Cage
                // stays in Mode even though the lock now gates the effective value (CRITICAL-D4).
                if (value && _mode != "Ignore")
                {
                    // Writes the field directly, because the Mode setter returns early once
                    // IsLocked is true.
                    _mode = "Ignore";
                    OnPropertyChanged(nameof(Mode));
                    OnPropertyChanged(nameof(Bucket));
                    OnPropertyChanged(nameof(IsSelected));
                    ModeChanged?.Invoke(this);
                }
            }
        }
    }

    public string LockedReason
    {
        get => _lockedReason;
        set => SetProperty(ref _lockedReason, value);
    }

    public string Warning
    {
        get => _warning;
        set
        {
            if (SetProperty(ref _warning, value))
                OnPropertyChanged(nameof(HasWarning));
        }
    }
    /// <summary>
    /// A value of only spaces counts as no warning, which matches the check in the Mode setter.
    /// </summary>
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
    public bool IsMicrosoft { get => _isMicrosoft; set => SetProperty(ref _isMicrosoft, value); }
    public bool IsSystem { get => _isSystem; set => SetProperty(ref _isSystem, value); }
    public bool IsProtected { get => _isProtected; set => SetProperty(ref _isProtected, value); }

    // Refresh the available Mode menu + Suggested label when cage eligibility flips for a row,
    // since UpdateModeOptions() and UpdateSuggestedText() consume CageEligible but would otherwise stay stale.
    public bool CageEligible
    {
        get => _cageEligible;
        set
        {
            // An existing Cage Mode is not cleared here when eligibility is lost. Only the menu
            // and the label update.
            if (SetProperty(ref _cageEligible, value))
            {
                UpdateModeOptions();
                UpdateSuggestedText();
            }
        }
    }

    public string Reason { get => _reason; set => SetProperty(ref _reason, value); }
    public double MemoryMB { get => _memoryMB; set => SetProperty(ref _memoryMB, value); }
    public int Threads { get => _threads; set => SetProperty(ref _threads, value); }
    public double CpuPercent { get => _cpuPercent; set => SetProperty(ref _cpuPercent, value); }
    public bool ReopenAfter { get => _reopenAfter; set => SetProperty(ref _reopenAfter, value); }
    public string Priority { get => _priority; set => SetProperty(ref _priority, value); }
    public bool EcoQoS { get => _ecoQoS; set => SetProperty(ref _ecoQoS, value); }

    /// <summary>
    /// Cleared and refilled in place rather than replaced, so bindings keep the same collection
    /// instance.
    /// </summary>
    public ObservableCollection<string> ModeOptions { get; } = new ObservableCollection<string> { };
    public ObservableCollection<string> BucketOptions => ModeOptions; // UI compatibility alias
    public ObservableCollection<string> PriorityOptions { get; } = new ObservableCollection<string> { "Normal", "BelowNormal", "Idle" };

    /// <summary>
    /// ModeOptions tracks CageEligible so Cage stays hidden unless the row qualified
    /// for a background-app cage.
    ///
    /// (Re)populates ModeOptions from current state: locked rows stay Ignore-only;
    /// otherwise Close/Freeze are always available and Cage is added when CageEligible.
    /// Called on construction and whenever IsLocked (or the row's cage eligibility) changes.
    /// </summary>
    public void UpdateModeOptions()
    {
        // Ignore is always first, so every state, locked or not, offers a way back to doing
        // nothing.
        ModeOptions.Clear();

        // Locked rows stay Ignore-only so the UI switches to read-only.
        if (IsLocked)
        {
            ModeOptions.Add("Ignore");
            return;
        }

        if (CageEligible)
        {
            // Cage-eligible: offer the full set including Cage.
            ModeOptions.Add("Ignore");
            ModeOptions.Add("Close");
            ModeOptions.Add("Freeze");
            ModeOptions.Add("Cage");
        }
        else
        {
            // Close and Freeze are always available for unlocked rows.
            ModeOptions.Add("Ignore");
            ModeOptions.Add("Close");
            ModeOptions.Add("Freeze");
        }
    }
}
