namespace BeldaLin.Core.Companion.PlayLinks;

/// <summary>What the game-start notification does.</summary>
public enum PopupAction
{
    None,
    BadgeOnly,
    Show
}
