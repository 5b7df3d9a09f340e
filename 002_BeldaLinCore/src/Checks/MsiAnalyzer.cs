/*
 * Holds the data shapes for MSI device handling: a device item that turns a raw nullable
 * MSISupported number into a state and display text, backup records that keep each device's
 * original value with a creation time, and a per-device failure record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Checks;

public record MsiDeviceItem(
    string? InstanceId,
    string FriendlyName,
    string Class,
    string DeviceType,
    int? MsiSupported,
    MsiRecommendation Recommendation = MsiRecommendation.NotSupported,
    string Why = "",
    string? NotRecommendedReason = null)
{
    /// <summary>
    /// Null maps to NotSet, zero to Off, and every other value, such as 1 or even -1, to On;
    /// FormatState below uses the same split for its text.
    /// </summary>
    public MsiState State => MsiSupported switch
    {
        null => MsiState.NotSet,
        0 => MsiState.Off,
        _ => MsiState.On
    };

    /// <summary>Listview-friendly status string. "On" / "Off" / "Not set".</summary>
    public string StateText => FormatState(MsiSupported);

    /// <summary>Format helper exposed for tests — converts a raw MSISupported value to its display string.</summary>
    public static string FormatState(int? msiSupported) => msiSupported switch
    {
        null => "Not set",
        0 => "Off",
        _ => "On"
    };
}

public class MsiBackupEntry
{
    public string InstanceId { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public bool ValuePresent { get; set; }
    public int? OriginalValue { get; set; }
}

public class MsiBackupData
{
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so entries can be added without a null check.
    /// </summary>
    public List<MsiBackupEntry> Entries { get; set; } = new();
}

public record MsiDeviceFailure(string InstanceId, string FriendlyName, string Reason);
