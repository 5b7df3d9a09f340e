/*
 * Builds an immutable theme-preset tile, parsing the preset's accent hex into a SolidColorBrush
 * that is frozen, so it cannot be modified and can be shared across threads.
 */
using System.Windows.Media;
using BeldaLin.Core.Theming;

namespace BeldaLin.App.ViewModels;

/// <summary>One Settings theme-preset tile. Row data is immutable.</summary>
public sealed class ThemePresetViewModel
{
    public string Id { get; }

    public string Name { get; }

    public Brush AccentBrush { get; }

    public ThemePresetInfo Info { get; }
    public ThemePresetViewModel(ThemePresetInfo info)
    {
        Info = info;
        Id = info.Id;
        Name = info.DisplayName;
        var (r, g, b) = BeldaLin.Core.Theming.ThemePalette.ParseHex(info.AccentHex);
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        AccentBrush = brush;
    }
}
