/*
 * Holds one checklist row's display state. Kind, title and fix command are fixed at construction,
 * while Apply sets state, detail and banner text together, so the three never disagree. Each
 * setter goes through SetProperty so bound views are notified.
 */
using BeldaLin.Core.Beta;
using System.Windows.Input;

namespace BeldaLin.App.ViewModels.Beta
{
    /// <summary>One optimize-checklist row: live state + detail + its Fix command.</summary>
    public sealed class MasterBadgeVm : ViewModelBase
    {
        private BadgeState _state;
        private string _text = "UNKNOWN";
        private string _detail = string.Empty;

        public MasterBadgeVm(MasterItemKind kind, string title, ICommand fixCommand)
        {
            Kind = kind;
            Title = title;
            FixCommand = fixCommand;
        }

        public MasterItemKind Kind { get; }
        public string Title { get; }
        public ICommand FixCommand { get; }

        public BadgeState State { get => _state; private set => SetProperty(ref _state, value); }
        public string Text { get => _text; private set => SetProperty(ref _text, value); }
        public string Detail { get => _detail; private set => SetProperty(ref _detail, value); }

        public void Apply(BadgeState state, string detail)
        {
            State = state;
            Detail = detail;
            // Any state other than Locked or Drift gets UNKNOWN, the same text the row shows
            // before its first Apply.
            Text = state switch
            {
                BadgeState.Locked => "LOCKED / OPTIMAL",
                BadgeState.Drift => "DRIFT DETECTED - CLICK TO FIX",
                _ => "UNKNOWN"
            };
        }
    }
}
