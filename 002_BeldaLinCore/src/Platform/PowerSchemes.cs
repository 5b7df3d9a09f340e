using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace BeldaLin.Core.Platform;

/// <summary>
/// The powrprof calls the power classes share: the active scheme, the scheme list, friendly
/// names and the AC/DC value of a setting in the active scheme. GUIDs go in and out as strings
/// in powercfg's form ("381b4222-f694-41f0-9685-ff5bb260df2e"). A refused call throws
/// Win32Exception.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PowerSchemes
{
    private const uint ErrorSuccess = 0;
    private const uint ErrorFileNotFound = 2;
    private const uint ErrorNoMoreItems = 259;
    private const uint AccessScheme = 16;

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr activeScheme);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(IntPtr root, ref Guid scheme);

    [DllImport("powrprof.dll")]
    private static extern uint PowerEnumerate(IntPtr root, IntPtr scheme, IntPtr subgroup, uint accessFlags,
        uint index, ref Guid buffer, ref uint bufferSize);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadFriendlyName(IntPtr root, ref Guid scheme, IntPtr subgroup, IntPtr setting,
        byte[]? buffer, ref uint bufferSize);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting,
        out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting,
        out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting,
        uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteDCValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting,
        uint value);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>Null when Windows reports no active scheme.</summary>
    public static string? ActiveGuid()
    {
        if (PowerGetActiveScheme(IntPtr.Zero, out var pointer) != ErrorSuccess || pointer == IntPtr.Zero)
            return null;
        try { return Marshal.PtrToStructure<Guid>(pointer).ToString("D"); }
        finally { LocalFree(pointer); }
    }

    public static void SetActive(string schemeGuid)
    {
        var scheme = Guid.Parse(schemeGuid);
        Check(PowerSetActiveScheme(IntPtr.Zero, ref scheme), "PowerSetActiveScheme");
    }

    /// <summary>Every power scheme on the machine.</summary>
    public static IReadOnlyList<string> List()
    {
        var schemes = new List<string>();
        for (uint index = 0; ; index++)
        {
            var scheme = Guid.Empty;
            uint size = (uint)Marshal.SizeOf<Guid>();
            uint result = PowerEnumerate(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, AccessScheme, index, ref scheme, ref size);
            if (result == ErrorNoMoreItems) return schemes;
            Check(result, "PowerEnumerate");
            schemes.Add(scheme.ToString("D"));
        }
    }

    /// <summary>The scheme's name as the Power Options page shows it; the GUID when it has none.</summary>
    public static string FriendlyName(string schemeGuid)
    {
        var scheme = Guid.Parse(schemeGuid);
        uint size = 0;
        if (PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, null, ref size) != ErrorSuccess || size == 0)
            return schemeGuid;
        var buffer = new byte[size];
        if (PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, buffer, ref size) != ErrorSuccess)
            return schemeGuid;
        var name = System.Text.Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
        return name.Length > 0 ? name : schemeGuid;
    }

    /// <summary>A value of the given scheme (null: the active one); null when there is no such scheme or it lacks the setting.</summary>
    public static uint? ReadValue(string? schemeGuid, string subgroupGuid, string settingGuid, bool ac)
    {
        var active = schemeGuid ?? ActiveGuid();
        if (active == null) return null;
        var scheme = Guid.Parse(active);
        var subgroup = Guid.Parse(subgroupGuid);
        var setting = Guid.Parse(settingGuid);
        uint result = ac
            ? PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out var value)
            : PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out value);
        if (result == ErrorFileNotFound) return null;
        Check(result, ac ? "PowerReadACValueIndex" : "PowerReadDCValueIndex");
        return value;
    }

    /// <summary>Writes into the given scheme (null: the active one), then sets the active scheme again so the value is in force.</summary>
    public static void WriteValue(string? schemeGuid, string subgroupGuid, string settingGuid, bool ac, uint value)
    {
        var active = ActiveGuid();
        var scheme = Guid.Parse(schemeGuid ?? active ?? throw new InvalidOperationException("Windows reports no active power scheme."));
        var subgroup = Guid.Parse(subgroupGuid);
        var setting = Guid.Parse(settingGuid);
        uint result = ac
            ? PowerWriteACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, value)
            : PowerWriteDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, value);
        Check(result, ac ? "PowerWriteACValueIndex" : "PowerWriteDCValueIndex");
        if (active != null && Guid.Parse(active) == scheme)
            Check(PowerSetActiveScheme(IntPtr.Zero, ref scheme), "PowerSetActiveScheme");
    }

    private static void Check(uint result, string call)
    {
        if (result != ErrorSuccess)
            throw new Win32Exception((int)result, call + " failed: " + new Win32Exception((int)result).Message);
    }
}
