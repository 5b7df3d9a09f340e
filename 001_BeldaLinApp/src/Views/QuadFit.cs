/*
 * Computes the least-squares affine map from a w-by-h panel's corners to a four-corner quad. Fit
 * builds the normal equations separately for X and Y, and Solve3 solves each 3-by-3 system by
 * Gauss-Jordan elimination with partial pivoting. A parallelogram is fitted exactly; for other
 * quads the error is spread over the four corners.
 */
namespace BeldaLin.App.Views;

using System;
using System.Text.Json;

public static class QuadFit
{
    public static AffineFit Fit(double w, double h, (double, double)[] quad)
    {
        if (quad.Length != 4)
        {
            throw new ArgumentException("A quad needs exactly 4 corners.", nameof(quad));
        }
        // Panel corners (0,0), (w,0), (w,h), (0,h) pair with quad[0] through quad[3].
        var uv = new (double u, double v)[] { (0, 0), (w, 0), (w, h), (0, h) };
        var ata = new double[3, 3];
        var atx = new double[3];
        var aty = new double[3];
        for (var i = 0; i < 4; i++)
        {
            var row = new[] { uv[i].u, uv[i].v, 1.0 };
            for (var a = 0; a < 3; a++)
            {
                for (var b = 0; b < 3; b++)
                {
                    ata[a, b] += row[a] * row[b];
                }
                atx[a] += row[a] * quad[i].Item1;
                aty[a] += row[a] * quad[i].Item2;
            }
        }
        var solX = Solve3(ata, atx);
        var solY = Solve3(ata, aty);
        // Arguments are, in order, the u coefficients for X and Y, then the v coefficients, then
        // the offsets.
        return new AffineFit(solX[0], solY[0], solX[1], solY[1], solX[2], solY[2]);
    }

    private static double[] Solve3(double[,] a, double[] b)
    {
        var m = new double[3, 4];
        for (var r = 0; r < 3; r++)
        {
            for (var c = 0; c < 3; c++)
            {
                m[r, c] = a[r, c];
            }
            m[r, 3] = b[r];
        }
        for (var col = 0; col < 3; col++)
        {
            var pivot = col;
            for (var r = col + 1; r < 3; r++)
            {
                if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col]))
                {
                    pivot = r;
                }
            }
            // A near-zero pivot means the system is singular, for example when w or h is zero and
            // a whole column vanishes.
            if (Math.Abs(m[pivot, col]) < 1e-12)
            {
                throw new InvalidOperationException("Degenerate quad.");
            }
            if (pivot != col)
            {
                for (var c = 0; c < 4; c++)
                {
                    (m[col, c], m[pivot, c]) = (m[pivot, c], m[col, c]);
                }
            }
            for (var r = 0; r < 3; r++)
            {
                if (r == col)
                {
                    continue;
                }
                var factor = m[r, col] / m[col, col];
                for (var c = col; c < 4; c++)
                {
                    m[r, c] -= factor * m[col, c];
                }
            }
        }
        // Elimination clears entries both above and below each pivot, so the matrix ends up
        // diagonal and each unknown is its right-hand side divided by its diagonal entry.
        return new[] { m[0, 3] / m[0, 0], m[1, 3] / m[1, 1], m[2, 3] / m[2, 2] };
    }
}
