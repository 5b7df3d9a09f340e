namespace BeldaLin.Core.Cleaner;

/// <summary>
/// The section of the Cleaner page a job belongs to.
/// </summary>
public enum CleanerGroup
{
    ShaderCache,
    DiskSpace,
    BrowserCache,
}
