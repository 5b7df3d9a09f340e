namespace BeldaLin.Core.Audio;

/// <summary>
/// Audio devices and levels to switch to, e.g. for gaming. A null field leaves that device or
/// level as it is; levels are 0 to 1.
/// </summary>
public class AudioProfile
{
    /// <summary>Stable id; the gaming choice carries this, never the name.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string? OutputId { get; set; }
    public string? MicId { get; set; }
    public float? MasterVolume { get; set; }
    public bool? Muted { get; set; }
    public float? MicLevel { get; set; }
    public bool? MicMuted { get; set; }
}
