using BeldaLin.Core.Audio;

namespace BeldaLin.App.ViewModels;

/// <summary>
/// One saved audio profile in the popup's pickers; ToString returns Name so they show it.
/// </summary>
public sealed class AudioProfileItemVm
{
    public AudioProfileItemVm(AudioProfile profile) => Profile = profile;

    public AudioProfile Profile { get; }
    public string Name => Profile.Name;
    public override string ToString() => Name;
}
