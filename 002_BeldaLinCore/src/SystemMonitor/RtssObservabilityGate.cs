/*
 * FPS source modes and gate outcomes: one Allow and six distinct denial reasons.
 */
namespace BeldaLin.Core.SystemMonitor;

public enum FpsSourceMode { Auto, MyToolsOnly, Off }

public enum GateDecision { Allow, DenyOff, DenyMyToolsOnly, DenyNoGame, DenyNotWanted, DenyUserToolHasFps, DenyOtherToolRunning }
