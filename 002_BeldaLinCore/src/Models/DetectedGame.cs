using System.Text.Json.Serialization;

namespace BeldaLin.Core.Models;

/// <summary>
/// Locally detected game (Steam/Epic/Xbox/GOG/etc) with resolved install
/// path and the launcher-specific launch URI.
/// </summary>
public class DetectedGame
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Launcher { get; set; } = string.Empty;
    public string? AppId { get; set; }
    public string? InstallPath { get; set; }
    public string? ExecutablePath { get; set; }
    public List<string> ProcessNames { get; set; } = new();

    /// <summary>
    /// Canonical action URI for the game, or <c>null</c> when none is known.
    /// </summary>
    public string? LaunchUri { get; set; }

    /// <summary>
    /// Time of the most recent play session, or <c>null</c> when the
    /// launcher reported no last-played signal.
    /// </summary>
    public DateTime? LastPlayed { get; set; }
}

/// <summary>
/// Legacy installed-game item shape. New writes should prefer
/// <see cref="DetectedGame"/>, which carries the install path and
/// executable path.
/// </summary>
public class SyncedGameItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Launcher { get; set; } = string.Empty;
    public string? AppId { get; set; }
    public string? LaunchUri { get; set; }
    /// <summary>
    /// Milliseconds, unlike DetectedGame.LastPlayed which is a DateTime.
    /// </summary>
    public long? LastPlayedMs { get; set; }
}
