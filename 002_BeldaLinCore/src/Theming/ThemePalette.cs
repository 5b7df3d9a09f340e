/*
 * Defines a fixed set of colour presets for the UI and picks a text colour for accent buttons by
 * contrast. GetPreset resolves a stored id to one of the Presets entries and falls back to the
 * first entry. GetOnAccentTextColor passes the accent hex through ParseHex and then
 * CalculateLuminance, which linearises each channel with ToLinear and weights the channels by the
 * WCAG relative-luminance formula. IsDarkTextRecommended then compares that result to 0.45.
 * Nothing changes after type initialisation, because Presets and the constants are read-only.
 */
using System;
using System.Collections.Generic;

namespace BeldaLin.Core.Theming
{
    /// <summary>
    /// Represents a beautiful, sleek, and ultra-modern UI theme color preset optimized for extreme visual excellence.
    /// </summary>
    public sealed class ThemePresetInfo
    {
        /// <summary>
        /// GetPreset compares this ignoring case. The ids in Presets are all distinct; if two
        /// matched, the earlier entry would win.
        /// </summary>
        public string Id { get; init; } = "";
        public string DisplayName { get; init; } = "";
        /// <summary>
        /// Accent colours must stay in #RRGGBB or #RGB form. ParseHex treats any other length as
        /// black, which GetOnAccentTextColor would then pair with white text.
        /// </summary>
        public string AccentHex { get; init; } = ""; // Solid core accent color for buttons and status LEDs
        public string GlowRgba { get; init; } = ""; // Soft glowing drop-shadow color
        public string GradientCss { get; init; } = ""; // CSS linear-gradient text/fill for header branding
        public string AuraCss { get; init; } = ""; // Radial background aura layers
        public string BgHex { get; init; } = "";
        public string SurfaceHex { get; init; } = "";
        public string CardHex { get; init; } = "";
        public string CardHoverHex { get; init; } = "";
        public string BorderRgba { get; init; } = "";
        /// <summary>
        /// In every preset below, these are the same colours, in the same order, as the stops
        /// written into GradientCss. Nothing here keeps the two in step, so edit both together.
        /// </summary>
        public string[] GradientStops { get; init; } = Array.Empty<string>(); // Individual gradient hex stops
    }

    /// <summary>
    /// Curated library of stunning UI color schemes and calculation utilities.
    /// </summary>
    public static class ThemePalette
    {
        /// <summary>
        /// Equals the Id of Presets[0], but GetPreset falls back by position rather than by this
        /// constant, so reordering Presets or renaming this id changes the two independently.
        /// </summary>
        public const string DefaultPresetId = "cyber-blue"; // Super clean, professional, and modern serious blue main
        /// <summary>
        /// Chosen by GetOnAccentTextColor when the accent's luminance is above 0.45, for example
        /// the yellow accent of cyberpunk-neon.
        /// </summary>
        public const string DarkTextHex = "#0F172A"; // Deep slate/midnight blue for beautiful contrast on bright buttons
        public const string LightTextHex = "#FFFFFF"; // Crisp white

