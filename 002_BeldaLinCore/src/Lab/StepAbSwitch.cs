using BeldaLin.Core.Abstractions;
using BeldaLin.Core.GameMode;

namespace BeldaLin.Core.Lab;

/// <summary>
/// Flips one of Game Mode's own settings while Game Mode is on, recording every change in
/// <see cref="RestoreState.LabFlip"/> before it is made, so Game Mode off and the next start undo a
/// flip in progress. Set(true) is the setting as Game Mode applies it, Set(false) without it; the
/// side that matches the state at Begin is reached by undoing the flip.
/// </summary>
public sealed class StepAbSwitch : IAbSwitch
{
    private readonly AbSetting _setting;
    private readonly IRestoreStateOwner _owner;
    private readonly ITimerResolution? _timer;
    private readonly IRegistry? _registry;
    private readonly IPowerSettings? _power;
    private readonly ILogSink _log;
    private bool _begun;
    private bool _onAtBegin;
    private string _scheme = string.Empty;

    public StepAbSwitch(AbSetting setting, IRestoreStateOwner owner, ITimerResolution? timer, IRegistry? registry,
        IPowerSettings? power, ILogSink log)
    {
        _setting = setting;
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _timer = timer;
        _registry = registry;
        _power = power;
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Throws when Game Mode is off or busy, or the setting can't be flipped here.</summary>
    public void Begin() => Mutate((state, persist) =>
    {
        // A record left by an earlier run is undone first, so the baseline is the Game Mode state.
        LabFlipOps.Revert(state, _timer, _registry, _power, _log, persist, entireProfile: true);
        switch (_setting)
        {
            case AbSetting.TimerResolution:
                if (_timer is null) throw new InvalidOperationException("the timer resolution can't be changed here");
                _onAtBegin = state.Timer != null;
                break;
            case AbSetting.WindowsGameModeOff:
                if (_registry is null) throw new InvalidOperationException("the registry can't be changed here");
                _onAtBegin = _registry.GetDword(WindowsGameModeStep.Hive, WindowsGameModeStep.Key, WindowsGameModeStep.ValueName) == 0;
                break;
            default:
                _scheme = _power?.GetActiveScheme() ?? throw new InvalidOperationException("the active power plan can't be read");
                _onAtBegin = new[] { true, false }.All(ac => _power!.GetValue(_scheme, ProcessorPowerStep.ProcessorSubgroup, PowerSetting, ac) == 100);
                if (_onAtBegin && !OffValues(state).Any())
                    throw new InvalidOperationException($"{AbSettings.Label(_setting)} is already on outside Game Mode; there is nothing to compare");
                break;
        }
        state.LabFlip = new LabFlipState { Setting = _setting };
        persist();
        _begun = true;
    });

    public void Set(bool on) => Mutate((state, persist) =>
    {
        if (!_begun || state.LabFlip is not { } flip) throw new InvalidOperationException("the A/B run was not begun or was ended");
        if (on == _onAtBegin)
        {
            LabFlipOps.Revert(state, _timer, _registry, _power, _log, persist);
            return;
        }
        // Already on the flipped side: recording again would take the flipped value as the original.
        if (flip.TimerRequested != 0 || flip.TimerReleased != 0 || flip.WindowsGameModeSaved) return;
        switch (_setting)
        {
            case AbSetting.TimerResolution when _onAtBegin:
                // Game Mode's own request is released; reverting asks for it again.
                flip.TimerReleased = state.Timer!.Requested;
                persist();
                _timer!.Release(flip.TimerReleased);
                break;
            case AbSetting.TimerResolution:
                flip.TimerRequested = _timer!.Query().Max;
                persist();
                _timer.Request(flip.TimerRequested);
                break;
            case AbSetting.WindowsGameModeOff:
                flip.WindowsGameModeOriginal = _registry!.GetDword(WindowsGameModeStep.Hive, WindowsGameModeStep.Key, WindowsGameModeStep.ValueName);
                flip.WindowsGameModeSaved = true;
                persist();
                _registry.SetDword(WindowsGameModeStep.Hive, WindowsGameModeStep.Key, WindowsGameModeStep.ValueName, on ? 0 : 1);
                break;
            default:
                var label = AbSettings.Label(_setting);
                if (on)
                {
                    PowerStep.SetValue(_power!, _scheme, ProcessorPowerStep.ProcessorSubgroup, PowerSetting, 100, flip.PowerValues, _log, persist, label);
                }
                else
                {
                    // Off is the value Game Mode found before it set 100.
                    foreach (var v in OffValues(state).ToList())
                        PowerStep.SetValue(_power!, _scheme, v.SubgroupGuid, v.SettingGuid, v.Value, flip.PowerValues, _log, persist, label);
                }
                break;
        }
        _log.Log("Info", $"Lab A/B: {AbSettings.Label(_setting)} {(on ? "on" : "off")}.");
    });

    /// <summary>Puts back what the run changed and ends its record; nothing to do once Game Mode is off.</summary>
    public void Restore()
    {
        _begun = false;
        Mutate((state, persist) => LabFlipOps.Revert(state, _timer, _registry, _power, _log, persist, entireProfile: true), requireState: false);
    }

    private string PowerSetting => _setting == AbSetting.KeepCoresAwake
        ? ProcessorPowerStep.CoreParkingMinCores
        : ProcessorPowerStep.MinimumProcessorState;

    private IEnumerable<PowerValueState> OffValues(RestoreState state) =>
        state.ProcessorPowerValues.Where(v => v.SettingGuid == PowerSetting
            && string.Equals(v.SchemeGuid, _scheme, StringComparison.OrdinalIgnoreCase));

    private void Mutate(Action<RestoreState, Action> change, bool requireState = true)
    {
        var ran = false;
        var accepted = _owner.TryMutateActiveState((state, persist) =>
        {
            ran = true;
            change(state, persist);
            return true;
        });
        if (!accepted && requireState) throw new InvalidOperationException("Game Mode is busy");
        if (!ran && requireState) throw new InvalidOperationException("Game Mode is not on");
    }
}
