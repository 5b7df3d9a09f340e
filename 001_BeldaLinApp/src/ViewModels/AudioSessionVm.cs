using System.Windows.Media;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.App.ViewModels;

/// <summary>
/// One app's row in the audio popup's mixer. Volume is 0-100 like the master slider; a user
/// change goes to Windows through the popup, while <see cref="Fill"/> only shows Windows' values.
/// </summary>
public sealed class AudioSessionVm : ViewModelBase
{
    private readonly AudioPopupVm _owner;
    private string _name = string.Empty;
    private double _volume;
    private bool _muted;

    public AudioSessionVm(AudioPopupVm owner, AudioSessionInfo info, ImageSource? icon)
    {
        _owner = owner;
        Key = info.Key;
        Icon = icon;
        Fill(info);
    }

    public string Key { get; }
    public ImageSource? Icon { get; }
    public string Name { get => _name; private set => SetProperty(ref _name, value); }

    public double Volume
    {
        get => _volume;
        set
        {
            if (SetProperty(ref _volume, Math.Clamp(value, 0, 100)))
                _owner.UserSetSession(this, (float)(_volume / 100.0), null);
        }
    }

    public bool Muted
    {
        get => _muted;
        set
        {
            if (SetProperty(ref _muted, value)) _owner.UserSetSession(this, null, value);
        }
    }

    /// <summary>Shows Windows' current values without writing them back.</summary>
    public void Fill(AudioSessionInfo info)
    {
        Name = info.Name;
        SetProperty(ref _volume, Math.Round(info.Volume * 100.0), nameof(Volume));
        SetProperty(ref _muted, info.Muted, nameof(Muted));
    }
}
