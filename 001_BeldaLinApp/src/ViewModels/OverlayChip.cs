/*
 * Three overlay chip values; RunningNow is first, so it is the default.
 */
namespace BeldaLin.App.ViewModels;

public enum OverlayChip { RunningNow, CantTell, NotRunning }
