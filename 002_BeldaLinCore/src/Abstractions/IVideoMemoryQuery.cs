namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The video memory budget of the adapter games run on.
/// </summary>
public interface IVideoMemoryQuery
{
    /// <summary>Null when no adapter can be read.</summary>
    VideoMemoryStatus? GetPrimaryGamingAdapter();
}
