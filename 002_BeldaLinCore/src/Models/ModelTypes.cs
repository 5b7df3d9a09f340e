/*
 * Immutable records describing running processes, protected processes and services to stop, each
 * with a reason and optional service tier or lock details.
 */
using System.Text.Json.Serialization;

namespace BeldaLin.Core.Models;

public record ProcessItem(string ProcessName, string ExecutablePath, int Instances, double RamFootprintMB, int ThreadCount, double CpuPercent, string Reason, string Bucket);
public record ProtectedProcessItem(string Name, string Path, string Reason);
public record ServiceStopItem(string ServiceName, string DisplayName, string StartType, string CurrentStatus, bool AlreadyOff, string Reason, bool IsMicrosoft = false, bool IsThirdParty = false, string? Tier = null, string? WhatBreaks = null, bool IsLocked = false, string? LockedReason = null)
{
    /// <summary>
    /// Name only mirrors ServiceName; ignoring it keeps serialized JSON from carrying the same
    /// value twice.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Name => ServiceName;
}
