/*
 * Wraps a detected game and its last-played time for the digest list.
 */
using System;
using BeldaLin.Core.Models;

namespace BeldaLin.App.ViewModels.Companion;

/// <summary>A recently played game in the digest list.</summary>
public class DigestGameVm : ViewModelBase
{
    public DetectedGame Game { get; }
    public string Title => Game.Title;
    public DateTime? LastPlayed { get; }

    /// <summary>
    /// The time is converted to local before formatting. With no play time the text is empty.
    /// </summary>
    public string LastPlayedText => LastPlayed is DateTime played
        ? NewsPageVm.FormatRelativeTime(played.ToLocalTime())
        : string.Empty;

    public DigestGameVm(DetectedGame game, DateTime? lastPlayed)
    {
        Game = game ?? throw new ArgumentNullException(nameof(game));
        LastPlayed = lastPlayed;
    }

    public override string ToString() => Title;
}
