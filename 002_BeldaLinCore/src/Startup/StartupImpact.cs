/*
 * Startup impact ratings; Low is zero, so it is the default value.
 */
namespace BeldaLin.Core.Startup;

public enum StartupImpact { Low, Medium, High, Unknown }
