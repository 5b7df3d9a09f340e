/*
 * Converts the FPS source mode between its enum value, display labels and free text, and loads the
 * saved mode from the UI settings file. Parse is lenient and Read never throws, so any missing,
 * unreadable or unrecognized setting ends up as Auto.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.SystemMonitor;

/// <summary>FPS 来源设定。预设 Auto，使用者可改。</summary>
public static class FpsSourceSetting
{
    public const string UiSettingsFile = "ui-settings.json";
    public const string JsonKey = "FpsSource";

    /// <summary>
    /// Each label parses back to the mode that ToLabel maps to it.
    /// </summary>
    public static readonly string[] Labels = { "Auto", "My tools only", "Off" };

    /// <summary>The label of the mode a fresh install starts in.</summary>
    public const string Default = "Auto";

    /// <summary>
    /// Any other value, including an undefined cast, maps to Auto.
    /// </summary>
    public static string ToLabel(FpsSourceMode m) => m switch
    {
        FpsSourceMode.MyToolsOnly => "My tools only",
        FpsSourceMode.Off => "Off",
        _ => "Auto"
    };

    public static FpsSourceMode Parse(string? text)
    {
        // Spaces, underscores and hyphens are stripped before comparing, so "my_tools-only" and
        // "MY TOOLS ONLY" both give MyToolsOnly. Null, empty or unknown text gives Auto.
        var t = (text ?? "").Replace(" ", "").Replace("_", "").Replace("-", "");
        if (t.Equals("MyToolsOnly", StringComparison.OrdinalIgnoreCase)) return FpsSourceMode.MyToolsOnly;
        if (t.Equals("Off", StringComparison.OrdinalIgnoreCase)) return FpsSourceMode.Off;
        return FpsSourceMode.Auto;
    }

    /// <summary>从 ui-settings.json 读取 FpsSource；没有则预设 Auto。</summary>
    public static FpsSourceMode Read(IAppDataStore store)
    {
        try
        {
            // A null store yields null text and so Auto. Read failures, malformed JSON and a
            // non-object root all throw into the empty catch and also give Auto.
            var text = store?.ReadText(UiSettingsFile);
            if (string.IsNullOrWhiteSpace(text)) return FpsSourceMode.Auto;
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // The key matches in any letter case, and the first matching property wins. A
                // non-string value such as a number passes null to Parse, which gives Auto.
                if (prop.NameEquals(JsonKey) || string.Equals(prop.Name, JsonKey, StringComparison.OrdinalIgnoreCase))
                    return Parse(prop.Value.ValueKind == System.Text.Json.JsonValueKind.String ? prop.Value.GetString() : null);
            }
        }
        catch { }
        return FpsSourceMode.Auto;
    }
}
