namespace BeldaLin.Core.Abstractions;

/// <summary>
/// A single USB enumeration entry.
/// </summary>
public record UsbRawDevice(
    string DeviceId,
    string Name,
    string PnpClass,
    string Service,
    string ParentId);
