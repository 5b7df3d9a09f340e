namespace BeldaLin.Core.Abstractions;

/// <summary>One row in the audio mixer (a process with at least one live session).</summary>
public sealed record AudioSessionInfo(
    string Key,
    int Pid,
    string Name,
    string? ExePath,
    float Volume,
    bool Muted);
