/*
 * Defines the desk wall, the one room coordinate system: a 2000×1116 photo with its camera
 * targets, clickable hotspots and poster corner quads, all built once into the static Desk
 * instance. Target resolves camera targets by id for the camera geometry, and pm turns poster
 * corners into fractions of the photo size.
 */
using System.Linq;
using System.Windows;

namespace BeldaLin.App.Views;

/// <summary>The room's coordinate system: the photo's pixel size plus the camera targets, hotspots
/// and poster frames authored against it. All wall rects are authored against THIS photo — not the
/// viewport — and the camera maps them to the viewport.</summary>
public sealed class RoomWall
{
    public const string MonitorTarget = "monitor";
    public const string AudioTarget = "audio";

    public string Id { get; }
    public double PhotoWidth { get; }
    public double PhotoHeight { get; }
    public System.Collections.Generic.IReadOnlyList<CameraTarget> Targets { get; }
    public System.Collections.Generic.IReadOnlyList<WallHotspot> Hotspots { get; }
    public System.Collections.Generic.IReadOnlyList<PosterFrame> Posters { get; }
    public PosterFrame? Sign { get; }

    public RoomWall(string id, double photoWidth, double photoHeight,
        System.Collections.Generic.IReadOnlyList<CameraTarget> targets,
        System.Collections.Generic.IReadOnlyList<WallHotspot> hotspots,
        System.Collections.Generic.IReadOnlyList<PosterFrame>? posters = null,
        PosterFrame? sign = null)
    {
        Id = id; PhotoWidth = photoWidth; PhotoHeight = photoHeight;
        // A null poster list becomes an empty array, so callers can enumerate Posters without a
        // null check; Sign alone may stay null.
        Targets = targets; Hotspots = hotspots; Posters = posters ?? System.Array.Empty<PosterFrame>(); Sign = sign;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and the first match wins. An unknown id throws instead
    /// of returning null, so RoomCamera.AudioPanelScale depends on the "audio" target existing
    /// here.
    /// </summary>
    public CameraTarget Target(string id) =>
        Targets.FirstOrDefault(t => t.Id == id) ?? throw new System.ArgumentException($"No camera target '{id}' on wall '{Id}'.", nameof(id));

    private static RoomWall BuildDesk()
    {
        // These ids must stay equal to MonitorTarget and AudioTarget, since lookups go through
        // Target by string.
        var targets = new[]
        {
            new CameraTarget("monitor", new Rect(655, 405, 356, 208), 0.75, 7),
            new CameraTarget("audio", new Rect(1008, 404, 146, 138), 0.80, 7)
        };
        var hotspots = new[]
        {
            new WallHotspot("Scan and suggestions", "Dashboard", new Rect(655, 405, 356, 208), "monitor"),
            new WallHotspot("Your PC", "Performance", new Rect(1150, 386, 290, 286), "monitor")
        };
        var posters = new[]
        {
            pm("blueprint", new[] { (478.0, 147.0), (736.0, 150.0), (736.0, 322.0), (479.0, 322.0) }),
            pm("dark", new[] { (943.0, 118.0), (1097.0, 121.0), (1097.0, 343.0), (943.0, 341.0) })
        };
        var signPoster = pm("neon-sign", new[] {
            (863.0, 701.0), (1177.0, 701.0), (1177.0, 925.0), (863.0, 925.0) });
        // This 2000×1116 size must match the divisors hard-coded in pm, or poster fractions drift
        // off the photo.
        return new RoomWall("desk", 2000, 1116, targets, hotspots, posters, signPoster);
    }

    public static RoomWall Desk { get; } = BuildDesk();

    /// <summary>The audio panel's corner quad and its bounds, in photo px.</summary>
    public static (double, double)[] AudioQuad { get; } = new (double, double)[] { (1014, 410), (1148, 424), (1148, 536), (1014, 530) };
    public static Rect AudioBounds { get; } = new Rect(1026, 536, 80, 124);

    /// <summary>The monitor's dark screen card, in photo px.</summary>
    public static Rect MonitorScreen { get; } = new Rect(665, 414, 335, 185);

    /// <summary>
    /// Corners become 0..1 fractions of the photo, e.g. (478, 147) → (478/2000, 147/1116) ≈ (0.239,
    /// 0.132).
    /// </summary>
    internal static PosterFrame pm(string id, (double X, double Y)[] px) =>
        new(id, px.Select(p => (p.X / 2000.0, p.Y / 1116.0)).ToArray());
}
