/*
 * Two theme modes; Dark is zero, so it is the default value.
 */
namespace BeldaLin.Core.Theming;

public enum ThemeMode { Dark, Light }
