namespace BeldaLin.Core.Companion;

/// <summary>
/// Request/response shape of the QR login endpoint, so the mobile client
/// and tray UI can render the same prompts.
/// </summary>
public record QrCodeApiResult(
    bool Ok,
    string? Error,
    string? Message,
    string? Code);
