/*
 * Holds one recorded play session as ProofCalculator consumes it. GameExe and SettingsFingerprint
 * select the session, the two mode flags choose its bucket, FrameStats feeds the displayed
 * averages and WindowMedians10s feeds the bootstrap. A null IsWindowsGameModeOn counts as Windows
 * Game Mode on, and Id defaults to a fresh dashless GUID.
 */
using System;
using System.Collections.Generic;

namespace BeldaLin.Core.Performance;

public class SessionRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string GameExe { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string SettingsFingerprint { get; set; } = string.Empty;
    public string SettingsSummary { get; set; } = string.Empty;
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    public double DurationSeconds { get; set; }
    public bool IsGameModeOn { get; set; }
    public bool? IsWindowsGameModeOn { get; set; }
    public FrameStatsResult FrameStats { get; set; } = new();
    public ThermalSummary ThermalSummary { get; set; } = new();
    public List<double> WindowMedians10s { get; set; } = new();
}
