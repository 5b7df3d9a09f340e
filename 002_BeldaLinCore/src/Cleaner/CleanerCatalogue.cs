/*
 * Builds the fixed set of cleaning jobs. Each job is a list of root paths plus options, drawn from
 * well-known Windows folders, Steam library folders and browser profile folders found through the
 * injected file system. GetAllJobs first resolves the special folders and adds shader-cache,
 * disk-space and recycle-bin jobs with literal paths. It then calls the three browser helpers,
 * which look at the disk to decide which profile folders to include. Every browser root is checked
 * by IsPathAllowedForBrowser twice: once when it is generated, and again just before its job is
 * added. A failure at the second check throws rather than dropping the path. No code here touches
 * files beyond listing directories; jobs only describe what to clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.Cleaner;

/// <summary>
/// Catalogue of known cleanable locations and scan-path filters.
/// </summary>
public class CleanerCatalogue
{
    /// <summary>
    /// Forbidden subpath keywords for browser cleaning rules (NEVER to touch under any circumstances).
    /// </summary>
    public static readonly IReadOnlyList<string> ForbiddenBrowserKeywords = new[]
    {
        "Cookies", "Login Data", "History", "Web Data", "Local Storage", "IndexedDB", "Session Storage", "Network"
    };

    /// <summary>
    /// Only the browser helpers use this, to test for and list profile folders.
    /// </summary>
    private readonly IFileSystem _fileSystem;
    private readonly GameLibraryLocator _libraryLocator;
    /// <summary>
    /// When set, this takes precedence over _libraryLocator for Steam folders. If it is absent or
    /// returns null, the locator is used, and if that is also absent the Steam job gets no roots.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _libraryFoldersProvider;

    public CleanerCatalogue(IFileSystem fileSystem, GameLibraryLocator libraryLocator = null, Func<IReadOnlyList<string>> libraryFoldersProvider = null)
    {
        // Only the file system is required; Steam folder discovery is optional and degrades to an
        // empty root list.
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _libraryLocator = libraryLocator;
        _libraryFoldersProvider = libraryFoldersProvider;
    }

    /// <summary>
    /// Security filter: returns false if the path includes forbidden browser subpath keywords.
    /// </summary>
    public static bool IsPathAllowedForBrowser(string path)
    {
        // A null or blank path is treated as forbidden, so an empty root can never pass this
        // filter.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Forward slashes are normalised so mixed separators split the same way, and empty
        // segments from doubled or leading separators are dropped. For example,
        // "C:/x//Default\Network\y" gives the segments C:, x, Default, Network and y, and is
        // rejected at "Network".
        var parts = path.Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            foreach (var keyword in ForbiddenBrowserKeywords)
            {
                // The match is on whole segments ignoring case, so a folder named "cookies" is
                // rejected, while "Code Cache" or "HistoryIndex" pass because they only contain a
                // keyword.
                if (string.Equals(part, keyword, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns a freshly built list on each call. The browser jobs reflect which profile folders
    /// exist at call time, and the call throws InvalidOperationException if any browser root fails
    /// the second security check.
    /// </summary>
    public IReadOnlyList<CleanerJob> GetAllJobs()
    {
        var jobs = new List<CleanerJob>();

        // Base system directories
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var systemAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var temp = Path.GetTempPath();
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // 1. GPU Shader Caches
        jobs.Add(new CleanerJob(
            id: "shader-nvidia",
            title: "NVIDIA Shader Cache",
            group: CleanerGroup.ShaderCache,
            description: "DirectX and OpenGL shader caches built by NVIDIA graphics drivers",
            roots: new[]
            {
                Path.Combine(localAppData, "NVIDIA", "DXCache"),
                Path.Combine(localAppData, "NVIDIA", "GLCache"),
                Path.Combine(userProfile, "AppData", "LocalLow", "NVIDIA", "PerDriverVersion", "DXCache"),
                Path.Combine(systemAppData, "NVIDIA Corporation", "NV_Cache")
            },
            minAge: null,
            blockedWhileGaming: true));

        // The shader-cache jobs set blockedWhileGaming and leave minAge null, unlike temp-files,
        // which sets a one-day minimum age.
        jobs.Add(new CleanerJob(
            id: "shader-amd",
            title: "AMD Shader Cache",
            group: CleanerGroup.ShaderCache,
            description: "DirectX and Vulkan shader caches built by AMD graphics drivers",
            roots: new[]
            {
                Path.Combine(localAppData, "AMD", "DxCache"),
                Path.Combine(localAppData, "AMD", "DxcCache"),
                Path.Combine(localAppData, "AMD", "VkCache")
            },
            minAge: null,
            blockedWhileGaming: true));

        jobs.Add(new CleanerJob(
            id: "shader-intel",
            title: "Intel Shader Cache",
            group: CleanerGroup.ShaderCache,
            description: "Shader caches built by Intel graphics drivers",
            roots: new[]
            {
                Path.Combine(userProfile, "AppData", "LocalLow", "Intel", "ShaderCache")
            },
            minAge: null,
            blockedWhileGaming: true));

        jobs.Add(new CleanerJob(
            id: "shader-d3d",
            title: "DirectX Shader Cache",
            group: CleanerGroup.ShaderCache,
            description: "Windows system DirectX shader cache",
            roots: new[]
            {
                Path.Combine(localAppData, "D3DSCache")
            },
            minAge: null,
            blockedWhileGaming: true));

        // Steam Shader Cache (library folders from the provider, else GameLibraryLocator)
        var libFolders = _libraryFoldersProvider?.Invoke() ?? _libraryLocator?.FindLibraryFolders() ?? Array.Empty<string>();
        // Each library folder maps to its steamapps\shadercache subfolder. Duplicates that differ
        // only in case collapse to one root: "D:\Steam" and "d:\steam" give a single entry.
        var steamShaderRoots = libFolders.Select(f => Path.Combine(f, "steamapps", "shadercache")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The job is added even when no library folders were found, in which case it has an empty
        // root list.
        jobs.Add(new CleanerJob(
            id: "shader-steam",
            title: "Steam Shader Pre-caching",
            group: CleanerGroup.ShaderCache,
            description: "Pre-compiled shader caches across Steam library folders",
            roots: steamShaderRoots,
            minAge: null,
            blockedWhileGaming: true));

        // 2. Disk Space
        jobs.Add(new CleanerJob(
            id: "temp-files",
            title: "Temporary Files",
            group: CleanerGroup.DiskSpace,
            description: "User and Windows temp files older than 1 day",
            roots: new[]
            {
                temp,
                Path.Combine(windows, "Temp")
            },
            minAge: TimeSpan.FromDays(1),
            defaultTicked: true));

        // The last root is a single file rather than a folder, unlike the other roots in this job.
        jobs.Add(new CleanerJob(
            id: "crash-dumps",
            title: "Crash Dumps & Error Reports",
            group: CleanerGroup.DiskSpace,
            description: "Windows Error Reporting archives, app crash dumps and memory dumps",
            roots: new[]
            {
                Path.Combine(localAppData, "CrashDumps"),
                Path.Combine(systemAppData, "Microsoft", "Windows", "WER", "ReportArchive"),
                Path.Combine(systemAppData, "Microsoft", "Windows", "WER", "ReportQueue"),
                Path.Combine(windows, "Minidump"),
                Path.Combine(windows, "MEMORY.DMP")
            },
            defaultTicked: true));

        jobs.Add(new CleanerJob(
            id: "windows-update-cache",
            title: "Windows Update Download Cache",
            group: CleanerGroup.DiskSpace,
            description: "Downloaded update installer files (in-use files skipped safely without stopping service)",
            roots: new[]
            {
                Path.Combine(windows, "SoftwareDistribution", "Download")
            },
            blockedWhileGaming: true));

        jobs.Add(new CleanerJob(
            id: "delivery-optimization",
            title: "Delivery Optimization Cache",
            group: CleanerGroup.DiskSpace,
            description: "Windows Delivery Optimization peer-to-peer download cache",
            roots: new[]
            {
                Path.Combine(windows, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache")
            },
            blockedWhileGaming: true));

        // The search pattern restricts this job to matching .db files inside the Explorer folder
        // instead of everything under it.
        jobs.Add(new CleanerJob(
            id: "thumb-icon-cache",
            title: "Thumbnail & Icon Cache",
            group: CleanerGroup.DiskSpace,
            description: "Explorer thumbnail and icon database files (locked files in use by Explorer are skipped)",
            roots: new[]
            {
                Path.Combine(localAppData, "Microsoft", "Windows", "Explorer")
            },
            searchPattern: "*cache_*.db"));

        // This job has no roots; it is distinguished only by isRecycleBin, with an explicit
        // match-all pattern.
        jobs.Add(new CleanerJob(
            id: "recycle-bin",
            title: "Recycle Bin",
            group: CleanerGroup.DiskSpace,
            description: "Permanently empties all deleted items across all drives",
            roots: Array.Empty<string>(),
            searchPattern: "*",
            isRecycleBin: true));

        // 3. Browsers (Targeted, Read-only/Auth safe paths exclusively)
        AddBrowserJob(jobs, "browser-chrome", "Google Chrome Cache", "chrome.exe", Path.Combine(localAppData, "Google", "Chrome", "User Data"));
        // Chromium browsers share AddBrowserJob because their profiles sit under a "User Data"
        // folder with the same cache subfolder names.
        AddBrowserJob(jobs, "browser-edge", "Microsoft Edge Cache", "msedge.exe", Path.Combine(localAppData, "Microsoft", "Edge", "User Data"));
        AddBrowserJob(jobs, "browser-brave", "Brave Browser Cache", "brave.exe", Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data"));
        // Opera keeps its profile directly in the Roaming and Local "Opera Stable" folders, so
        // both are passed as profile folders instead of a parent to enumerate.
        AddOperaJob(jobs, "browser-opera", "Opera Cache", "opera.exe", Path.Combine(appData, "Opera Software", "Opera Stable"), Path.Combine(localAppData, "Opera Software", "Opera Stable"));
        AddOperaJob(jobs, "browser-operagx", "Opera GX Cache", "opera.exe", Path.Combine(appData, "Opera Software", "Opera GX Stable"), Path.Combine(localAppData, "Opera Software", "Opera GX Stable"));
        AddFirefoxJob(jobs, "browser-firefox", "Mozilla Firefox Cache", "firefox.exe", Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles"));

        return jobs;
    }

    /// <summary>
    /// Collects cache roots for Default and "Profile N" folders, checks every root again, and adds
    /// one job. Opening the profile list is the only step guarded against exceptions.
    /// </summary>
    private void AddBrowserJob(List<CleanerJob> jobs, string id, string title, string exeName, string userDataDir)
    {
        var roots = new List<string>();
        if (_fileSystem.DirectoryExists(userDataDir))
        {
            try
            {
                // Only "Default" and names beginning "Profile " qualify, so folders such as "Guest
                // Profile" or "System Profile" are never scanned.
                var profiles = _fileSystem.GetDirectories(userDataDir);
                foreach (var profile in profiles)
                {
                    var name = Path.GetFileName(profile);
                    if (name.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase))
                    {
                        AddChromiumProfileRoots(profile, roots);
                    }
                }
            }
            catch
            {
                // If listing profiles fails, the Default profile's roots are used so the job still
                // has paths to offer.
                AddChromiumProfileRoots(Path.Combine(userDataDir, "Default"), roots);
            }
        }
        else
        {
            // When the User Data folder is missing, the Default roots are still added. The job
            // therefore lists paths that may not exist.
            AddChromiumProfileRoots(Path.Combine(userDataDir, "Default"), roots);
        }

        // Reject any forbidden roots that accidentally matched
        foreach (var root in roots)
        {
            // A forbidden root aborts the whole catalogue build rather than being skipped, so no
            // job is ever returned with such a path.
            if (!IsPathAllowedForBrowser(root))
            {
                throw new InvalidOperationException($"Security violation: forbidden browser path generated: {root}");
            }
        }

        jobs.Add(new CleanerJob(
            id: id,
            title: title,
            group: CleanerGroup.BrowserCache,
            description: $"Web page and media cache only. Skipped if {exeName} is currently running.",
            roots: roots,
            browserExeName: exeName));
    }

    /// <summary>
    /// Appends the three cache subfolders of one profile, each filtered by the keyword check. For
    /// "...\User Data\Profile 1" it adds "...\Profile 1\Cache\Cache_Data", "...\Profile 1\Code
    /// Cache" and "...\Profile 1\GPUCache". Existence is not checked.
    /// </summary>
    private static void AddChromiumProfileRoots(string profileDir, List<string> roots)
    {
        var cacheDataDir = Path.Combine(profileDir, "Cache", "Cache_Data");
        var codeCacheDir = Path.Combine(profileDir, "Code Cache");
        var gpuCacheDir = Path.Combine(profileDir, "GPUCache");

        if (IsPathAllowedForBrowser(cacheDataDir)) roots.Add(cacheDataDir);
        if (IsPathAllowedForBrowser(codeCacheDir)) roots.Add(codeCacheDir);
        if (IsPathAllowedForBrowser(gpuCacheDir)) roots.Add(gpuCacheDir);
    }

    /// <summary>
    /// No folder existence check is made here. Each candidate yields its three cache roots whether
    /// or not it exists on disk.
    /// </summary>
    private void AddOperaJob(List<CleanerJob> jobs, string id, string title, string exeName, params string[] candidateDirs)
    {
        var roots = new List<string>();
        foreach (var candidateDir in candidateDirs)
        {
            AddChromiumProfileRoots(candidateDir, roots);
        }

        foreach (var root in roots)
        {
            if (!IsPathAllowedForBrowser(root))
            {
                throw new InvalidOperationException($"Security violation: forbidden browser path generated: {root}");
            }
        }

        jobs.Add(new CleanerJob(
            id: id,
            title: title,
            group: CleanerGroup.BrowserCache,
            description: $"Web cache and GPU shader cache only. Skipped if {exeName} is currently running.",
            roots: roots,
            browserExeName: exeName));
    }

    /// <summary>
    /// Every subfolder of the Profiles folder contributes its cache2 folder, whatever its name. If
    /// Profiles is missing or listing fails, the job is still added, with the roots gathered so
    /// far, possibly none.
    /// </summary>
    private void AddFirefoxJob(List<CleanerJob> jobs, string id, string title, string exeName, string profilesDir)
    {
        var roots = new List<string>();
        if (_fileSystem.DirectoryExists(profilesDir))
        {
            try
            {
                var profiles = _fileSystem.GetDirectories(profilesDir);
                foreach (var profile in profiles)
                {
                    // Firefox profile folders hold their disk cache in "cache2"; the existence of
                    // that subfolder is not checked.
                    var cacheDir = Path.Combine(profile, "cache2");
                    if (IsPathAllowedForBrowser(cacheDir))
                    {
                        roots.Add(cacheDir);
                    }
                }
            }
            catch
            {
                // Ignore
            }
        }

        // Reject any forbidden roots that accidentally matched
        foreach (var root in roots)
        {
            if (!IsPathAllowedForBrowser(root))
            {
                throw new InvalidOperationException($"Security violation: forbidden browser path generated: {root}");
            }
        }

        jobs.Add(new CleanerJob(
            id: id,
            title: title,
            group: CleanerGroup.BrowserCache,
            description: $"Web page and media cache only. Skipped if {exeName} is currently running.",
            roots: roots,
            browserExeName: exeName));
    }
}