        /// <summary>
        /// All supported premium color presets.
        /// </summary>
        public static readonly IReadOnlyList<ThemePresetInfo> Presets = new List<ThemePresetInfo>
        {
            // 0. Cyber Blue — High-end, sleek, professional, and truly serious modern design (Main UI Default)
            new ThemePresetInfo
            {
                // Kept first because GetPreset returns index 0 for a blank or unknown id, so
                // whichever preset sits here acts as the default.
                Id = "cyber-blue",
                DisplayName = "AldaBex Electric",
                AccentHex = "#0080FF",
                GlowRgba = "rgba(0, 111, 255, 0.45)",
                GradientCss = "linear-gradient(135deg, #38BDF8 0%, #0284C7 50%, #0080FF 100%)",
                // Crystal clear, deep-blue oceanic aura footprints
                AuraCss = "radial-gradient(circle at 15% 10%, rgba(0, 128, 255, 0.16) 0%, transparent 45%), radial-gradient(circle at 85% 85%, rgba(0, 111, 255, 0.1) 0%, transparent 45%)",
                // Ultra clean high contrast backgrounds and cards
                BgHex = "#080C14",
                SurfaceHex = "#0A0E17",
                CardHex = "#101625",
                CardHoverHex = "#151D30",
                BorderRgba = "rgba(0, 128, 255, 0.25)",
                GradientStops = new[] { "#38BDF8", "#0284C7", "#0080FF" }
            },
            // 1. Cyberpunk Neon
            new ThemePresetInfo
            {
                Id = "cyberpunk-neon",
                DisplayName = "Night City 2077",
                AccentHex = "#facc15",
                GlowRgba = "rgba(250, 204, 21, 0.5)",
                GradientCss = "linear-gradient(135deg, #facc15 0%, #f97316 45%, #ec4899 100%)",
                AuraCss = "radial-gradient(circle at 15% 10%, rgba(250, 204, 21, 0.15) 0%, transparent 45%), radial-gradient(circle at 85% 85%, rgba(236, 72, 153, 0.1) 0%, transparent 45%)",
                BgHex = "#080702",
                SurfaceHex = "#131104",
                CardHex = "#1c1806",
                CardHoverHex = "#282208",
                BorderRgba = "rgba(250, 204, 21, 0.28)",
                GradientStops = new[] { "#facc15", "#f97316", "#ec4899" }
            },
            // 2. Matrix Emerald
            new ThemePresetInfo
            {
                Id = "emerald-matrix",
                DisplayName = "GeForce Matrix",
                AccentHex = "#22c55e",
                GlowRgba = "rgba(34, 197, 94, 0.45)",
                GradientCss = "linear-gradient(135deg, #4ade80 0%, #10b981 50%, #06b6d4 100%)",
                AuraCss = "radial-gradient(circle at 15% 10%, rgba(34, 197, 94, 0.14) 0%, transparent 45%), radial-gradient(circle at 85% 85%, rgba(6, 182, 212, 0.09) 0%, transparent 45%)",
                BgHex = "#030805",
                SurfaceHex = "#07150c",
                CardHex = "#0b2014",
                CardHoverHex = "#0f2c1c",
                BorderRgba = "rgba(34, 197, 94, 0.28)",
                GradientStops = new[] { "#4ade80", "#10b981", "#06b6d4" }
            },
            // 3. Crimson Eclipse
            new ThemePresetInfo
            {
                Id = "crimson-vanguard",
                DisplayName = "Radeon Vanguard",
                AccentHex = "#f43f5e",
                GlowRgba = "rgba(244, 63, 94, 0.45)",
                GradientCss = "linear-gradient(135deg, #fb7185 0%, #f43f5e 50%, #ea580c 100%)",
                AuraCss = "radial-gradient(circle at 15% 10%, rgba(244, 63, 94, 0.15) 0%, transparent 45%), radial-gradient(circle at 85% 85%, rgba(234, 88, 12, 0.09) 0%, transparent 45%)",
                BgHex = "#0a0305",
                SurfaceHex = "#140509",
                CardHex = "#20080f",
                CardHoverHex = "#2c0b15",
                BorderRgba = "rgba(244, 63, 94, 0.28)",
                GradientStops = new[] { "#fb7185", "#f43f5e", "#ea580c" }
            },
            // 4. Royal Violet
            new ThemePresetInfo
            {
                Id = "royal-violet",
                DisplayName = "Arcane Violet",
                AccentHex = "#a855f7",
                GlowRgba = "rgba(168, 85, 247, 0.45)",
                GradientCss = "linear-gradient(135deg, #c084fc 0%, #a855f7 50%, #ec4899 100%)",
                AuraCss = "radial-gradient(circle at 15% 10%, rgba(168, 85, 247, 0.15) 0%, transparent 45%), radial-gradient(circle at 85% 85%, rgba(236, 72, 153, 0.09) 0%, transparent 45%)",
                BgHex = "#07030e",
                SurfaceHex = "#100720",
                CardHex = "#1a0b32",
                CardHoverHex = "#240f44",
                BorderRgba = "rgba(168, 85, 247, 0.28)",
                GradientStops = new[] { "#c084fc", "#a855f7", "#ec4899" }
            },
            // 5. Solar Amber
            new ThemePresetInfo
            {
                Id = "amber-gold",
                DisplayName = "Solaris Amber",
                AccentHex = "#f59e0b",
                GlowRgba = "rgba(245, 158, 11, 0.45)",
                GradientCss = "linear-gradient(135deg, #fbbf24 0%, #f59e0b 50%, #ea580c 100%)",
                AuraCss = "radial-gradient(circle at 15% 10%, rgba(245, 158, 11, 0.15) 0%, transparent 45%), radial-gradient(circle at 85% 85%, rgba(234, 88, 12, 0.09) 0%, transparent 45%)",
                BgHex = "#080502",
                SurfaceHex = "#140d04",
                CardHex = "#1e1407",
                CardHoverHex = "#2a1c0a",
                BorderRgba = "rgba(245, 158, 11, 0.28)",
                GradientStops = new[] { "#fbbf24", "#f59e0b", "#ea580c" }
            },
            // 6. Stealth Obsidian
            new ThemePresetInfo
            {
                Id = "stealth-dark",
                DisplayName = "Tactical Onyx",
                AccentHex = "#f8fafc",
                GlowRgba = "rgba(248, 250, 252, 0.35)",
                GradientCss = "linear-gradient(135deg, #64748b 0%, #475569 50%, #334155 100%)",
                AuraCss = "radial-gradient(circle at 15% 10%, rgba(255, 255, 255, 0.09) 0%, transparent 45%), radial-gradient(circle at 85% 85%, rgba(100, 116, 139, 0.07) 0%, transparent 45%)",
                BgHex = "#06070a",
                SurfaceHex = "#0d0f14",
                CardHex = "#141822",
                CardHoverHex = "#1c2230",
                BorderRgba = "rgba(248, 250, 252, 0.2)",
                GradientStops = new[] { "#64748b", "#475569", "#334155" }
            },
            // 7. Synthwave Pink
            new ThemePresetInfo
            {
                Id = "synthwave-pink",
                DisplayName = "Synthwave 80s",
                AccentHex = "#ec4899",
                GlowRgba = "rgba(236, 72, 153, 0.45)",
                GradientCss = "linear-gradient(135deg, #f472b6 0%, #ec4899 50%, #8b5cf6 100%)",
                AuraCss = "radial-gradient(circle at 15% 10%, rgba(236, 72, 153, 0.15) 0%, transparent 45%), radial-gradient(circle at 85% 85%, rgba(139, 92, 246, 0.1) 0%, transparent 45%)",
                BgHex = "#0a020c",
                SurfaceHex = "#150618",
                CardHex = "#200824",
                CardHoverHex = "#2b0b30",
                BorderRgba = "rgba(236, 72, 153, 0.3)",
                GradientStops = new[] { "#f472b6", "#ec4899", "#8b5cf6" }
            },
            // 8. Toxic Hazard
            new ThemePresetInfo
            {
                Id = "toxic-hazard",
                DisplayName = "Toxic Hazard",
                AccentHex = "#a3e635",
                GlowRgba = "rgba(163, 230, 53, 0.45)",
                GradientCss = "linear-gradient(135deg, #bef264 0%, #84cc16 50%, #10b981 100%)",
                AuraCss = "radial-gradient(circle at 15% 10%, rgba(163, 230, 53, 0.15) 0%, transparent 45%), radial-gradient(circle at 85% 85%, rgba(16, 185, 129, 0.09) 0%, transparent 45%)",
                BgHex = "#060902",
                SurfaceHex = "#101704",
                CardHex = "#192408",
                CardHoverHex = "#22310b",
                BorderRgba = "rgba(163, 230, 53, 0.28)",
                GradientStops = new[] { "#bef264", "#84cc16", "#10b981" }
            }
        };

