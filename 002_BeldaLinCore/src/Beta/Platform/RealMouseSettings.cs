using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta.Platform;

/// <summary>
/// IMouseSettings over SystemParametersInfo SPI_GETMOUSE / SPI_SETMOUSE: the two acceleration
/// thresholds and the acceleration value Windows stores as <c>MouseSpeed</c> (0 = off), the
/// triple behind "Enhance pointer precision".
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealMouseSettings : IMouseSettings
{
    private const uint SpiGetMouse = 0x0003;
    private const uint SpiSetMouse = 0x0004;
    private const uint SpifUpdateIniFile = 0x01;
    private const uint SpifSendChange = 0x02;

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint action, uint param, [In, Out] int[] values, uint winIni);

    public MouseState? Read()
    {
        var values = new int[3];
        return SystemParametersInfo(SpiGetMouse, 0, values, 0)
            ? new MouseState(values[2], values[0], values[1])
            : null;
    }

    public bool Write(MouseState state)
    {
        var values = new[] { state.Threshold1, state.Threshold2, state.Speed };
        return SystemParametersInfo(SpiSetMouse, 0, values, SpifUpdateIniFile | SpifSendChange);
    }
}
