/*
 * Reads the pads by calling XInput's native functions directly and turning their structs into the
 * app's own types. Read fills a native state struct and copies its buttons, triggers and stick
 * axes into a PadState, or reports Disconnected when the call does not succeed. ReadBattery asks
 * for the gamepad's battery and hands the type and level to ToBattery. SetRumble packs the two
 * motor speeds into a vibration struct and passes it by reference. Each method casts the slot
 * straight to the unsigned user index.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace BeldaLin.Core.Controller;

/// <summary>
/// Reads the pads through XInput (xinput1_4.dll): state, battery and rumble of the four slots.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealGamepadReader : IGamepadReader
{
    // ---- P/Invoke ----

    [DllImport("xinput1_4.dll")] private static extern uint XInputGetState(uint userIndex, out XInputState state);
    [DllImport("xinput1_4.dll")] private static extern uint XInputSetState(uint userIndex, ref XInputVibration vibration);
    [DllImport("xinput1_4.dll")] private static extern uint XInputGetBatteryInformation(uint userIndex, byte devType, out XInputBatteryInformation info);

    /// <summary>
    /// The fields follow the native state struct in order, because the default sequential layout is
    /// what lets the out parameter be filled in place; reordering them would scramble every
    /// reading.
    /// </summary>
    private struct XInputState
    {
        public uint PacketNumber;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    private struct XInputVibration { public ushort LeftMotorSpeed, RightMotorSpeed; }
    private struct XInputBatteryInformation { public byte BatteryType, BatteryLevel; }

    private const uint ErrorSuccess = 0;
    private const byte BatteryDevTypeGamepad = 0;
    private const byte BatteryTypeWired = 1;
    private const byte BatteryTypeAlkaline = 2;
    private const byte BatteryTypeNimh = 3;

    /// <summary>XUSER_MAX_COUNT.</summary>
    public int SlotCount => 4;

    public PadState Read(int slot)
    {
        // Any result other than success reads as Disconnected, not only a missing pad.
        if (XInputGetState((uint)slot, out var s) != ErrorSuccess) return PadState.Disconnected;
        return new PadState(true, (PadButtons)s.Buttons, s.LeftTrigger, s.RightTrigger,
            s.ThumbLX, s.ThumbLY, s.ThumbRX, s.ThumbRY);
    }

    public PadBattery ReadBattery(int slot) =>
        XInputGetBatteryInformation((uint)slot, BatteryDevTypeGamepad, out var b) == ErrorSuccess
            ? ToBattery(b.BatteryType, b.BatteryLevel)
            : default;

    public void SetRumble(int slot, ushort left, ushort right)
    {
        var v = new XInputVibration { LeftMotorSpeed = left, RightMotorSpeed = right };
        XInputSetState((uint)slot, ref v);
    }

    /// <summary>
    /// XInput's battery type and level as a reading: alkaline and NiMH packs are wireless, a
    /// disconnected or unknown type reads as Unknown.
    /// </summary>
    public static PadBattery ToBattery(byte type, byte level) => new(type switch
    {
        BatteryTypeWired => BatteryKind.Wired,
        BatteryTypeAlkaline or BatteryTypeNimh => BatteryKind.Wireless,
        _ => BatteryKind.Unknown,
    }, (BatteryLevel)level);
}
