namespace BeldaLin.Core.GameMode;

/// <summary>The profiles' <c>index.json</c>: the profiles in order and the active one.</summary>
public sealed class SelectionProfileIndex
{
    public string ActiveId { get; set; } = SelectionProfileStore.DefaultId;
    public List<SelectionProfileInfo> Profiles { get; set; } = new();
}

/// <summary>A profile's id (also its file name) and display name.</summary>
public sealed class SelectionProfileInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>A profile body, <c>profiles\&lt;id&gt;.json</c>.</summary>
public sealed class SelectionProfileFile
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public GameModeConfig? Config { get; set; }
}
