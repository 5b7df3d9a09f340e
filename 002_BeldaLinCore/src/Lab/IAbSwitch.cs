namespace BeldaLin.Core.Lab;

public enum AbSetting
{
    TimerResolution,
    WindowsGameModeOff,
    KeepCoresAwake,
    CpuFullSpeed,
}

public enum AbSide { A, B }

/// <summary>
/// One setting's A/B. Set(true) = the experimental value.
/// Restore() puts the machine back to its state before Begin().
/// </summary>
public interface IAbSwitch
{
    /// <summary>
    /// Begin must run before Set, because Restore returns the machine to the state that existed
    /// when Begin was called.
    /// </summary>
    void Begin();
    void Set(bool on);
    void Restore();
}
