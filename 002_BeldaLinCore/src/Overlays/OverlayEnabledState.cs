/*
 * Three-state overlay status; Unknown is zero, so it is the default.
 */
namespace BeldaLin.Core.Overlays;

public enum OverlayEnabledState { Unknown, Yes, No }
