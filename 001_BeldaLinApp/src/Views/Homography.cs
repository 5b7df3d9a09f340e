/*
 * Builds a projective mapping from a w-by-h panel onto a four-corner quad and turns it into a
 * textured triangle mesh. FromQuad solves the coefficients once, and Apply maps any panel point.
 * MeshPositions samples Apply on an (n+1)-by-(n+1) grid, while MeshUvs and MeshIndices give the
 * matching texture coordinates and triangles in the same row-major vertex order, so all three must
 * use the same n.
 */
namespace BeldaLin.App.Views;

using System;
using System.Collections.Generic;

public readonly record struct Homography(double A, double B, double C, double D, double E, double F, double G, double H)
{
    /// <summary>
    /// Panel corners (0,0), (w,0), (w,h), (0,h) map to quad[0] through quad[3] in that order.
    /// </summary>
    public static Homography FromQuad(double w, double h, (double, double)[] quad)
    {
        if (quad.Length != 4)
        {
            throw new ArgumentException("A quad needs exactly 4 corners.", nameof(quad));
        }
        if (w <= 0 || h <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(w), "Panel size must be positive.");
        }

        var (x0, y0) = quad[0];
        var (x1, y1) = quad[1];
        var (x2, y2) = quad[2];
        var (x3, y3) = quad[3];
        var dx1 = x1 - x2;
        var dx2 = x3 - x2;
        // sx and sy are zero exactly when the quad is a parallelogram; the map is then affine, the
        // perspective terms stay zero, and the degenerate check is reached only for other quads.
        var sx = x0 - x1 + x2 - x3;
        var dy1 = y1 - y2;
        var dy2 = y3 - y2;
        var sy = y0 - y1 + y2 - y3;

        double g;
        double hh;
        var denom = dx1 * dy2 - dx2 * dy1;
        if (Math.Abs(sx) < 1e-12 && Math.Abs(sy) < 1e-12)
        {
            g = 0;
            hh = 0;
        }
        else
        {
            if (Math.Abs(denom) < 1e-12)
            {
                throw new ArgumentException("The quad is degenerate.", nameof(quad));
            }
            g = (sx * dy2 - dx2 * sy) / denom;
            hh = (dx1 * sy - sx * dy1) / denom;
        }

        var a = x1 - x0 + g * x1;
        var dXdV = x3 - x0 + hh * x3;
        var c = x0;
        var dYdU = y1 - y0 + g * y1;
        var dYdV = y3 - y0 + hh * y3;
        var f = y0;
        // Coefficients are solved for the unit square and then scaled by 1/w and 1/h so Apply
        // takes panel coordinates; for example, Apply(w, 0) gives (a + c)/(1 + g) = x1.
        return new Homography(a / w, dXdV / h, c, dYdU / w, dYdV / h, f, g / w, hh / h);
    }

    public (double, double) Apply(double x, double y)
    {
        var denom = G * x + H * y + 1;
        return ((A * x + B * y + C) / denom, (D * x + E * y + F) / denom);
    }

    public static (double, double)[] MeshPositions(Homography hg, double w, double h, int n)
    {
        var pts = new (double, double)[(n + 1) * (n + 1)];
        for (var iy = 0; iy <= n; iy++)
        {
            for (var ix = 0; ix <= n; ix++)
            {
                pts[iy * (n + 1) + ix] = hg.Apply(w * ix / n, h * iy / n);
            }
        }
        return pts;
    }

    public static (double, double)[] MeshUvs(int n)
    {
        var uvs = new (double, double)[(n + 1) * (n + 1)];
        for (var iy = 0; iy <= n; iy++)
        {
            for (var ix = 0; ix <= n; ix++)
            {
                uvs[iy * (n + 1) + ix] = ((double)ix / n, (double)iy / n);
            }
        }
        return uvs;
    }

    public static int[] MeshIndices(int n)
    {
        var ix = new List<int>(n * n * 6);
        for (var row = 0; row < n; row++)
        {
            for (var col = 0; col < n; col++)
            {
                // a is a cell's top-left vertex, b its right neighbour, d the vertex below a and c
                // the one below b; with n = 2 the first cell gives 0,3,4,0,4,1.
                var a = row * (n + 1) + col;
                var b = a + 1;
                var d = a + n + 1;
                var c = d + 1;
                ix.AddRange(new[] { a, d, c, a, c, b });
            }
        }
        return ix.ToArray();
    }
}
