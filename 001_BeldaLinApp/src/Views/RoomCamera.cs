using System;
using System.Windows;

namespace BeldaLin.App.Views;

/// <summary>The room camera's view state: a scale plus an offset, so
/// viewport px = photo px * Scale + (X, Y).</summary>
public readonly record struct CameraPose(double Scale, double X, double Y)
{
    public static CameraPose Home { get; } = new CameraPose(1, 0, 0);
}

/// <summary>Pure geometry behind the room camera, with no binding dependency. Every target, hotspot
/// and poster rect is authored once, in photo pixels, and mapped through here. Zoom is floored at
/// the full view, so the stage always shows the whole picture.</summary>
public static class RoomCamera
{
    /// <summary>Full-view crop of the picture inside <paramref name="wall"/>'s PHOTO coordinate
    /// space (not the viewport): the picture covers the viewport, centred, so a landscape window
    /// of a portrait image shows the picture's middle strip.</summary>
    public static Rect VisibleRegion(RoomWall wall, double viewportW, double viewportH)
    {
        // An unmeasured viewport falls back to the whole photo, so callers never divide by zero.
        if (viewportW <= 0 || viewportH <= 0)
            return new Rect(0, 0, wall.PhotoWidth, wall.PhotoHeight);
        // Max means cover, not contain: a 1000x1000 viewport on a 2000x1116 photo gives fit =
        // 0.896, so the region is 1116 x 1116 centred, x = 442.
        double fit = Math.Max(viewportW / wall.PhotoWidth, viewportH / wall.PhotoHeight);
        double regionW = viewportW / fit, regionH = viewportH / fit;
        return new Rect((wall.PhotoWidth - regionW) / 2, (wall.PhotoHeight - regionH) / 2, regionW, regionH);
    }

    /// <summary>The pose that fills <paramref name="target"/> toward its <see cref="CameraTarget.Fill"/>
    /// fraction of the viewport, clamped to the photo's own edges (panned as far as the picture goes, then
    /// stops) and floored at the full-view pose.</summary>
    public static CameraPose PoseFor(RoomWall wall, CameraTarget target, double viewportW, double viewportH)
    {
        Rect region = VisibleRegion(wall, viewportW, viewportH);
        // The scale that zooms the rect to Fill of the viewport, floored at 1 = full view: the stage
        // shows the whole picture, always.
        double scale = Math.Min(region.Width * target.Fill / target.Bounds.Width,
            region.Height * target.Fill / target.Bounds.Height);
        // MaxScale caps the zoom; if the floor ever exceeds it, Math.Clamp throws, so MaxScale
        // must stay at least 1.
        scale = Math.Clamp(scale, 1, target.MaxScale);
        double tcx = target.Bounds.X + target.Bounds.Width / 2, tcy = target.Bounds.Y + target.Bounds.Height / 2;
        double anchorX = region.X + region.Width / 2, anchorY = region.Y + region.Height / 2;
        // Offset solving (px = scale*world + offset) pins the scaled target at the region's centre. The
        // offset range keeps the photo covering the region.
        double x = anchorX - scale * tcx, y = anchorY - scale * tcy;
        // Since scale >= 1 and the region lies inside the photo, xMax <= xMin, the order
        // Math.Clamp requires.
        double xMax = region.Right - scale * wall.PhotoWidth, xMin = region.Left;
        double yMax = region.Bottom - scale * wall.PhotoHeight, yMin = region.Top;
        // Arguments run (min, max) even though the names read the other way: xMax is the lower
        // bound.
        x = Math.Clamp(x, xMax, xMin);
        y = Math.Clamp(y, yMax, yMin);
        return new CameraPose(scale, x, y);
    }

    /// <summary>Scale that makes the audio screen's inscribed rectangle better match the display pixels.
    /// Values near one are well fit; values below one leave uncalibrated wall inside the quad.</summary>
    public static double AudioPanelScale(RoomWall wall, double viewportW,
        double viewportH, double textureW, double textureH)
    {
        // Zero signals "cannot fit" and keeps AudioPanelFitsRoom false until sizes are known.
        if (viewportW <= 0 || viewportH <= 0 || textureW <= 0 || textureH <= 0) return 0;
        var quad = RoomWall.AudioQuad;
        // The shorter of each pair of opposite edges gives a rectangle inscribed in the skewed
        // quad.
        double quadW = Math.Min(Dist(quad[0], quad[1]), Dist(quad[3], quad[2]));
        double quadH = Math.Min(Dist(quad[0], quad[3]), Dist(quad[1], quad[2]));
        var pose = PoseFor(wall, wall.Target("audio"), viewportW, viewportH);
        Rect region = VisibleRegion(wall, viewportW, viewportH);
        // Converts posed photo px into real viewport px; the region keeps the viewport's aspect,
        // so width alone is enough.
        double regionScale = viewportW / region.Width;
        double totalScale = pose.Scale * regionScale;
        return Math.Min(quadW * totalScale / textureW, quadH * totalScale / textureH);
    }

    /// <summary>True once the audio screen's inscribed rectangle could contain the whole texture at
    /// no more than 15% upscale.</summary>
    public static bool AudioPanelFitsRoom(RoomWall wall, double viewportW,
        double viewportH, double textureW, double textureH) =>
        AudioPanelScale(wall, viewportW, viewportH, textureW, textureH) >= 0.85;

    static double Dist((double, double) a, (double, double) b) =>
        Math.Sqrt((a.Item1 - b.Item1) * (a.Item1 - b.Item1) + (a.Item2 - b.Item2) * (a.Item2 - b.Item2));

    /// <summary>Photo px → posed px: the transform the canvas carries,
    /// px = scale*world + (X, Y).</summary>
    public static Rect Apply(CameraPose pose, Rect r)
    {
        return new Rect(r.X * pose.Scale + pose.X, r.Y * pose.Scale + pose.Y,
            r.Width * pose.Scale, r.Height * pose.Scale);
    }

    /// <summary>The same photo-px rect mapped through the full-view region alone, with no camera
    /// pose: at full view this is where the user sees it on the wall.</summary>
    public static Rect ToViewport(RoomWall wall, Rect photoRect, double viewportW, double viewportH)
    {
        Rect region = VisibleRegion(wall, viewportW, viewportH);
        // The region maps by its own fit scale, the same on both axes.
        double px = viewportW > 0 ? viewportW / region.Width : 1;
        return new Rect((photoRect.X - region.X) * px, (photoRect.Y - region.Y) * px,
            photoRect.Width * px, photoRect.Height * px);
    }
}
