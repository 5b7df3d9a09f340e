/*
 * Records for grouping classified USB devices by parent hub, with the gaming-input and
 * high-bandwidth subsets, a conflict flag and its warning text.
 */
using System.Collections.Generic;

namespace BeldaLin.Core.Beta;

public record UsbDeviceRecord(
    BeldaLin.Core.Abstractions.UsbRawDevice RawDevice,
    UsbDeviceClassification Classification,
    string CategoryReason);

public record UsbHubGroup(
    string ParentId,
    string DisplayName,
    IReadOnlyList<UsbDeviceRecord> AllDevices,
    IReadOnlyList<UsbDeviceRecord> GamingInputDevices,
    IReadOnlyList<UsbDeviceRecord> HighBandwidthDevices,
    bool HasConflict,
    string WarningMessage);
