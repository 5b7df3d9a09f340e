#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using BeldaLin.App.ViewModels;
using BeldaLin.Core;

namespace BeldaLin.App.Views;

/// <summary>One fan ring on the rig photo, in absolute image pixels (0..1376 x
/// 0..768). CX/CY is the ring center, RX/RY are the ring radii and AngleDeg
/// is the ring's rotation in degrees.</summary>
public readonly record struct FanEllipse(string Name, double CX, double CY, double RX, double RY, double AngleDeg);

/// <summary>The 10 fan rings on the rig photo (right stack, rear, top and
/// floor rows), in absolute image pixels.</summary>
public static class RigFans
{
    public const double ImageWidth = 1376;
    public const double ImageHeight = 768;

    /// <summary>True when the bounding box of a (possibly rotated) elliptical
    /// ring lies within the 1376x768 image bitmap.</summary>
    public static bool IsInsideImage(FanEllipse f)
    {
        // Rotated ellipse extents: half-width is sqrt((RX cos t)^2 + (RY sin t)^2), half-height
        // the same with sin and cos swapped. At 0 degrees these are just RX and RY.
        var theta = f.AngleDeg * Math.PI / 180.0;
        var halfW = Math.Sqrt(Math.Pow(f.RX * Math.Cos(theta), 2) + Math.Pow(f.RY * Math.Sin(theta), 2));
        var halfH = Math.Sqrt(Math.Pow(f.RX * Math.Sin(theta), 2) + Math.Pow(f.RY * Math.Cos(theta), 2));
        // Edges touching 0 or the image size still count as inside; for example Right 3 spans
        // 463..599 in Y, well within 768.
        return f.CX - halfW >= 0 && f.CX + halfW <= ImageWidth
               && f.CY - halfH >= 0 && f.CY + halfH <= ImageHeight;
    }

    /// <summary>
    /// Top and floor rows are wide flat ellipses tilted by -3.8 and 3.3 degrees to follow the
    /// photo's perspective; every entry should pass IsInsideImage.
    /// </summary>
    public static IReadOnlyList<FanEllipse> All { get; } = new[]
    {
        new FanEllipse("Right 1", 880,  246,   64, 67.5, 0),
        new FanEllipse("Right 2", 880,  387.5, 64, 67.5, 0),
        new FanEllipse("Right 3", 880,  531,   64, 68,    0),
        new FanEllipse("Rear",   439.5, 295.5, 49, 67,   0),

        new FanEllipse("Top 1",   525,  179,   75, 17, -3.8),
        new FanEllipse("Top 2",   645.5, 171.5, 77.5, 19, -3.8),
        new FanEllipse("Top 3",   765,   163.5, 76, 17,   -3.8),
        new FanEllipse("Floor 1",  522,  592,    76, 15,    3.3),
        new FanEllipse("Floor 2", 645.5,  598,   77.5, 17,   3.3),
        new FanEllipse("Floor 3", 773,   606.5, 78, 16,    3.3),
    };
}

/// <summary>A camera target the rig glides to. `Bounds` is the region of the
/// unzoomed viewport to center and fill, `Fill` is how much of the viewport's
/// smaller dimension it should fill at most, and `MaxScale` caps the zoom.</summary>
public sealed record CameraTarget(
    string Id,
    Rect Bounds,
    double Fill = 0.9,
    double MaxScale = 6.0);

/// <summary>A wall signage tile's hit target: its label, the page it leads to,
/// its bounds in the zoom content's coordinate space, and the camera target
/// it eases to.</summary>
public sealed record WallHotspot(string Label, string Page, Rect Bounds, string TargetId);

/// <summary>One poster slot, given as corners in decimal (0..1 of the natural
/// photo).</summary>
public sealed record PosterFrame(string Id, (double X, double Y)[] Quad)
{
    /// <summary>The corners in natural-photo pixels.</summary>
    public (double X, double Y)[] ToPhoto(double photoW, double photoH)
        => Quad.Select(q => (q.X * photoW, q.Y * photoH)).ToArray();
}

/// <summary>Picks poster app ids: games with an app id, most recently played
/// first, without duplicates.</summary>
public static class RoomPosters
{
    /// <summary>
    /// Games with no LastPlayed sort as DateTime.MinValue, so they come last. Distinct keeps the
    /// first, most recent occurrence of each app id, ignoring case. A negative count is clamped to
    /// 0 and yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> Pick(IEnumerable<(string Name, DateTime? LastPlayed, string? AppId)> games, int count)
        => games.Where(g => !string.IsNullOrWhiteSpace(g.AppId))
                .OrderByDescending(g => g.LastPlayed ?? DateTime.MinValue)
                .Select(g => g.AppId!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(0, count))
                .ToList();
}

/// <summary>What the poster renderer needs to draw one of the user's games:
/// title, last-played timestamp, launcher, Steam app id and header art URL.</summary>
public sealed record PosterCandidate(string Title, DateTime? LastPlayed, string Launcher, string? AppId, string? HeaderUrl);
