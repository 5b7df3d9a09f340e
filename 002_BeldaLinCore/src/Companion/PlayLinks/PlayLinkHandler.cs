using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion.Library;

namespace BeldaLin.Core.Companion.PlayLinks;

/// <summary>What a play link did.</summary>
public enum PlayLinkOutcome
{
    /// <summary>The link names no game; the hub is brought forward.</summary>
    ShowHub,
    Launched,
    /// <summary>The game is known but its launcher link or exe was refused or failed to start.</summary>
    LaunchFailed,
    /// <summary>The game is in the library but has no launch link or exe on this PC.</summary>
    NotInstalled,
    GameNotFound,
    /// <summary>Not a play link this app reads; nothing happens.</summary>
    Invalid
}

public sealed record PlayLinkResult(PlayLinkOutcome Outcome, LibraryGame? Game = null);

/// <summary>
/// Handles the site's play links, <c>aldabexnews://play/&lt;game id&gt;</c> (the id the library
/// sync sends), which Windows hands over as <c>--play "&lt;link&gt;"</c> once
/// <see cref="ProtocolRegistration"/> is on. A bare <c>aldabexnews:</c> link just shows the hub.
/// </summary>
public sealed class PlayLinkHandler
{
    public const string Scheme = "aldabexnews";

    private readonly Func<IReadOnlyList<LibraryGame>> _games;
    private readonly IProcessStarter _starter;

    public PlayLinkHandler(Func<IReadOnlyList<LibraryGame>> games, IProcessStarter starter)
    {
        _games = games ?? throw new ArgumentNullException(nameof(games));
        _starter = starter ?? throw new ArgumentNullException(nameof(starter));
    }

    public PlayLinkResult Handle(string? uri)
    {
        var link = (uri ?? string.Empty).Trim();
        if (link.Length == 0 || link.Length > 300 || !link.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
            return new PlayLinkResult(PlayLinkOutcome.Invalid);

        var rest = link[(Scheme.Length + 1)..].Trim('/');
        if (rest.Length == 0 || string.Equals(rest, "open", StringComparison.OrdinalIgnoreCase))
            return new PlayLinkResult(PlayLinkOutcome.ShowHub);
        if (!rest.StartsWith("play/", StringComparison.OrdinalIgnoreCase))
            return new PlayLinkResult(PlayLinkOutcome.Invalid);

        string id;
        try { id = Uri.UnescapeDataString(rest["play/".Length..]).Trim(); }
        catch (UriFormatException) { return new PlayLinkResult(PlayLinkOutcome.Invalid); }
        if (id.Length == 0 || id.Length > 80 || id.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or ':' or '-')))
            return new PlayLinkResult(PlayLinkOutcome.Invalid);

        var game = _games().FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase));
        if (game == null) return new PlayLinkResult(PlayLinkOutcome.GameNotFound);
        if (string.IsNullOrEmpty(game.LaunchUri) && string.IsNullOrEmpty(game.ExecutablePath))
            return new PlayLinkResult(PlayLinkOutcome.NotInstalled, game);
        return new PlayLinkResult(Launch(game, _starter) ? PlayLinkOutcome.Launched : PlayLinkOutcome.LaunchFailed, game);
    }

    /// <summary>
    /// Starts a game through its launcher link (allow-listed by <see cref="LauncherLinkOpener"/>),
    /// or a custom game's exe directly when it has no link.
    /// </summary>
    public static bool Launch(LibraryGame game, IProcessStarter starter)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(starter);
        if (!string.IsNullOrEmpty(game.LaunchUri))
            return LauncherLinkOpener.TryOpen(game.LaunchUri, starter);
        if (string.IsNullOrEmpty(game.ExecutablePath)) return false;
        try
        {
            starter.Start(game.ExecutablePath);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
