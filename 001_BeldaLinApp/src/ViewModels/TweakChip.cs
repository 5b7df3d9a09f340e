/*
 * Three tweak chip values; Harmful is first, so it is the default.
 */
namespace BeldaLin.App.ViewModels;

public enum TweakChip { Harmful, Useless, Ok }
