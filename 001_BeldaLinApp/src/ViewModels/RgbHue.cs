/*
 * Hue helpers for colour effects. Normalize wraps any angle onto [0,360). Shift converts an 8-bit
 * RGB colour to HSV, rotates only the hue by the wrapped angle, and converts back, so saturation
 * and brightness are kept.
 */
using System;

namespace BeldaLin.App.ViewModels
{
    public static class RgbHue
    {
        public const double Min = 0;
        public const double Max = 360;

        // Wrap into the [0,360) wheel; NaN/Infinity collapse to 0.
        public static double Normalize(double degrees)
        {
            if (double.IsNaN(degrees) || double.IsInfinity(degrees))
                return 0;

            // C# % keeps the sign of the dividend, so -30 stays -30 here and the next step turns
            // it into 330; 720 gives 0.
            double wrapped = degrees % Max;
            if (wrapped < 0)
                wrapped += Max;
            return wrapped;
        }

        // Rotate one color's hue by `degrees`; preserves saturation + value so greys stay grey.
        public static (byte R, byte G, byte B) Shift(byte r, byte g, byte b, double degrees)
        {
            double offset = Normalize(degrees);
            // A zero or full-turn shift (0, 360, or NaN after Normalize) returns the input
            // untouched, avoiding any rounding drift.
            if (offset == 0)
                return (r, g, b);

            double rf = r / 255.0;
            double gf = g / 255.0;
            double bf = b / 255.0;

            double maxC = Math.Max(rf, Math.Max(gf, bf));
            double minC = Math.Min(rf, Math.Min(gf, bf));
            double chroma = maxC - minC;

            // Greys have no defined hue; returning early also prevents dividing by a zero chroma
            // below.
            if (chroma <= 0)
                return (r, g, b);

            double hue;
            // Hexcone hue from whichever channel is largest, e.g. (255,128,0): red is max, chroma
            // 1, hue = 60 * 0.502 ≈ 30°.
            if (maxC == rf)
                hue = 60.0 * (((gf - bf) / chroma) % 6.0);
            else if (maxC == gf)
                hue = 60.0 * (((bf - rf) / chroma) + 2.0);
            else
                hue = 60.0 * (((rf - gf) / chroma) + 4.0);

            if (hue < 0)
                hue += Max;

            // maxC is positive here because chroma > 0, so sat is always defined.
            double sat = chroma / maxC;
            double value = maxC;

            hue = Normalize(hue + offset);

            // c equals the original chroma, since value * sat = maxC * chroma / maxC; m adds back
            // the original minimum channel.
            double c = value * sat;
            double xComp = c * (1.0 - Math.Abs((hue / 60.0) % 2.0 - 1.0));
            double m = value - c;

            double rp, gp, bp;
            if (hue < 60)
            {
                rp = c;
                gp = xComp;
                bp = 0;
            }
            else if (hue < 120)
            {
                rp = xComp;
                gp = c;
                bp = 0;
            }
            else if (hue < 180)
            {
                rp = 0;
                gp = c;
                bp = xComp;
            }
            else if (hue < 240)
            {
                rp = 0;
                gp = xComp;
                bp = c;
            }
            else if (hue < 300)
            {
                rp = xComp;
                gp = 0;
                bp = c;
            }
            else
            {
                rp = c;
                gp = 0;
                bp = xComp;
            }

            return (ToByte(rp + m), ToByte(gp + m), ToByte(bp + m));
        }

        /// <summary>
        /// Rounds to the nearest step and clamps, so floating error just outside 0..1 cannot wrap
        /// the byte.
        /// </summary>
        private static byte ToByte(double v) => (byte)Math.Clamp((int)Math.Round(v * 255.0), 0, 255);
    }
}
