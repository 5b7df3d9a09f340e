namespace BeldaLin.App.Views;

/// <summary>The wall's transient notices. Informational toasts are shed freely; Warn and Error
/// are the only notices shown.</summary>
public static class RoomToast
{
    /// <summary>
    /// Any other level, including null or "Info", is dropped.
    /// </summary>
    public static bool ShouldShow(string level) =>
        string.Equals(level, "Warn", System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(level, "Error", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Error leads with its name; other levels show the message alone.</summary>
    public static string Format(string level, string message) =>
        string.Equals(level, "Error", System.StringComparison.OrdinalIgnoreCase)
            ? "Error: " + message
            : message;
}
