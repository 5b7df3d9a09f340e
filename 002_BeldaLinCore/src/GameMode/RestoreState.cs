using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Lab;

namespace BeldaLin.Core.GameMode;

/// <summary>
/// What Game Mode changed, saved after each step so that turning it off, or the next start after
/// a crash, can put everything back.
/// </summary>
public class RestoreState
{
    public DateTime CreatedUtc { get; set; }

    /// <summary>"Starting" while the steps run, "Active" once all ran, "RestoreIncomplete" after a partial restore.</summary>
    public string Stage { get; set; } = string.Empty;

    public bool StartedByAuto { get; set; }

    public List<StoppedServiceState> StoppedServices { get; set; } = new();
    public List<CloseAppSelection> ClosedApps { get; set; } = new();
    public List<FrozenProcessState> FrozenProcesses { get; set; } = new();
    public List<CagedProcessState> CagedProcesses { get; set; } = new();
    public List<DisplayModeState> DisplayModes { get; set; } = new();
    public TimerState? Timer { get; set; }
    public WindowsGameModeState? WindowsGameMode { get; set; }
    public AudioRestoreState? Audio { get; set; }

    /// <summary>Power plan values PowerStep changed (USB suspend, PCIe link state), with their earlier values.</summary>
    public List<PowerValueState> PowerValues { get; set; } = new();

    /// <summary>Processor power values ProcessorPowerStep changed, with their earlier values.</summary>
    public List<PowerValueState> ProcessorPowerValues { get; set; } = new();

    /// <summary>The plan that was active before PowerStep switched it; null when it did not.</summary>
    public string? ActivePlanGuid { get; set; }

    /// <summary>A Lab A/B flip in progress, undone before any restore.</summary>
    public LabFlipState? LabFlip { get; set; }
}

public class StoppedServiceState
{
    public string Name { get; set; } = string.Empty;
    public bool WasRunning { get; set; }

    /// <summary>
    /// True until the stop resolves, so a crash mid-stop still restarts the service; a stop that
    /// failed with the service still running sets it false.
    /// </summary>
    public bool StoppedByUs { get; set; } = true;

    public bool ShouldRestart => WasRunning && StoppedByUs;
}

public class FrozenProcessState
{
    public int Pid { get; set; }
    public DateTime StartTimeUtc { get; set; }
    public string Path { get; set; } = string.Empty;
}

/// <summary>A caged process with the affinity and priority it had before.</summary>
public class CagedProcessState
{
    public int Pid { get; set; }
    public DateTime StartTimeUtc { get; set; }
    public string Path { get; set; } = string.Empty;
    public long OriginalAffinity { get; set; }

    /// <summary>Null when the priority was left as it was.</summary>
    public string? OriginalPriority { get; set; }

    /// <summary>Whether EcoQoS was turned on for it.</summary>
    public bool EcoQoS { get; set; }
}

/// <summary>Timer resolution in 100-nanosecond units: before, requested and granted.</summary>
public class TimerState
{
    public uint Before { get; set; }
    public uint Requested { get; set; }
    public uint After { get; set; }
}

public class WindowsGameModeState
{
    /// <summary>The registry value before the change; null when it was absent.</summary>
    public int? Original { get; set; }
    public bool Saved { get; set; }
}

public class AudioRestoreState
{
    public bool Saved { get; set; }
    public List<AudioDefaultState> Defaults { get; set; } = new();
    public List<AudioVolumeState> Volumes { get; set; } = new();
}

public class AudioDefaultState
{
    public AudioFlow Flow { get; set; }
    public AudioRole Role { get; set; }
    public string EndpointId { get; set; } = string.Empty;
}

public class AudioVolumeState
{
    public AudioFlow Flow { get; set; }
    public string EndpointId { get; set; } = string.Empty;
    public float? Volume { get; set; }
    public bool? Muted { get; set; }
}

/// <summary>One power plan value (AC or DC index) as it was before a change.</summary>
public class PowerValueState
{
    public string SchemeGuid { get; set; } = string.Empty;
    public string SubgroupGuid { get; set; } = string.Empty;
    public string SettingGuid { get; set; } = string.Empty;
    public bool Ac { get; set; }
    public uint Value { get; set; }
}
