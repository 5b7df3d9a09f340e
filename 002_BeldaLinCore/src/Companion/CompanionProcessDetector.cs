using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion;

/// <summary>
/// Tells whether the older AldaBexNews Companion app is running, so its own popups aren't doubled
/// by ours.
/// </summary>
public sealed class CompanionProcessDetector
{
    /// <summary>The older app's executable name, with or without the space ("AldaBexNews Companion.exe").</summary>
    public const string ProcessName = "AldaBexNewsCompanion";

    private readonly IProcessLister _lister;

    public CompanionProcessDetector(IProcessLister lister)
    {
        _lister = lister ?? throw new ArgumentNullException(nameof(lister));
    }

    /// <summary>Reads process names only (no process is opened); false when the list can't be read.</summary>
    public bool IsRunning()
    {
        try
        {
            return _lister.List(canOpen: (_, _) => false)
                .Any(p => string.Equals(Path.GetFileNameWithoutExtension(p.Name ?? "").Replace(" ", ""), ProcessName,
                    StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }
}
