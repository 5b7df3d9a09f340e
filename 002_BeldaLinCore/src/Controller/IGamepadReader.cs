namespace BeldaLin.Core.Controller;

/// <summary>
/// Pad seam: the only way the app reaches the controllers.
/// </summary>
public interface IGamepadReader
{
    /// <summary>How many pad slots there are.</summary>
    int SlotCount { get; }

    /// <summary>One poll of <paramref name="slot"/>; Disconnected when no pad answers there.</summary>
    PadState Read(int slot);

    PadBattery ReadBattery(int slot);

    /// <summary>Motor speeds, 0 to 65535; 0, 0 stops the rumble.</summary>
    void SetRumble(int slot, ushort left, ushort right);
}
