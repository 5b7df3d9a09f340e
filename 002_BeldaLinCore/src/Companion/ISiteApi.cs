using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion;

/// <summary>
/// The companion site's calls, as <see cref="SiteApi"/> makes them; a failure comes back as a
/// result value.
/// </summary>
public interface ISiteApi
{
    /// <summary>
    /// News and patch notes are fetched by a key, while TrackGameAsync takes the game's title.
    /// </summary>
    Task<NewsApiResult> GetNewsAsync(string key, CancellationToken ct = default);
    Task<NewsApiResult> GetPatchAsync(string key, CancellationToken ct = default);
    Task<CalendarApiResult> GetCalendarAsync(CancellationToken ct = default);
    Task<TrackGameApiResult> TrackGameAsync(string title, CancellationToken ct = default);
    Task<ProvidersApiResult> GetProvidersAsync(CancellationToken ct = default);
    /// <summary>
    /// CreateHandshakeAsync starts a handshake. PollHandshakeAsync is then called with its session.
    /// </summary>
    Task<HandshakeStartApiResult> CreateHandshakeAsync(CancellationToken ct = default);
    Task<HandshakePollApiResult> PollHandshakeAsync(string session, CancellationToken ct = default);
    /// <summary>
    /// There are two overloads: one takes locally detected games, the other takes items already
    /// shaped for sync. The token may be null in both.
    /// </summary>
    Task<SyncApiResult> SyncGamesAsync(string? token, IReadOnlyList<DetectedGame> games, CancellationToken ct = default);
    Task<SyncApiResult> SyncGamesAsync(string? token, IReadOnlyList<SyncedGameItem> games, CancellationToken ct = default);
    Task<StatusApiResult> GetStatusAsync(string? token, CancellationToken ct = default);
    Task<QrCodeApiResult> GetQrCodeAsync(string? token, CancellationToken ct = default);
}
