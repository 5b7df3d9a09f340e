using BeldaLin.Core.GameMode;

namespace BeldaLin.Core.Games;

/// <summary>A game's own Game Mode settings; Auto Game Mode uses them instead of the current ones.</summary>
public class GameProfile
{
    public string ExeName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public GameModeConfig Config { get; set; } = new();

    /// <summary>A profile holding a copy of <paramref name="config"/>, so later edits don't reach it.</summary>
    public static GameProfile FromConfig(string exeName, string displayName, GameModeConfig config)
        => new() { ExeName = exeName, DisplayName = displayName, Config = SelectionProfileStore.Clone(config) };
}
