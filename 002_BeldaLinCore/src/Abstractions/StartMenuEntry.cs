namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Single start-menu entry: its name and path.
/// </summary>
public record StartMenuEntry(
    string Name,
    string Path);
