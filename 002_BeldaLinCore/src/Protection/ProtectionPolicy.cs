/*
 * Decides which running processes, services, startup entries and file paths must be left
 * untouched. Static name sets, folder lists and keyword arrays feed static predicates, while an
 * instance adds per-run state: normalized game-library folders, this process's own and parent pid,
 * a game executable list and a set of denied pids, the last two replaced wholesale by their
 * setters. IsProtected applies the rules in a fixed order and reports the first matching reason.
 * ProtectedPids and PidsNeverToOpen then widen the result to the process tree below selected roots
 * through a breadth-first walk filtered by start time. The path predicates build on one another,
 * from IsWindowsDirectory and IsDefenderPath up through IsLockedPath, IsProtectedPath and
 * IsLocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Protection;

public class ProtectionPolicy
{
    /// <summary>
    /// Service names that IsServiceHardSkipped refuses, matched case-insensitively against both the
    /// raw name and the name with a trailing underscore-hex suffix removed.
    /// </summary>
    public static IReadOnlySet<string> HardSkipServices { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "NlaSvc", "Dhcp", "Dnscache", "Netman", "Audiosrv", "AudioEndpointBuilder",
        "GamingServices", "GamingServicesNet", "RpcSs", "RpcEptMapper",
        "WinDefend", "WdNisSvc", "MDCoreSvc", "Sense", "MsSense", "mpssvc", "BFE",
        "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService", "vgc", "vgk", "FACEIT",
        "ESEADriver2", "PnkBstrA", "PnkBstrB", "nProtect", "xhunter1", "BEDaisy",
        "npggsvc", "GameGuard", "EasyAntiCheatSys",
        "NVDisplay.ContainerLocalSystem", "NvContainerLocalSystem", "NvContainerNetworkService",
        "NVWMI", "nvagent",
        "RtkAudioUniversalService", "RtkAudService64", "NahimicService", "WavesSysSvc",
        "DolbyDAXAPI", "CTAudSvc"
    };

    /// <summary>
    /// A second case-insensitive service list with the same effect in IsServiceHardSkipped; a name
    /// present in both sets behaves the same as a name in one.
    /// </summary>
    public static IReadOnlySet<string> CoreWindowsServices { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "DcomLaunch", "LSM", "BrokerInfrastructure", "SamSs", "EventLog", "EventSystem", "Power", "PlugPlay",
        "ProfSvc", "Schedule", "Winmgmt", "CryptSvc", "gpsvc", "UserManager", "CoreMessagingRegistrar",
        "SystemEventsBroker", "TimeBrokerSvc", "StateRepository", "AppXSvc", "camsvc", "TokenBroker",
        "KeyIso", "Appinfo", "seclogon", "SENS", "ShellHWDetection", "Themes", "UmRcpSvc", "Wcmsvc",
        "WlanSvc", "nsi", "LanmanWorkstation", "DispBrokerDesktopSvc", "hidserv", "TextInputManagementService",
        "TrustedInstaller", "msiserver", "InstallService", "DeviceInstall", "DsmSvc", "NgcSvc", "NgcCtnrSvc",
        "SecurityHealthService", "wscsvc", "Sense", "webthreatdefsvc", "webthreatdefusersvc", "EFS",
        "CDPSvc", "DeviceAssociationService", "Dhcp", "WinHttpAutoProxySvc", "mpssvc", "BFE",
        "SgrmBroker", "WaaSMedicSvc", "FontCache", "Wcncsvc", "WpnService", "WpnUserService", "cbdhsvc",
        "AarSvc", "BthAvctpSvc", "BTAGService", "WiaRpc", "StiSvc", "ClipSVC", "embeddedmode",
        "UserDataSvc", "netprofm", "RmSvc", "sppsvc", "NPSMSvc", "UdkUserSvc", "DsSvc", "PolicyAgent",
        "RasMan", "SstpSvc", "NcbService", "W32Time", "XblAuthManager", "XblGameSave", "XboxNetApiSvc",
        "XboxGipSvc", "UnistoreSvc", "MessagingService", "CredentialEnrollmentManagerUserSvc",
        "ConsentUxUserSvc", "DisplayEnhancementService"
    };

    /// <summary>
    /// Process names without the .exe extension; every caller in this class strips a trailing .exe
    /// before lookup. Membership also stops ShouldProtectDescendants from choosing the process as a
    /// root, so children of these processes are not protected by descent.
    /// </summary>
    public static readonly HashSet<string> SystemProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "lsass", "winlogon", 
        "services", "svchost", "dwm", "explorer", "audiodg", "MsMpEng", "MsMpEngCP", 
        "NisSrv", "SecurityHealthService", "SecurityHealthSystray", "fontdrvhost", 
        "LsaIso", "sihost", "ctfmon", "conhost", "RuntimeBroker", "StartMenuExperienceHost", 
        "ShellExperienceHost", "TextInputHost", "SearchHost", "MemCompression"
    };

    /// <summary>
    /// Anti-cheat process names; a match protects the process and also makes it a root whose whole
    /// descendant tree is protected.
    /// </summary>
    private static readonly HashSet<string> AntiCheatProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService", "BEService_x64", "BattlEye", 
        "vgc", "vgk", "vgtray", "FACEIT", "FACEITService", "faceitclient", "ESEADriver2", 
        "ESEAClient", "PnkBstrA", "PnkBstrB", "Ricochet", "GameMon", "GameGuard", 
        "nProtect", "xhunter1", "XIGNCODE", "xigncode3"
    };

    /// <summary>
    /// Launcher process names; like the anti-cheat set, a match both protects the process and makes
    /// it a descendant root.
    /// </summary>
    private static readonly HashSet<string> LauncherProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "steam", "steamwebhelper", "steamservice", "EpicGamesLauncher", "EpicWebHelper", 
        "EADesktop", "EABackgroundService", "EALocalHostSvc", "Battle.net", "Blizzard", 
        "upc", "UbisoftConnect", "UplayWebCore", "RiotClientServices", "RiotClientUx", 
        "RiotClientCrashHandler", "GalaxyClient", "GalaxyCommunication", "GamingServices", 
        "GamingServicesNet", "XboxPcApp", "XboxPcAppFT", "XboxApp", "gamebar", "GameBarFTServer"
    };

    /// <summary>
    /// Voice chat process names, with the same effect as the launcher set, descendant protection
    /// included.
    /// </summary>
    private static readonly HashSet<string> VoiceProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Discord", "TeamSpeak", "ts3client_win64", "ts5client_win64", "mumble"
    };

    /// <summary>
    /// GPU-vendor process names, used by the name, vendor and startup rules but never as descendant
    /// roots.
    /// </summary>
    private static readonly HashSet<string> NvidiaProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "nvcontainer", "NVDisplay.Container", "nvsphelper", "nvsphelper64", "NVIDIA App",
        "NVIDIA Share", "NVIDIA Overlay", "ShareStreamer", "nvidia-smi", "NVIDIA Web Helper"
    };

    /// <summary>
    /// Audio tool names matched exactly; the tools whose names vary by version are caught
    /// separately through StartsWith prefixes.
    /// </summary>
    private static readonly HashSet<string> AudioProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "SteelSeriesSonar", "RtkAudUService64", "RtkAudioService64", "RealtekAudioConsole",
        "RAVCpl64", "RAVBg64", "NahimicService", "Nahimic3", "SonicStudio3", "SonicRadar3",
        "DolbyDAX300", "DolbyAtmos", "DolbyDAX3API", "VoicemeeterPro", "voicemeeter8x64",
        "Equalizer APO", "EqualizerAPO", "Configurator", "Waves MaxxAudio", "WavesSvc64",
        "WavesSysSvc64", "Creative", "CTAudSvc", "FxSound", "ASIO4ALL"
    };

    /// <summary>
    /// Publisher substrings matched case-insensitively against a process publisher, and in
    /// IsStartupProtected against the extracted command path.
    /// </summary>
    private static readonly string[] AudioPublishers = new[]
    {
        "Realtek", "A-Volute", "Nahimic", "Dolby", "VB-Audio", "Waves Audio", "Creative Technology", "Creative", "FxSound"
    };

    /// <summary>
    /// Folder names wrapped in backslashes so they only match a whole path segment: "\Waves\"
    /// matches "C:\Program Files\Waves\x.exe" but not "C:\WavesTool\x.exe". Paths are converted to
    /// backslashes before the test.
    /// </summary>
    private static readonly string[] AudioFolderNames = new[]
    {
        "\\Realtek\\", "\\Creative\\", "\\Nahimic\\", "\\Dolby\\",
        "\\VB-Audio\\", "\\Waves\\", "\\FxSound\\",
        "\\EqualizerAPO\\", "\\A-Volute\\"
    };

    /// <summary>
    /// Keywords tested as case-insensitive substrings; IsSecurityProtected accepts them anywhere in
    /// a name, publisher or path, while IsLockedPath only accepts them right after a path
    /// separator.
    /// </summary>
    private static readonly string[] SecurityKeywords = new[]
    {
        "Antivirus", "Anti-Malware", "Malwarebytes", "Bitdefender", "Avast", "AVG",
        "Norton", "McAfee", "ESET", "Kaspersky", "Sophos", "CrowdStrike", "Sentinel",
        "Webroot", "Firewall"
    };

    /// <summary>
    /// Game executable names held in both forms, with and without .exe, so a lookup succeeds
    /// whichever form the caller passes.
    /// </summary>
    private readonly HashSet<string> _gameExeNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaces the whole list, and null leaves it empty. Each entry is reduced to its file name,
    /// so "C:\Games\Foo.exe" adds "Foo.exe" and "Foo", and "Foo" adds "Foo" and "Foo.exe". Blank
    /// entries are skipped.
    /// </summary>
    public void SetGameExeNames(IEnumerable<string>? names)
    {
        _gameExeNames.Clear();
        if (names is null) return;
        foreach (var raw in names)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var leaf = Path.GetFileName(raw);
            if (leaf.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                _gameExeNames.Add(leaf);
                _gameExeNames.Add(leaf[..^4]);
            }
            else
            {
                _gameExeNames.Add(leaf);
                _gameExeNames.Add(leaf + ".exe");
            }
        }
    }

    /// <summary>
    /// Pids supplied from outside that IsProtected always accepts, reporting them with the game
    /// reason.
    /// </summary>
    private readonly HashSet<int> _deniedPids = new();
    /// <summary>
    /// Replaces the set wholesale; null leaves it empty and duplicate pids collapse.
    /// </summary>
    public void SetDeniedPids(IEnumerable<int>? pids)
    {
        _deniedPids.Clear();
        if (pids is null) return;
        foreach (var p in pids) _deniedPids.Add(p);
    }

    public bool IsDeniedPid(int pid) => _deniedPids.Contains(pid);
    /// <summary>
    /// Only the file-name part of the argument is matched, so a full path also works:
    /// "D:\Play\GAME.EXE" matches a stored "game.exe" or "game" case-insensitively. Blank input is
    /// never a game.
    /// </summary>
    public bool IsGameExe(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var leaf = Path.GetFileName(name);
        if (_gameExeNames.Contains(leaf)) return true;
        if (leaf.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && _gameExeNames.Contains(leaf[..^4])) return true;
        return false;
    }

    /// <summary>
    /// Normalized, non-empty, case-insensitively distinct folders; any process or path under one of
    /// them is protected, and a running process there also becomes a descendant root.
    /// </summary>
    private readonly IReadOnlyList<string> _libraryFolders;
    /// <summary>
    /// IsProtected always protects this pid and the parent pid below, while
    /// ShouldProtectDescendants refuses both as roots, so their children are not protected by
    /// descent. A parent pid of zero or less disables the parent checks.
    /// </summary>
    private readonly int _ownPid;
    private readonly int _parentPid;

    /// <summary>
    /// Built once during type initialization from fixed paths plus folder and environment lookups,
    /// so later environment changes are not reflected.
    /// </summary>
    private static readonly List<string> DefenderDirectories = InitializeDefenderDirectories();
    private static readonly List<string> WindowsDirectories = InitializeWindowsDirectories();

    /// <summary>
    /// Folders pass through PathMatcher.Normalize, blanks are dropped after normalizing, then
    /// duplicates are removed ignoring case; the list never changes afterwards. A null sequence
    /// throws at Select.
    /// </summary>
    public ProtectionPolicy(IEnumerable<string> libraryFolders, int ownPid, int parentPid)
    {
        _libraryFolders = libraryFolders.Select(PathMatcher.Normalize).Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _ownPid = ownPid;
        _parentPid = parentPid;
    }

    private static List<string> InitializeDefenderDirectories()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        set.Add(@"C:\Program Files\Windows Defender");
        set.Add(@"C:\Program Files (x86)\Windows Defender");
        set.Add(@"C:\ProgramData\Microsoft\Windows Defender");
        set.Add(@"C:\Program Files\Windows Defender Advanced Threat Protection");
        set.Add(@"C:\Program Files (x86)\Windows Defender Advanced Threat Protection");

        // The folder-API and environment-variable lookups cover installs whose program or data
        // folders are not on drive C. The hash set drops exact case-insensitive repeats of the
        // fixed entries before normalization.
        AddSubDir(set, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender");
        AddSubDir(set, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender Advanced Threat Protection");
        AddSubDir(set, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Defender");
        AddSubDir(set, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Defender Advanced Threat Protection");
        AddSubDir(set, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows Defender");

        var pf = Environment.GetEnvironmentVariable("ProgramFiles");
        if (!string.IsNullOrWhiteSpace(pf))
        {
            set.Add(Path.Combine(pf, "Windows Defender"));
            set.Add(Path.Combine(pf, "Windows Defender Advanced Threat Protection"));
        }
        var pd = Environment.GetEnvironmentVariable("ProgramData");
        if (!string.IsNullOrWhiteSpace(pd))
        {
            set.Add(Path.Combine(pd, "Microsoft", "Windows Defender"));
        }

        // Entries that normalize to blank are dropped so that no blank folder reaches IsUnder or
        // SamePath.
        return set.Select(PathMatcher.Normalize).Where(d => !string.IsNullOrEmpty(d)).ToList();
    }

    private static void AddSubDir(HashSet<string> set, string? basePath, string subPath)
    {
        if (string.IsNullOrWhiteSpace(basePath)) return;
        // Any exception from Path.Combine is swallowed so one bad base path cannot make type
        // initialization fail.
        try { set.Add(Path.Combine(basePath, subPath)); } catch { }
    }

    private static List<string> InitializeWindowsDirectories()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        set.Add(@"C:\Windows");
        var winFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrWhiteSpace(winFolder)) set.Add(winFolder);
        // SystemRoot is preferred; windir is read only when SystemRoot is absent (null), not when
        // it is blank.
        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot") ?? Environment.GetEnvironmentVariable("windir");
        if (!string.IsNullOrWhiteSpace(systemRoot)) set.Add(systemRoot);

        return set.Select(PathMatcher.Normalize).Where(d => !string.IsNullOrEmpty(d)).ToList();
    }

    /// <summary>
    /// Removes a trailing underscore followed by hex digits: "WpnUserService_3a7f2" gives
    /// "WpnUserService". The underscore may not be first or last, so "_ab" and "Svc_" come back
    /// unchanged, and so does "Net_Svc", because "S" is not a hex digit. Null becomes the empty
    /// string, and blank input is returned as it is.
    /// </summary>
    public static string StripLuidSuffix(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return name ?? string.Empty;
        var idx = name.LastIndexOf('_');
        if (idx > 0 && idx < name.Length - 1)
        {
            var suffix = name.AsSpan(idx + 1);
            bool allHex = true;
            for (int i = 0; i < suffix.Length; i++)
            {
                if (!char.IsAsciiHexDigit(suffix[i])) { allHex = false; break; }
            }
            if (allHex) return name[..idx];
        }
        return name;
    }

    /// <summary>
    /// Returns true for service names that must never be touched. Both sets are checked with the
    /// raw and the suffix-stripped name. Next, separators are removed before the fragment search,
    /// so "My-Anti_Cheat Svc" becomes "MyAntiCheatSvc" and matches "anticheat". Last, a
    /// case-insensitive GPU-vendor prefix and substring catch that vendor's services by name alone.
    /// </summary>
    public static bool IsServiceHardSkipped(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var clean = StripLuidSuffix(name);
        if (HardSkipServices.Contains(name) || HardSkipServices.Contains(clean)) return true;
        if (CoreWindowsServices.Contains(name) || CoreWindowsServices.Contains(clean)) return true;
        var cleaned = name.Replace("-", "").Replace("_", "").Replace(" ", "");
        foreach (var frag in AntiCheatServiceFragments) if (cleaned.Contains(frag, StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("Nv", StringComparison.OrdinalIgnoreCase) || clean.StartsWith("Nv", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Contains("nvidia", StringComparison.OrdinalIgnoreCase) || clean.Contains("nvidia", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Lowercase fragments searched case-insensitively in the service name after its dashes,
    /// underscores and spaces are removed.
    /// </summary>
    private static readonly string[] AntiCheatServiceFragments = new[]
    {
        "anticheat", "easyanticheat", "battleye", "beservice", "bedaisy", "vanguard", "faceit",
        "esea", "anticheatexpert", "acebase", "acegame", "nprotect", "gameguard", "xigncode",
        "xhunter", "pnkbstr", "punkbuster", "mhyprot", "equ8", "ricochet", "javelin", "eaac", "vgc", "vgk"
    };

    /// <summary>
    /// Static name rules combined with this instance's game executable list.
    /// </summary>
    public bool IsProtectedName(string? name) => IsNameProtected(name) || IsGameExe(name);

    /// <summary>
    /// Prefix test after dropping one .exe, so "MsMpEng.exe" and "smartscreen" match, as does any
    /// longer name starting with one of these prefixes.
    /// </summary>
    public static bool IsDefenderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var cleanName = name;
        if (cleanName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) cleanName = cleanName[..^4];
        return cleanName.StartsWith("MsMp", StringComparison.OrdinalIgnoreCase) ||
               cleanName.StartsWith("MpDefender", StringComparison.OrdinalIgnoreCase) ||
               cleanName.StartsWith("DefenderSessionHelper", StringComparison.OrdinalIgnoreCase) ||
               cleanName.StartsWith("SecurityHealth", StringComparison.OrdinalIgnoreCase) ||
               cleanName.StartsWith("smartscreen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the path equals a computed built-in antivirus folder or lies under one; the
    /// comparison rules come from PathMatcher.
    /// </summary>
    public static bool IsDefenderPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        foreach (var dir in DefenderDirectories)
        {
            if (PathMatcher.IsUnder(path, dir) || PathMatcher.SamePath(path, dir)) return true;
        }
        return false;
    }

    /// <summary>
    /// The same test against the Windows folder list, so every binary under the system root, in any
    /// subfolder, counts.
    /// </summary>
    public static bool IsWindowsDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        foreach (var dir in WindowsDirectories)
        {
            if (PathMatcher.IsUnder(path, dir) || PathMatcher.SamePath(path, dir)) return true;
        }
        return false;
    }

    /// <summary>
    /// Name-only rule set: one trailing .exe is stripped, then the static sets, the built-in
    /// antivirus prefixes, three tool-name prefixes and any security keyword substring are checked.
    /// It needs no instance, which lets IsLockedPath call it on a bare file name.
    /// </summary>
    public static bool IsNameProtected(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var cleanName = name;
        if (cleanName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) cleanName = cleanName[..^4];

        return SystemProcesses.Contains(cleanName) ||
               IsDefenderName(cleanName) ||
               AntiCheatProcesses.Contains(cleanName) ||
               LauncherProcesses.Contains(cleanName) ||
               VoiceProcesses.Contains(cleanName) ||
               NvidiaProcessNames.Contains(cleanName) ||
               AudioProcessNames.Contains(cleanName) ||
               cleanName.StartsWith("voicemeeter", StringComparison.OrdinalIgnoreCase) ||
               cleanName.StartsWith("audiorelay", StringComparison.OrdinalIgnoreCase) ||
               cleanName.StartsWith("Creative.App", StringComparison.OrdinalIgnoreCase) ||
               SecurityKeywords.Any(k => cleanName.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Chooses roots whose entire descendant tree becomes protected. Identity pids and system or
    /// built-in antivirus processes are refused first, so the children of explorer, for example,
    /// are not protected by descent. Anti-cheat, launcher and voice names and a launcher-path
    /// "Agent" are accepted. Path rules then apply: a Windows or antivirus folder refuses, while an
    /// anti-cheat segment or a library folder accepts. Without a path only the name rules can
    /// accept.
    /// </summary>
    public bool ShouldProtectDescendants(RunningProcess p)
    {
        if (p.Pid == 0 || p.Pid == 4) return false;
        if (p.Pid == _ownPid || (_parentPid > 0 && p.Pid == _parentPid)) return false;

        string name = p.Name;
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];

        if (SystemProcesses.Contains(name) || IsDefenderName(name)) return false;
        if (AntiCheatProcesses.Contains(name) || LauncherProcesses.Contains(name) || VoiceProcesses.Contains(name)) return true;
        if (name.Equals("Agent", StringComparison.OrdinalIgnoreCase) && p.Path?.Contains("Battle.net", StringComparison.OrdinalIgnoreCase) == true) return true;

        if (!string.IsNullOrWhiteSpace(p.Path))
        {
            // Refusal comes before the anti-cheat path test, so a process under the Windows folder
            // is never a root even if its path also contains an anti-cheat segment.
            if (IsDefenderPath(p.Path) || IsWindowsDirectory(p.Path)) return false;
            if (p.Path.Contains("\\EasyAntiCheat", StringComparison.OrdinalIgnoreCase) ||
                p.Path.Contains("/EasyAntiCheat", StringComparison.OrdinalIgnoreCase) ||
                p.Path.Contains("\\BattlEye", StringComparison.OrdinalIgnoreCase) ||
                p.Path.Contains("/BattlEye", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (var folder in _libraryFolders)
            {
                if (PathMatcher.IsUnder(p.Path, folder)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every process IsProtected accepts, plus all descendants of those that
    /// ShouldProtectDescendants also accepts. Null or empty input yields an empty set. Example: a
    /// launcher with pid 100 whose child 200 started child 300 gives {100, 200, 300}, provided
    /// neither child started before its parent.
    /// </summary>
    public ISet<int> ProtectedPids(IReadOnlyList<RunningProcess> running)
    {
        var protectedPids = new HashSet<int>();
        var roots = new HashSet<int>();
        if (running is null || running.Count == 0) return protectedPids;

        foreach (var p in running)
        {
            if (IsProtected(p, out _))
            {
                protectedPids.Add(p.Pid);
                if (ShouldProtectDescendants(p)) roots.Add(p.Pid);
            }
        }

        if (roots.Count > 0)
        {
            foreach (var pid in ExpandToDescendants(running, roots)) protectedPids.Add(pid);
        }

        return protectedPids;
    }

    /// <summary>
    /// Returns only the descendants, never the root pids themselves, and discards the parent map.
    /// </summary>
    public static ISet<int> ExpandToDescendants(IReadOnlyList<RunningProcess> all, ISet<int> protectedPids)
    {
        return ExpandToDescendantsWithParents(all, protectedPids).Item1;
    }

    /// <summary>
    /// Like ProtectedPids, but any process passing ShouldProtectDescendants becomes a root whether
    /// or not IsProtected accepted it. With no roots the walk returns nothing, and only the
    /// protected pids remain.
    /// </summary>
    public ISet<int> PidsNeverToOpen(IReadOnlyList<RunningProcess> processes)
    {
        var never = new HashSet<int>();
        var roots = new HashSet<int>();

        foreach (var p in processes)
        {
            if (IsProtected(p, out _)) never.Add(p.Pid);
            if (ShouldProtectDescendants(p)) roots.Add(p.Pid);
        }

        var (desc, _) = ExpandToDescendantsWithParents(processes, roots);
        never.UnionWith(desc);
        return never;
    }

    /// <summary>
    /// Breadth-first walk down parent-pid links from the given roots. It returns the descendants,
    /// roots excluded, and for each descendant with a known parent record that parent's process.
    /// Null or empty input on either side gives two empty results.
    /// </summary>
    public static (ISet<int> Pids, IReadOnlyDictionary<int, RunningProcess> ParentMap) ExpandToDescendantsWithParents(IReadOnlyList<RunningProcess> all, ISet<int> protectedPids)
    {
        var descendants = new HashSet<int>();
        var parentMap = new Dictionary<int, RunningProcess>();
        if (all is null || all.Count == 0 || protectedPids is null || protectedPids.Count == 0) return (descendants, parentMap);

        var byPid = new Dictionary<int, RunningProcess>();
        // TryAdd keeps the first record when a pid appears twice in the list.
        foreach (var p in all) byPid.TryAdd(p.Pid, p);

        // Children are grouped by their recorded parent pid; entries with a pid of zero or less
        // are left out, so they are never visited.
        var childrenByParent = new Dictionary<int, List<RunningProcess>>();
        foreach (var p in all)
        {
            if (p.Pid <= 0) continue;
            if (!childrenByParent.TryGetValue(p.ParentPid, out var list))
            {
                list = new List<RunningProcess>();
                childrenByParent[p.ParentPid] = list;
            }
            list.Add(p);
        }

        var queue = new Queue<(int pid, RunningProcess? parent, DateTime? parentStart)>();
        // Pid 0 is marked seen so the walk never descends through it. Roots are marked seen up
        // front, so a root listed under another root is not reported as a descendant.
        var seen = new HashSet<int> { 0 };

        foreach (var pid in protectedPids)
        {
            if (pid <= 0) continue;
            seen.Add(pid);
            // A root missing from the list is still enqueued, with no record and no start time, so
            // its children skip the start-time test and get no parent map entry.
            byPid.TryGetValue(pid, out var p);
            queue.Enqueue((pid, p, p?.StartTime));
        }

        while (queue.Count > 0)
        {
            var (pid, parent, parentStart) = queue.Dequeue();
            if (!childrenByParent.TryGetValue(pid, out var children)) continue;

            foreach (var c in children)
            {
                // Skips self-parented entries and anything already visited, which also stops
                // cycles in inconsistent parent data.
                if (c.Pid <= 0 || c.Pid == pid || seen.Contains(c.Pid)) continue;

                // Uses the parent's own start time when known, otherwise the bound inherited from
                // further up the chain.
                var effectiveStart = parent?.StartTime ?? parentStart;
                // A process that started before its listed parent cannot be that parent's child;
                // it comes from an older process whose pid was reused, so it is skipped. Example:
                // parent started at t=100, a child started at t=90 is skipped and one at t=120 is
                // accepted. A missing time on either side skips the test.
                if (effectiveStart.HasValue && c.StartTime.HasValue && c.StartTime.Value < effectiveStart.Value) continue;

                seen.Add(c.Pid);
                descendants.Add(c.Pid);
                if (parent is not null) parentMap[c.Pid] = parent;
                
                var nextParentStart = effectiveStart;
                // The bound passed down is the later of the child's start and the inherited bound:
                // with bound t=100 and child start t=120, grandchildren must start at or after
                // t=120. A child with no start time passes t=100 on.
                if (c.StartTime.HasValue) nextParentStart = (!effectiveStart.HasValue || c.StartTime.Value > effectiveStart.Value) ? c.StartTime.Value : effectiveStart.Value;
                
                queue.Enqueue((c.Pid, c, nextParentStart));
            }
        }

        return (descendants, parentMap);
    }

    /// <summary>
    /// Recognizes two GPU-tuning tool names, either by process name or by the executable file name
    /// in its path with .exe stripped.
    /// </summary>
    private static bool IsAsusGpuTweak(RunningProcess p, string name)
    {
        if (string.Equals(name, "GPU Tweak III", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "ASUSGPUFanService", StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrWhiteSpace(p.Path))
        {
            var leaf = Path.GetFileName(p.Path);
            if (leaf.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) leaf = leaf[..^4];
            if (string.Equals(leaf, "GPU Tweak III", StringComparison.OrdinalIgnoreCase) || string.Equals(leaf, "ASUSGPUFanService", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Protects GPU-vendor and audio software by publisher, install folder or process name.
    /// </summary>
    private static bool IsAudioOrGpuVendorProtected(RunningProcess p, string name)
    {
        // These tools are exempted from this vendor rule before the publisher and folder tests
        // below could protect them; the other rules in IsProtected still apply.
        if (IsAsusGpuTweak(p, name)) return false;
        if (!string.IsNullOrWhiteSpace(p.Publisher) && p.Publisher.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return true;

        if (!string.IsNullOrWhiteSpace(p.Path))
        {
            var normPath = p.Path.Replace('/', '\\');
            // The vendor folder counts only as a whole segment, either inside the path or at its
            // end, after forward slashes become backslashes.
            if (normPath.Contains("\\NVIDIA Corporation\\", StringComparison.OrdinalIgnoreCase) || normPath.EndsWith("\\NVIDIA Corporation", StringComparison.OrdinalIgnoreCase) ||
                normPath.Contains("\\NVIDIA\\", StringComparison.OrdinalIgnoreCase) || normPath.EndsWith("\\NVIDIA", StringComparison.OrdinalIgnoreCase)) return true;

            if (AudioFolderNames.Any(folder => normPath.Contains(folder, StringComparison.OrdinalIgnoreCase))) return true;
        }

        if (NvidiaProcessNames.Contains(name)) return true;
        if (!string.IsNullOrWhiteSpace(p.Publisher) && AudioPublishers.Any(pub => p.Publisher!.Contains(pub, StringComparison.OrdinalIgnoreCase))) return true;
        if (AudioProcessNames.Contains(name)) return true;
        if (name.StartsWith("voicemeeter", StringComparison.OrdinalIgnoreCase) || name.StartsWith("audiorelay", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Creative.App", StringComparison.OrdinalIgnoreCase)) return true;
        // This profiling engine name alone does not qualify; it counts only when its path contains
        // that audio vendor's folder name.
        if (name.Equals("ProfilingEngineEXE", StringComparison.OrdinalIgnoreCase) && p.Path?.Contains("SteelSeries", StringComparison.OrdinalIgnoreCase) == true) return true;

        return false;
    }

    /// <summary>
    /// Matches a security keyword anywhere in the process name, its publisher or its path; for
    /// example "D:\Tools\FirewallHelper\x.exe" matches "Firewall".
    /// </summary>
    private static bool IsSecurityProtected(RunningProcess p, string name)
    {
        if (SecurityKeywords.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase))) return true;
        if (!string.IsNullOrWhiteSpace(p.Publisher) && SecurityKeywords.Any(k => p.Publisher!.Contains(k, StringComparison.OrdinalIgnoreCase))) return true;
        if (!string.IsNullOrWhiteSpace(p.Path))
        {
            var normPath = p.Path.Replace('/', '\\');
            if (SecurityKeywords.Any(k => normPath.Contains("\\" + k, StringComparison.OrdinalIgnoreCase) || normPath.Contains("/" + k, StringComparison.OrdinalIgnoreCase) || normPath.Contains(k, StringComparison.OrdinalIgnoreCase))) return true;
        }
        return false;
    }

    /// <summary>
    /// Decides whether a running process is protected and reports which rule applied. The rules run
    /// in a fixed order and the first hit wins, so the reason reflects priority: identity pids,
    /// then denied pids and game executables, then name and publisher rules, then path rules. A
    /// process without a path can only match by pid, name or publisher. The reason is empty when
    /// the result is false.
    /// </summary>
    public bool IsProtected(RunningProcess p, out string reason)
    {
        if (p.Pid == 0 || p.Pid == 4) { reason = "Windows kernel/idle process is protected."; return true; }
        if (p.Pid == _ownPid) { reason = "AldaBex Hub itself is protected."; return true; }
        if (_parentPid > 0 && p.Pid == _parentPid) { reason = "Parent process of AldaBex Hub is protected."; return true; }
        // The game test uses the raw name, which IsGameExe reduces to a file name itself.
        if (_deniedPids.Contains(p.Pid) || IsGameExe(p.Name)) { reason = "Game process or child process is protected."; return true; }

        string name = p.Name;
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];

        if (SystemProcesses.Contains(name)) { reason = "Critical Windows system process is protected."; return true; }
        if (IsDefenderName(name)) { reason = "Microsoft Defender / security process is protected."; return true; }
        if (AntiCheatProcesses.Contains(name)) { reason = "Anti-cheat software is protected."; return true; }
        if (LauncherProcesses.Contains(name)) { reason = "Game launcher is protected."; return true; }
        // A process named "Agent" is protected only when its path names that launcher; the name
        // alone does not qualify.
        if (name.Equals("Agent", StringComparison.OrdinalIgnoreCase) && p.Path?.Contains("Battle.net", StringComparison.OrdinalIgnoreCase) == true) { reason = "Battle.net agent is protected."; return true; }
        if (VoiceProcesses.Contains(name)) { reason = "Voice communication software is protected."; return true; }
        if (IsAudioOrGpuVendorProtected(p, name)) { reason = "Audio or NVIDIA software — left alone."; return true; }
        if (IsSecurityProtected(p, name)) { reason = "Security software is protected."; return true; }

        if (!string.IsNullOrWhiteSpace(p.Path))
        {
            if (IsDefenderPath(p.Path)) { reason = "Microsoft Defender / security process is protected."; return true; }
            if (IsWindowsDirectory(p.Path)) { reason = "Windows system binary is protected."; return true; }
            if (p.Path.Contains("\\EasyAntiCheat", StringComparison.OrdinalIgnoreCase) ||
                p.Path.Contains("/EasyAntiCheat", StringComparison.OrdinalIgnoreCase) ||
                p.Path.Contains("\\BattlEye", StringComparison.OrdinalIgnoreCase) ||
                p.Path.Contains("/BattlEye", StringComparison.OrdinalIgnoreCase))
            { reason = "Anti-cheat binary path is protected."; return true; }

            // IsLockedPath adds vendor and audio folders, segment-start security keywords and the
            // name rules applied to the file name.
            if (IsLockedPath(p.Path)) { reason = "Protected application or path."; return true; }

            // Library folders are checked last, and the reason names the first listed folder that
            // contains the path.
            foreach (var folder in _libraryFolders)
            {
                if (PathMatcher.IsUnder(p.Path, folder)) { reason = $"Process is running inside game library folder '{folder}'."; return true; }
            }
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// Case-insensitive substring test against the audio publisher list; blank input returns false.
    /// </summary>
    public static bool IsAudioPublisher(string? publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher)) return false;
        return AudioPublishers.Any(pub => publisher.Contains(pub, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Static path rule set that uses no game list or library folders. A blank path counts as
    /// locked, so an unknown location is never treated as free. Security keywords must begin a path
    /// segment here: "C:\Apps\FirewallKit\a.exe" matches but "C:\Apps\MyFirewall\a.exe" does not.
    /// </summary>
    public static bool IsLockedPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return true;
        if (IsWindowsDirectory(path)) return true;
        if (IsDefenderPath(path)) return true;
        if (path.Contains("\\EasyAntiCheat", StringComparison.OrdinalIgnoreCase) || path.Contains("/EasyAntiCheat", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("\\BattlEye", StringComparison.OrdinalIgnoreCase) || path.Contains("/BattlEye", StringComparison.OrdinalIgnoreCase)) return true;

        var normPath = path.Replace('/', '\\');
        if (normPath.Contains("\\NVIDIA Corporation\\", StringComparison.OrdinalIgnoreCase) || normPath.EndsWith("\\NVIDIA Corporation", StringComparison.OrdinalIgnoreCase) ||
            normPath.Contains("\\NVIDIA\\", StringComparison.OrdinalIgnoreCase) || normPath.EndsWith("\\NVIDIA", StringComparison.OrdinalIgnoreCase)) return true;

        if (AudioFolderNames.Any(folder => normPath.Contains(folder, StringComparison.OrdinalIgnoreCase))) return true;
        if (SecurityKeywords.Any(k => normPath.Contains("\\" + k, StringComparison.OrdinalIgnoreCase) || normPath.Contains("/" + k, StringComparison.OrdinalIgnoreCase))) return true;

        // Finally the file name alone goes through IsNameProtected, so "C:\Any\explorer.exe" is
        // locked wherever it lives.
        if (IsNameProtected(Path.GetFileName(normPath))) return true;
        return false;
    }

    /// <summary>
    /// IsLockedPath plus the instance rules: a game executable file name or a location under a
    /// library folder.
    /// </summary>
    public bool IsProtectedPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return true;
        if (IsLockedPath(path)) return true;

        var fileName = Path.GetFileName(path);
        if (IsProtectedName(fileName)) return true;

        foreach (var folder in _libraryFolders)
        {
            if (PathMatcher.IsUnder(path, folder)) return true;
        }
        return false;
    }

    /// <summary>
    /// The most inclusive check: a process without a path is locked; otherwise it is locked when
    /// IsProtected or IsProtectedPath accepts it.
    /// </summary>
    public bool IsLocked(RunningProcess p)
    {
        if (string.IsNullOrWhiteSpace(p.Path)) return true;
        if (IsProtected(p, out _)) return true;
        if (IsProtectedPath(p.Path)) return true;
        return false;
    }

    /// <summary>
    /// Decides whether a startup entry must be left alone, using its display name and its path or
    /// command line. The name loses one .exe or .lnk extension, and the executable path is pulled
    /// out of the command so its base name can be tested with the same predicates. Some categories
    /// also inspect the extracted path: built-in antivirus folders, anti-cheat folders, the
    /// launcher folder name, the GPU vendor name, or an audio publisher name.
    /// </summary>
    public static bool IsStartupProtected(string name, string? pathOrCommand, out string reason)
    {
        var cleanName = name;
        if (cleanName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) cleanName = cleanName[..^4];
        else if (cleanName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) cleanName = cleanName[..^4];

        string? exeNameFromCommand = null;
        string? cleanPath = null;
        if (!string.IsNullOrWhiteSpace(pathOrCommand))
        {
            cleanPath = ExtractPath(pathOrCommand);
            if (!string.IsNullOrWhiteSpace(cleanPath)) exeNameFromCommand = Path.GetFileNameWithoutExtension(cleanPath);
        }

        // Applies a predicate to the cleaned display name, then to the executable's base name when
        // one was extracted.
        bool Test(Func<string, bool> predicate)
        {
            if (predicate(cleanName)) return true;
            if (!string.IsNullOrEmpty(exeNameFromCommand) && predicate(exeNameFromCommand)) return true;
            return false;
        }

        // Entries for this application itself, matched by its own names in either form.
        if (Test(n => n.Equals("BeldaLin", StringComparison.OrdinalIgnoreCase) || n.Equals("AldaBex Hub", StringComparison.OrdinalIgnoreCase) || n.Contains("BeldaLin", StringComparison.OrdinalIgnoreCase)))
        { reason = "AldaBex Hub itself is protected."; return true; }

        if (Test(n => SystemProcesses.Contains(n)))
        { reason = "Critical Windows system process is protected."; return true; }

        if (Test(n => IsDefenderName(n)) ||
            (!string.IsNullOrWhiteSpace(cleanPath) && IsDefenderPath(cleanPath)))
        { reason = "Microsoft Defender / security process is protected."; return true; }

        // The path test here checks only backslash anti-cheat segments.
        if (Test(n => AntiCheatProcesses.Contains(n)) ||
            (!string.IsNullOrWhiteSpace(cleanPath) && (cleanPath.Contains("\\EasyAntiCheat", StringComparison.OrdinalIgnoreCase) || cleanPath.Contains("\\BattlEye", StringComparison.OrdinalIgnoreCase))))
        { reason = "Anti-cheat software is protected."; return true; }

        if (Test(n => LauncherProcesses.Contains(n)) ||
            (!string.IsNullOrWhiteSpace(cleanPath) && cleanPath.Contains("Battle.net", StringComparison.OrdinalIgnoreCase)))
        { reason = "Game launcher is protected."; return true; }

        if (Test(n => VoiceProcesses.Contains(n)))
        { reason = "Voice communication software is protected."; return true; }

        // Any extracted path containing the vendor name, case-insensitively and anywhere, counts.
        if (Test(n => NvidiaProcessNames.Contains(n)) ||
            (!string.IsNullOrWhiteSpace(cleanPath) && (cleanPath.Contains("\\NVIDIA Corporation\\", StringComparison.OrdinalIgnoreCase) || cleanPath.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))))
        { reason = "NVIDIA software — left alone."; return true; }

        if (Test(n => AudioProcessNames.Contains(n) || n.StartsWith("voicemeeter", StringComparison.OrdinalIgnoreCase) || n.StartsWith("audiorelay", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Creative.App", StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(cleanPath) && AudioPublishers.Any(pub => cleanPath.Contains(pub, StringComparison.OrdinalIgnoreCase))))
        { reason = "Audio software — left alone."; return true; }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// Pulls the executable path out of a command line. In the quoted form the text between the
    /// first two quotes is returned: "\"C:\Program Files\App\app.exe\" --min" gives C:\Program
    /// Files\App\app.exe.
    /// </summary>
    internal static string ExtractPath(string commandLine)
    {
        var trimmed = commandLine.Trim();
        if (trimmed.StartsWith("\""))
        {
            int endQuote = trimmed.IndexOf('"', 1);
            // An empty quoted pair ("") fails this test and falls through to the unquoted rules.
            if (endQuote > 1) return trimmed.Substring(1, endQuote - 1);
        }
        int firstSpace = trimmed.IndexOf(' ');
        // Unquoted with a space: the text is cut after the first ".exe", which keeps spaces in
        // folder names, so "C:\Program Files\App\app.exe -x" gives "C:\Program Files\App\app.exe".
        // Otherwise the result is the first space-separated token, or the whole text when there is
        // no space.
        if (firstSpace > 0 && trimmed.Contains(".exe", StringComparison.OrdinalIgnoreCase))
        {
            int exePos = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exePos > 0) return trimmed.Substring(0, exePos + 4).Trim('"');
        }
        return firstSpace > 0 ? trimmed.Substring(0, firstSpace) : trimmed;
    }
}
