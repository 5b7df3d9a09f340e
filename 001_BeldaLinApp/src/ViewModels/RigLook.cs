namespace BeldaLin.App.ViewModels;

/// <summary>
/// Rig appearance: <c>White</c> = clean white, <c>RgbStill</c> = a steady light,
/// <c>RgbAnimated</c> = animated lighting.
/// </summary>
public enum RigLook { White, RgbStill, RgbAnimated }
