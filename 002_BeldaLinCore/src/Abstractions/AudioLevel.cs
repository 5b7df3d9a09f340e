namespace BeldaLin.Core.Abstractions;

/// <summary>Read-only audio session state.</summary>
public sealed record AudioLevel(float Volume, bool Muted);
