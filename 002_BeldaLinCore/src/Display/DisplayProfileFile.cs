namespace BeldaLin.Core.Display;

using BeldaLin.Core.GameMode;

/// <summary>One saved display profile. Plain mutable class.</summary>
public sealed class SavedDisplayProfile
{
    /// <summary>Stable id; the tray carries this, never the name.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Display text only; the tray identifies profiles by Id.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The full desired state of every display.</summary>
    public List<DisplayTarget> Displays { get; set; } = new();
}

/// <summary>Root of the saved display profiles file.</summary>
public sealed class DisplayProfileFile
{
    /// <summary>
    /// Starts empty, so a new file holds no profiles and the tray shows its empty state.
    /// </summary>
    public List<SavedDisplayProfile> Profiles { get; set; } = new();
}