        /// <summary>
        /// Gets theme preset matching a stored ID string. Defaults to Cyber Blue if not found.
        /// </summary>
        public static ThemePresetInfo GetPreset(string? id)
        {
            // Null, empty and all-whitespace ids skip the search and take the first preset.
            if (string.IsNullOrWhiteSpace(id))
            {
                return Presets[0]; // Cyber Blue default
            }

            // Linear scan over nine entries; the first preset whose Id matches wins, so lookup
            // order is list order.
            foreach (var p in Presets)
            {
                // Ordinal and case-insensitive, so "Amber-Gold" finds amber-gold. The id is not
                // trimmed, so "amber-gold " with a trailing space matches nothing and falls to the
                // default.
                if (string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }

            // Any id that no preset carries also yields the first preset instead of null, so
            // callers always get a usable palette.
            return Presets[0]; // Fallback safe default
        }

        /// <summary>
        /// Converts an sRGB channel value (0..1) to linear light for WCAG luminance.
        /// </summary>
        private static double ToLinear(double c)
        {
            // Piecewise sRGB-to-linear transfer used by WCAG 2.x: values at or below 0.03928 are
            // scaled linearly, and larger ones go through the 2.4 power curve. For example, 0.5
            // gives ((0.5+0.055)/1.055)^2.4, about 0.214; 1.0 gives exactly 1.0; 0 gives 0.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// Relative luminance of an sRGB colour, from 0 for black to 1 for white. The three weights
        /// sum to 1, so pure white reaches exactly 1.0.
        /// </summary>
        public static double CalculateLuminance(byte r, byte g, byte b)
        {
            // Dividing by 255.0 keeps the arithmetic in double; integer division would collapse
            // every channel below 255 to 0.
            var rN = ToLinear(r / 255.0);
            var gN = ToLinear(g / 255.0);
            var bN = ToLinear(b / 255.0);

            // Green dominates the weighting. Traced for #0080FF: red is 0, green 128/255
            // linearises to about 0.216 and blue 255 to 1.0, so 0.7152×0.216 + 0.0722×1.0 ≈ 0.227.
            return 0.2126 * rN + 0.7152 * gN + 0.0722 * bN;
        }

        /// <summary>
        /// Parses a hex color string (#RRGGBB or #RGB) into individual byte channels.
        /// </summary>
        public static (byte r, byte g, byte b) ParseHex(string hex)
        {
            // Null, empty or blank input is treated as black rather than raising an error.
            if (string.IsNullOrWhiteSpace(hex))
            {
                return (0, 0, 0);
            }

            // TrimStart removes every leading '#', so "#0080FF", "0080FF" and "##0080FF" all parse
            // alike. Surrounding spaces are trimmed first.
            hex = hex.Trim().TrimStart('#');
            if (hex.Length == 6)
            {
                // Each pair is read as base 16. A non-hex digit makes Convert.ToByte throw
                // FormatException instead of falling back to black.
                var r = Convert.ToByte(hex.Substring(0, 2), 16);
                var g = Convert.ToByte(hex.Substring(2, 2), 16);
                var b = Convert.ToByte(hex.Substring(4, 2), 16);
                return (r, g, b);
            }
            else if (hex.Length == 3)
            {
                // The shorthand form doubles each digit: "#abc" becomes "aa", "bb", "cc", which is
                // (170, 187, 204).
                var r = Convert.ToByte(new string(hex[0], 2), 16);
                var g = Convert.ToByte(new string(hex[1], 2), 16);
                var b = Convert.ToByte(new string(hex[2], 2), 16);
                return (r, g, b);
            }

            // Any other length, such as an eight-digit value with alpha or an rgba() string, also
            // comes back as black.
            return (0, 0, 0);
        }

        /// <summary>
        /// Calculates relative luminance of an accent hex string.
        /// </summary>
        public static double CalculateLuminance(string hex)
        {
            // Parsing and luminance are chained, so every ParseHex rule carries into the result:
            // black for blank or odd-length input, and exceptions for bad digits.
            var (r, g, b) = ParseHex(hex);
            return CalculateLuminance(r, g, b);
        }

        /// <summary>
        /// Determines whether high-contrast Navy Blue text should be rendered on top of the accent color.
        /// </summary>
        public static bool IsDarkTextRecommended(string accentHex)
        {
            // Bright accents (luminance above 0.45) get dark text
            var luminance = CalculateLuminance(accentHex);
            // Strictly greater, so a luminance of exactly 0.45 still gets light text. The
            // cyberpunk-neon accent #facc15 comes to about 0.64 and gets dark text; cyber-blue
            // #0080FF, at about 0.227, gets white.
            return luminance > 0.45;
        }

        /// <summary>
        /// Retrieves the highest-contrast text color hex string (DarkTextHex or LightTextHex).
        /// </summary>
        public static string GetOnAccentTextColor(string accentHex)
        {
            // Always returns one of the two constants above, never a computed colour. For example,
            // stealth-dark's near-white accent #f8fafc lands on DarkTextHex.
            return IsDarkTextRecommended(accentHex) ? DarkTextHex : LightTextHex;
        }
    }
}
