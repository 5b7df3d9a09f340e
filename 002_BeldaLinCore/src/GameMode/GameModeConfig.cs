namespace BeldaLin.Core.GameMode;

public class GameModeConfig
{
    public int Version { get; set; } = 1;

    public bool CageEnabled { get; set; }
    public string CageCoresText { get; set; } = string.Empty;
    public ulong CageMask { get; set; }

    public GameModeSelections Selections { get; set; } = new();

    public bool SwitchPowerPlan { get; set; }
    public string? PowerPlanGuid { get; set; }

    public bool DisableWindowsGameMode { get; set; }

    public bool KeepCoresAwake { get; set; }

    public bool CpuFullSpeed { get; set; }

    public DisplayProfile? DisplayProfile { get; set; }

    public bool TweakUsbSuspend { get; set; } = true;
    public bool TweakPcieLinkState { get; set; } = true;
    public bool TimerResolution { get; set; } = true;

    public int CloseDelayMs { get; set; } = 500;

    public List<string> ShortcutsToOpen { get; set; } = new();
}

public class GameModeSelections
{
    public List<CageAppSelection> CageApps { get; set; } = new();
    public List<CloseAppSelection> CloseApps { get; set; } = new();
    public List<FreezeAppSelection> FreezeApps { get; set; } = new();
    public List<ServiceSelection> Services { get; set; } = new();
}

public class CageAppSelection
{
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Priority { get; set; } = "Normal";
    public bool EcoQoS { get; set; }
}

public class CloseAppSelection
{
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool ReopenAfter { get; set; }
}

public class FreezeAppSelection
{
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class ServiceSelection
{
    public string Name { get; set; } = string.Empty;
}
