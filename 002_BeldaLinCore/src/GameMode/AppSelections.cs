namespace BeldaLin.Core.GameMode;

/// <summary>
/// A single checked row destined for Ultimate Performance throttle treatment: a resolved EXE
/// (Cage list) or a running process without a resolvable path. <paramref name="Priority"/>
/// carries the user's per-row CPU Priority pick ("" / null = inherit the profile-wide value);
/// <paramref name="EcoQoS"/> and <paramref name="IsLocked"/> mirror the user's per-row EcoQoS
/// pick and 🔒 login/system pin.
/// </summary>
public record CageAppRowInput(
    bool   IsSelected,
    string Name,
    string Path,
    string Priority,
    bool   EcoQoS,
    bool   IsLocked = false);

/// <summary>A checked running process row. <c>ReopenAfter</c> persists the optional RAM Shield relaunch intent.
/// <paramref name="IsLocked"/> is the user's 🔒 login/system pin.</summary>
public record ProcessRowInput(
    bool   IsSelected,
    string Name,
    string Path,
    bool   ReopenAfter = false,
    bool   IsLocked    = false);

/// <summary>
/// A checked row from the Other-Apps scan. <paramref name="Bucket"/> is "Games" or "App Management"
/// and drives which engine mutation it becomes (Smart Throttle EcoQoS vs App Data-Dir Sweep
/// cleanup). <paramref name="ReopenAfter"/> is the optional relaunch intent. <paramref name="Priority"/>
/// / <paramref name="EcoQoS"/> are a Games (Cage) row's per-row Priority/EcoQoS picks (null/false =
/// profile-wide); <paramref name="IsLocked"/> is its 🔒 login/system pin.
/// </summary>
public record OtherAppRowInput(
    bool    IsSelected,
    string  Name,
    string  Path,
    string  Bucket,
    bool    ReopenAfter = false,
    string? Priority    = null,
    bool    EcoQoS      = false,
    bool    IsLocked    = false);

/// <summary>
/// A Background service checkbox. <c>IsAlreadyOff</c> marks toggles the
/// engine reported at its end-state floor already.
/// </summary>
public record ServiceRowInput(bool IsSelected, string Name, bool IsAlreadyOff = false);
