namespace BeldaLin.Core.Checks;

/// <summary>Whether MSI mode is advised for a device.</summary>
public enum MsiRecommendation
{
    Recommended,
    AlreadyOn,
    NotSupported,
    NotRecommended,
}
