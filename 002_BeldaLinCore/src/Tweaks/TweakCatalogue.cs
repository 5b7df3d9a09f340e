namespace BeldaLin.Core.Tweaks;

/// <summary>
/// The registry tweaks the Tweaks page looks for, with their Windows defaults.
/// </summary>
public class TweakCatalogue
{
    private const string MmcssProfile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string MmcssUrl = "https://learn.microsoft.com/en-us/windows/win32/procthread/multimedia-class-scheduler-service";

    /// <summary>
    /// Numeric defaults go in ExpectedDefaultDword. The Spectre entry has none because its default
    /// is an absent value; it judges by IsTweakedValue instead, so 3 counts as tweaked while 72
    /// does not, since 72 &amp; 3 is 0. The MMCSS Games entry reads a whole key rather than one
    /// value, so it names no ValueName. Verdict is "Placebo" or "Harmful" here.
    /// </summary>
    public IReadOnlyList<TweakDefinition> Tweaks { get; } = new[]
    {
        new TweakDefinition
        {
            // This kind names no Hive or SubKey: the value lives under each network adapter's key,
            // {adapter} in Location stands for it, and with no value set there is no default
            // number.
            Id = "tcp-ack-frequency", Title = "TcpAckFrequency (\"disable Nagle\")", Kind = "InterfacesDword",
            ValueName = "TcpAckFrequency",
            Location = @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{adapter}\TcpAckFrequency",
            WindowsDefault = "Not set (an acknowledgement for every second packet)",
            WhyPlacebo = "Games send their traffic over UDP or turn Nagle off on their own sockets. Acknowledging every TCP packet only adds traffic.",
            Verdict = "Placebo",
            SourceUrl = "https://learn.microsoft.com/en-us/troubleshoot/windows-server/networking/registry-entry-control-tcp-acknowledgment-behavior",
        },
        new TweakDefinition
        {
            Id = "network-throttling-index", Title = "NetworkThrottlingIndex", Kind = "RegistryDword",
            Hive = "HKLM", SubKey = MmcssProfile, ValueName = "NetworkThrottlingIndex", ExpectedDefaultDword = 10,
            Location = @"HKLM\" + MmcssProfile + @"\NetworkThrottlingIndex",
            WindowsDefault = "10",
            WhyPlacebo = "It only limits network packet work while MMCSS plays multimedia. A game's connection doesn't come near the limit.",
            Verdict = "Placebo", SourceUrl = MmcssUrl,
        },
        new TweakDefinition
        {
            Id = "system-responsiveness", Title = "SystemResponsiveness", Kind = "RegistryDword",
            Hive = "HKLM", SubKey = MmcssProfile, ValueName = "SystemResponsiveness", ExpectedDefaultDword = 20,
            Location = @"HKLM\" + MmcssProfile + @"\SystemResponsiveness",
            WindowsDefault = "20",
            WhyPlacebo = "Windows treats values under 10 as 20, so the usual 0 changes nothing. It only concerns threads that register with MMCSS.",
            Verdict = "Placebo", SourceUrl = MmcssUrl,
        },
        new TweakDefinition
        {
            Id = "win32-priority-separation", Title = "Win32PrioritySeparation", Kind = "RegistryDword",
            Hive = "HKLM", SubKey = @"SYSTEM\CurrentControlSet\Control\PriorityControl", ValueName = "Win32PrioritySeparation", ExpectedDefaultDword = 2,
            Location = @"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl\Win32PrioritySeparation",
            WindowsDefault = "2 (short, variable time slices with a foreground boost)",
            WhyPlacebo = "The default already favours the window in front. Other values only reshuffle time-slice lengths, with no measured gain in games.",
            Verdict = "Placebo", SourceUrl = "https://technet.microsoft.com/library/Cc976120",
        },
        new TweakDefinition
        {
            Id = "spectre-meltdown-off", Title = "FeatureSettingsOverride (Spectre and Meltdown protections off)", Kind = "RegistryDword",
            Hive = "HKLM", SubKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", ValueName = "FeatureSettingsOverride",
            IsTweakedValue = v => (v & 3) != 0, // only bits 0 and 1 turn protections off; 8 or 72 add some
            Location = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\FeatureSettingsOverride",
            WindowsDefault = "Not set (protections on)",
            WhyPlacebo = "It turns off the CPU side-channel protections. Current CPUs lose little to them, and without them a program can read other programs' memory.",
            Verdict = "Harmful", SourceUrl = "https://support.microsoft.com/help/4073119",
        },
        new TweakDefinition
        {
            Id = "mmcss-games-priority", Title = "MMCSS Games task priority", Kind = "MmcssTasksGames",
            Hive = "HKLM", SubKey = MmcssProfile + @"\Tasks\Games",
            Location = @"HKLM\" + MmcssProfile + @"\Tasks\Games",
            WindowsDefault = "GPU Priority 8, Priority 2, Scheduling Category Medium",
            WhyPlacebo = "Windows doesn't use GPU Priority, treats Priority as 2 when the category is High, and only games that register with MMCSS get this task.",
            Verdict = "Placebo", SourceUrl = MmcssUrl,
        },
    };

    /// <summary>The tweak with this id, in any letter case, or null.</summary>
    public TweakDefinition? FindById(string id) =>
        Tweaks.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
}
