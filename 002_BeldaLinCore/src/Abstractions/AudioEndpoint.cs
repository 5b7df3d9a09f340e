namespace BeldaLin.Core.Abstractions;

/// <summary>
/// An active audio device: its full endpoint id and its friendly name.
/// </summary>
public sealed record AudioEndpoint(string Id, string Name);
