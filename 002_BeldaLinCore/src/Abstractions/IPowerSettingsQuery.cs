namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Reads power settings for the health checks; no caller reads a member yet.
/// </summary>
public interface IPowerSettingsQuery
{
}
