/*
 * Writes a full set of frozen brushes and drop-shadow effects into the running application's
 * resource dictionary under fixed keys, built from a theme preset's colors and a dark or light
 * mode. Apply(string, mode) resolves the id through ThemePalette and hands the preset to the main
 * overload. That overload records the id and mode, then returns early when there is no current
 * Application. Both mode branches write the same keys, and the shared brushes follow them.
 * ColorFromHex and SolidBrush build every color through ThemePalette.ParseHex.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BeldaLin.Core.Theming;
using ThemeMode = BeldaLin.Core.Theming.ThemeMode;

namespace BeldaLin.App.Themes;

/// <summary>
/// Applies theme mode + preset by overwriting anchor brushes in <c>Application.Resources</c>.
/// </summary>
public static class ThemeManager
{
    /// <summary>The preset used when none is saved.</summary>
    public const string DefaultId = ThemePalette.DefaultPresetId;

    /// <summary>
    /// These are the starting values until the first Apply. Apply updates both even when no
    /// resources get written.
    /// </summary>
    public static string CurrentPresetId { get; private set; } = "cyber-blue";
    public static ThemeMode CurrentMode { get; private set; } = ThemeMode.Dark;

    public static void Apply(string presetId, ThemeMode mode)
    {
        // Null or unknown ids are handled by ThemePalette.GetPreset, and whatever preset it
        // returns is applied in full.
        var p = ThemePalette.GetPreset(presetId);
        Apply(p, mode);
    }

    public static void Apply(ThemePresetInfo preset, ThemeMode mode)
    {
        // These are set before the Application check, so CurrentPresetId and CurrentMode report
        // the requested theme even when the method returns without touching resources.
        CurrentPresetId = preset.Id;
        CurrentMode = mode;

        var app = Application.Current;
        if (app == null) return;
        // Assigning res[key] replaces the entry. Elements that look the key up as DynamicResource
        // switch to the new brush, while StaticResource lookups keep the one they already
        // resolved.
        var res = app.Resources;
        bool isDark = mode == ThemeMode.Dark;

        Color accent = ColorFromHex(preset.AccentHex);
        var accentBrush = SolidBrush(preset.AccentHex);
        // ThemePalette picks the text color for content on a solid accent fill from the accent
        // hex. The brush is frozen like every other brush here.
        var onAccentText = new SolidColorBrush(ColorFromHex(ThemePalette.GetOnAccentTextColor(preset.AccentHex)));
        onAccentText.Freeze();
        // Accent.On and Accent.Info get the same frozen instance, so they always show the same
        // color.
        res["Accent.On"] = accentBrush;
        res["Accent.Info"] = accentBrush;
        res["Text.OnAccent"] = onAccentText;

        // Text on the accent gradient (hero CTAs): white for the stealth preset, dark navy otherwise.
        string onGradient = string.Equals(preset.Id, "stealth-dark", StringComparison.OrdinalIgnoreCase) ? "#FFFFFF" : "#0B1020";
        res["Text.OnGradient"] = SolidBrush(onGradient);

        // Cyber-blue uses a fixed hex and stealth-dark switches by mode. Any other preset uses its
        // first gradient stop, or the accent when it has no stops. Id comparisons ignore case.
        string accentText = string.Equals(preset.Id, "cyber-blue", StringComparison.OrdinalIgnoreCase)
            ? "#38BDF8"
            : string.Equals(preset.Id, "stealth-dark", StringComparison.OrdinalIgnoreCase)
                ? (isDark ? "#F8FAFC" : "#0F172A")
                : (preset.GradientStops is { Length: > 0 } ? preset.GradientStops[0] : preset.AccentHex);
        res["Accent.Text"] = SolidBrush(accentText);
        // Alpha 38 of 255 is about 15% opacity, which makes the soft variants translucent tints of
        // the accent.
        res["Accent.OnSoft"] = SolidBrush(preset.AccentHex, 38);
        res["Accent.InfoSoft"] = SolidBrush(preset.AccentHex, 38);

        // Both branches write the same set of keys, so a mode switch replaces every mode-specific
        // entry and none survives from the previous mode.
        if (isDark)
        {
            res["Accent.Off"] = SolidBrush("#6B7290");
            res["Accent.Warn"] = SolidBrush("#FBBF24");
            res["Accent.Danger"] = SolidBrush("#FB7185");
            // Alpha 31 is about 12%, so the warn and danger tints are slightly fainter than the
            // accent soft tints.
            res["Accent.WarnSoft"] = SolidBrush("#FBBF24", 31);
            res["Accent.DangerSoft"] = SolidBrush("#FB7185", 31);
            res["Accent.OffGlow"] = SolidBrush("#FF7B4A");
            // Generic success colors, distinct from the preset accents.
            res["Accent.Success"] = SolidBrush("#34D399");
            res["Accent.SuccessSoft"] = SolidBrush("#34D399", 26);

            // Quick Settings tile-ring "best" signal color.
            res["Accent.Good"] = SolidBrush("#34D399");
            res["Accent.GoodSoft"] = SolidBrush("#34D399", 26);

            // Only dark mode takes its backgrounds from the preset's Bg, Surface, Card and
            // CardHover hexes. Light mode uses fixed values and ignores them.
            res["Bg.Base"] = SolidBrush(preset.BgHex);
            res["Bg.Sidebar"] = SolidBrush(preset.SurfaceHex);
            res["Bg.Card"] = SolidBrush(preset.CardHex);
            res["Bg.CardHover"] = SolidBrush(preset.CardHoverHex);
            res["Bg.Elevated"] = SolidBrush(preset.CardHoverHex);
            res["Bg.Input"] = SolidBrush("#0A0D16");

            // Alpha 26 is about 10% for neutral borders. Accent borders use 64 (about 25%), the
            // glow uses 115 (about 45%), and badge strokes use 102 (40%).
            res["Border.Subtle"] = SolidBrush("#FFFFFF", 26);
            res["Border.Strong"] = SolidBrush(preset.AccentHex, 64);
            // Cards/panels/hero get a border tinted with the accent itself.
            res["Border.Card"] = SolidBrush(preset.AccentHex, 64);
            res["Border.Input"] = SolidBrush(preset.AccentHex, 64);
            res["Border.Glow"] = SolidBrush(preset.AccentHex, 115);
            res["Border.Danger"] = SolidBrush("#FB7185", 102);
            // Badge / updater-pill strokes.
            res["Border.BadgeGood"] = SolidBrush("#34D399", 102);
            res["Border.BadgeAttention"] = SolidBrush("#FBBF24", 102);
            res["Border.BadgeInfo"] = SolidBrush(preset.AccentHex, 102);
            res["Border.BadgeDanger"] = SolidBrush("#FB7185", 102);
            res["Border.BadgeNeutral"] = SolidBrush("#FFFFFF", 26);
            // Vertical metallic rim (accent top -> surface bottom).
            var rimD = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            // The top stop is the accent at alpha 64. The bottom stop is the preset's card-hover
            // color at full alpha, the same color as Bg.CardHover and Bg.Elevated.
            rimD.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, 64), 0));
            rimD.GradientStops.Add(new GradientStop(ColorFromHex(preset.CardHoverHex, 255), 1));
            rimD.Freeze();
            res["Border.Rim"] = rimD;

            res["Text.Primary"] = SolidBrush("#FFFFFF");
            res["Text.Secondary"] = SolidBrush("#CBD5E1");
            res["Text.Muted"] = SolidBrush("#94A3B8");

            res["Toggle.Off"] = SolidBrush("#334155");
            res["Scrollbar.Thumb"] = SolidBrush("#475569");
            res["Scrollbar.ThumbHover"] = SolidBrush("#64748B");

            // Card/Panel glass sheet: top sheen → middle → bottom shade.
            var glassDark = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            // White at alpha 20 fades to 5 by 60% of the height, then to black at alpha 71 (about
            // 28%) at the bottom. Every stop is translucent, so the fill beneath still shows.
            glassDark.GradientStops.Add(new GradientStop(Color.FromArgb(20, 255, 255, 255), 0.0));
            glassDark.GradientStops.Add(new GradientStop(Color.FromArgb(5, 255, 255, 255), 0.6));
            glassDark.GradientStops.Add(new GradientStop(Color.FromArgb(71, 0, 0, 0), 1.0));
            glassDark.Freeze();
            res["Bg.Glass"] = glassDark;

            // Selected-nav pill: accent tint fading across.
            var navSel = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            navSel.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, 56), 0.0));
            navSel.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, 20), 1.0));
            navSel.Freeze();
            res["Accent.NavSelected"] = navSel;

            // Nav hover fill.
            res["Bg.NavHover"] = SolidBrush("#FFFFFF", 20);
        }
        else
        {
            // In light mode only the accent hex comes from the preset, and it feeds the borders,
            // rim, nav selection and the shared brushes below.
            res["Accent.Off"] = SolidBrush("#94A3B8");
            res["Accent.Warn"] = SolidBrush("#B45309");
            res["Accent.Danger"] = SolidBrush("#BE123C");
            res["Accent.WarnSoft"] = SolidBrush("#B45309", 30);
            res["Accent.DangerSoft"] = SolidBrush("#BE123C", 30);
            res["Accent.OffGlow"] = SolidBrush("#EA580C");
            res["Accent.Success"] = SolidBrush("#059669");
            res["Accent.SuccessSoft"] = SolidBrush("#059669", 30);

            res["Accent.Good"] = SolidBrush("#059669");
            res["Accent.GoodSoft"] = SolidBrush("#059669", 30);

            res["Bg.Base"] = SolidBrush("#F4F7FB");
            res["Bg.Sidebar"] = SolidBrush("#FFFFFF");
            res["Bg.Card"] = SolidBrush("#FFFFFF");
            res["Bg.CardHover"] = SolidBrush("#F0F6FF");
            res["Bg.Elevated"] = SolidBrush("#F0F6FF");
            res["Bg.Input"] = SolidBrush("#FFFFFF");

            res["Border.Subtle"] = SolidBrush("#0F172A", 26);
            // Light accent borders are fainter than dark ones: 56 (about 22%) instead of 64, and
            // the glow is 77 (about 30%) instead of 115.
            res["Border.Strong"] = SolidBrush(preset.AccentHex, 56);
            res["Border.Card"] = SolidBrush(preset.AccentHex, 56);
            res["Border.Input"] = SolidBrush(preset.AccentHex, 56);
            res["Border.Glow"] = SolidBrush(preset.AccentHex, 77);
            res["Border.Danger"] = SolidBrush("#BE123C", 102);
            res["Border.BadgeGood"] = SolidBrush("#059669", 102);
            res["Border.BadgeAttention"] = SolidBrush("#B45309", 102);
            res["Border.BadgeInfo"] = SolidBrush(preset.AccentHex, 102);
            res["Border.BadgeDanger"] = SolidBrush("#BE123C", 102);
            res["Border.BadgeNeutral"] = SolidBrush("#0F172A", 26);
            var rimL = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            rimL.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, 56), 0));
            rimL.GradientStops.Add(new GradientStop(ColorFromHex("#E2E8F0"), 1));
            rimL.Freeze();
            res["Border.Rim"] = rimL;

            res["Text.Primary"] = SolidBrush("#0F172A");
            res["Text.Secondary"] = SolidBrush("#334155");
            res["Text.Muted"] = SolidBrush("#64748B");

            res["Toggle.Off"] = SolidBrush("#CBD5E1");
            res["Scrollbar.Thumb"] = SolidBrush("#CBD5E1");
            res["Scrollbar.ThumbHover"] = SolidBrush("#94A3B8");

            var glassLight = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            // Much more opaque than the dark glass, with white at alpha 204 and then 153. It ends
            // in a fixed RGB at alpha 51.
            glassLight.GradientStops.Add(new GradientStop(Color.FromArgb(204, 255, 255, 255), 0.0));
            glassLight.GradientStops.Add(new GradientStop(Color.FromArgb(153, 255, 255, 255), 0.6));
            glassLight.GradientStops.Add(new GradientStop(Color.FromArgb(51, 203, 213, 225), 1.0));
            glassLight.Freeze();
            res["Bg.Glass"] = glassLight;

            var navSelL = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            navSelL.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, 40), 0.0));
            navSelL.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, 14), 1.0));
            navSelL.Freeze();
            res["Accent.NavSelected"] = navSelL;

            res["Bg.NavHover"] = SolidBrush("#0F172A", 15);
        }

        // Hero card diagonal wash: accent tint (top-left) fading to the card surface bottom-right.
        // Theme-aware so it can't go invisible on the pale Light card.
        var heroWash = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        // Dark uses alpha 26 over the preset card color, and light uses alpha 20 over #FFFFFF, the
        // same as the light Bg.Card. The second stop sits at 0.8, so the last fifth of the
        // diagonal is solid surface.
        heroWash.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, isDark ? (byte)26 : (byte)20), 0.0));
        heroWash.GradientStops.Add(new GradientStop(ColorFromHex(isDark ? preset.CardHex : "#FFFFFF"), 0.8));
        heroWash.Freeze();
        res["Bg.CardHero"] = heroWash;

        // The center sits at 15% across and 10% down the element's box, with a 45% radius. It
        // fades from the accent at alpha 36 (dark) or 21 (light) to the same accent at alpha 0, so
        // only the opacity changes.
        var aura = new RadialGradientBrush
        {
            Center = new Point(0.15, 0.10),
            GradientOrigin = new Point(0.15, 0.10),
            RadiusX = 0.45,
            RadiusY = 0.45
        };
        aura.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, isDark ? (byte)36 : (byte)21), 0));
        aura.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, 0), 1));
        aura.Freeze();
        res["Bg.Aura"] = aura;

        var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        // A three-point gradient needs at least three stops, and any stops past the third are
        // ignored. A null array or one with fewer stops gives a flat accent fill.
        if (preset.GradientStops is { Length: >= 3 })
        {
            gradient.GradientStops.Add(new GradientStop(ColorFromHex(preset.GradientStops[0]), 0));
            gradient.GradientStops.Add(new GradientStop(ColorFromHex(preset.GradientStops[1]), 0.5));
            gradient.GradientStops.Add(new GradientStop(ColorFromHex(preset.GradientStops[2]), 1));
        }
        else
        {
            gradient.GradientStops.Add(new GradientStop(accent, 0));
            gradient.GradientStops.Add(new GradientStop(accent, 1));
        }
        gradient.Freeze();
        res["Accent.Gradient"] = gradient;

        // Lit ring segments: first gradient color → accent → last gradient color.
        var ringLit = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        // The first and last preset stops frame the accent at 0.45. A null array makes both ends
        // the accent, and a single stop puts that one color at both ends.
        ringLit.GradientStops.Add(new GradientStop(ColorFromHex(preset.GradientStops?[0] ?? preset.AccentHex), 0));
        ringLit.GradientStops.Add(new GradientStop(accent, 0.45));
        ringLit.GradientStops.Add(new GradientStop(ColorFromHex(preset.GradientStops?[^1] ?? preset.AccentHex), 1));
        ringLit.Freeze();
        res["Ring.Lit"] = ringLit;

        // The unlit ring uses fixed colors for each mode, independent of the preset.
        var ringDim = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        if (isDark)
        {
            ringDim.GradientStops.Add(new GradientStop(ColorFromHex("#3A4468"), 0));
            ringDim.GradientStops.Add(new GradientStop(ColorFromHex("#1B2236"), 1));
        }
        else
        {
            ringDim.GradientStops.Add(new GradientStop(ColorFromHex("#CBD5E1"), 0));
            ringDim.GradientStops.Add(new GradientStop(ColorFromHex("#E2E8F0"), 1));
        }
        ringDim.Freeze();
        res["Ring.Dim"] = ringDim;

        // The default center (0.5, 0.5) with radius 0.5 spans the element's box. The accent at
        // alpha 51 (20%) in the middle fades to transparent at the edge.
        var ringCore = new RadialGradientBrush { RadiusX = 0.5, RadiusY = 0.5 };
        ringCore.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, 51), 0));
        ringCore.GradientStops.Add(new GradientStop(ColorFromHex(preset.AccentHex, 0), 1));
        ringCore.Freeze();
        res["Ring.Core"] = ringCore;

        // Direction 270 with depth 4 casts the shadow 4 units straight down. Light mode uses a
        // fixed tint with blur 18 and opacity 0.18, versus black with blur 20 and opacity 0.50 in
        // dark.
        var cardShadow = new DropShadowEffect
        {
            Color = isDark ? Color.FromRgb(0, 0, 0) : ColorFromHex("#0F172A"),
            BlurRadius = isDark ? 20 : 18,
            ShadowDepth = 4,
            Direction = 270,
            Opacity = isDark ? 0.50 : 0.18
        };
        cardShadow.Freeze();
        res["Shadow.Card"] = cardShadow;

        // Depth 0 centers the glow on the element. Shadow.GlowOn below is the same accent glow
        // with a larger blur (36 vs 22) and higher opacity.
        var glowShadow = new DropShadowEffect
        {
            Color = accent,
            BlurRadius = 22,
            ShadowDepth = 0,
            Opacity = isDark ? 0.45 : 0.35
        };
        glowShadow.Freeze();
        res["Shadow.Glow"] = glowShadow;

        var glowOnShadow = new DropShadowEffect
        {
            Color = accent,
            BlurRadius = 36,
            ShadowDepth = 0,
            Opacity = isDark ? 0.75 : 0.55
        };
        glowOnShadow.Freeze();
        res["Shadow.GlowOn"] = glowOnShadow;
    }

    /// <summary>
    /// ParseHex yields only red, green and blue, so alpha always comes from the parameter and
    /// defaults to opaque 255.
    /// </summary>
    private static Color ColorFromHex(string hex, byte alpha = 255)
    {
        var (r, g, b) = ThemePalette.ParseHex(hex);
        return Color.FromArgb(alpha, r, g, b);
    }

    /// <summary>
    /// A frozen Freezable is read-only, skips change tracking and can be used from any thread. A
    /// later Apply replaces the resource entry rather than changing this brush.
    /// </summary>
    private static SolidColorBrush SolidBrush(string hex, byte alpha = 255)
    {
        var b = new SolidColorBrush(ColorFromHex(hex, alpha));
        b.Freeze();
        return b;
    }
}
