using System;
using System.Collections.Generic;

namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Windows service lifecycle.
/// </summary>
public interface IServiceControl
{
    /// <summary>
    /// Returns a success flag rather than throwing; the timeout bounds how long the call waits for
    /// the service to reach the stopped state.
    /// </summary>
    bool Stop(string name, TimeSpan timeout);
    /// <summary>
    /// Same contract as Stop: the timeout bounds the wait for the running state.
    /// </summary>
    bool Start(string name, TimeSpan timeout);

    /// <summary>
    /// True if the service is stopped or stopping. Default false.
    /// </summary>
    bool IsStoppedOrStopping(string name) => false;

    /// <summary>
    /// List running services that depend on this service. Default empty list.
    /// </summary>
    IReadOnlyList<string> GetRunningDependents(string name) => Array.Empty<string>();
}

/// <summary>
/// Minimal read shape of a Windows service: name, display name, running flag, start type,
/// optional image path and whether it can be stopped.
/// </summary>
public record ServiceInfo(
    string Name,
    string DisplayName,
    bool IsRunning,
    string StartType,
    string? ImagePath = null,
    bool CanStop = true);
