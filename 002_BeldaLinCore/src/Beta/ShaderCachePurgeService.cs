/*
 * Purges GPU shader cache directories and tracks each adapter's driver version so a driver change
 * can be detected. The constructor fixes two path lists: allowed roots, and target directories.
 * Every directory, and every file before deletion, is checked against the allowed roots. Driver
 * state lives in two app-data files: a single-adapter state file (with a legacy fallback) and a
 * map from adapter name to driver version. IsDriverChanged sets a baseline on first use and
 * reports changes after that, while Purge deletes files and then rewrites both files so later
 * checks match the current drivers.
 */
using System.IO;
using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Cleaner;
using BeldaLin.Core.Platform;

namespace BeldaLin.Core.Beta;

public record ShaderPurgeResult(long BytesFreed, int FilesRemoved, int FilesSkipped);

public record ShaderCacheState(string GpuName, string DriverVersion, DateTime LastUpdatedUtc);

public class ShaderCachePurgeService
{
    public const string SettingsFileName = "shader-cache-driver.json";
    public const string AdaptersFileName = "shader-cache-adapters.json";
    /// <summary>
    /// Only GetRecordedState reads this file, and only the Name and DriverVersion of the first
    /// array element; nothing here writes it.
    /// </summary>
    public const string LegacyDriverSeenFileName = "driver-seen.json"; // legacy

    private readonly IGpuDriverQuery _driverQuery;
    private readonly IAppDataStore _appDataStore;
    private readonly ICleanerFileSystem _fileSystem;
    private readonly ILogSink? _log;
    private readonly IReadOnlyList<string> _targetDirectories;
    private readonly IReadOnlyList<string> _allowedRoots;

    public ShaderCachePurgeService(
        IGpuDriverQuery driverQuery,
        IAppDataStore appDataStore,
        ICleanerFileSystem fileSystem,
        ILogSink? log = null,
        IEnumerable<string>? customDirectories = null,
        IEnumerable<string>? customAllowedRoots = null)
    {
        _driverQuery = driverQuery ?? throw new ArgumentNullException(nameof(driverQuery));
        _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _log = log;

        // Allowed roots are normalized and assigned first because the default target list is
        // filtered against them.
        _allowedRoots = (customAllowedRoots?.ToList() ?? GetDefaultAllowedRoots())
            .Select(NormalizePath)
            .ToList();

        // Custom directories replace the defaults and are not filtered here; IsSafeDirectory
        // filters them when used. Distinct runs after normalization, so "C:\x\" and "c:\X"
        // collapse into one entry.
        _targetDirectories = (customDirectories?.ToList() ?? BuildDefaultShaderDirectories(_allowedRoots))
            .Select(NormalizePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<string> TargetDirectories => _targetDirectories;

    public static List<string> GetDefaultAllowedRoots()
    {
        // Blank folder paths are skipped so that no empty or relative root is allowed.
        var roots = new List<string>();
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localAppData))
            roots.Add(localAppData);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
            roots.Add(Path.Combine(userProfile, "AppData", "LocalLow"));
        return roots;
    }

    public static List<string> BuildDefaultShaderDirectories(IReadOnlyList<string> allowedRoots)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var userProfileLocalLow = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow");
        var defaultDirs = new[]
        {
            Path.Combine(localAppData, "D3DSCache"),
            Path.Combine(localAppData, "NVIDIA", "DXCache"),
            Path.Combine(localAppData, "NVIDIA", "GLCache"),
            Path.Combine(userProfileLocalLow, "NVIDIA", "PerDriverVersion", "DXCache"),
            Path.Combine(localAppData, "AMD", "DxCache"),
            Path.Combine(localAppData, "AMD", "GLCache")
        };
        // These normalized defaults limit catalogue roots: a catalogue root that matches no
        // default directory is never added.
        var defaultNormalized = new HashSet<string>(defaultDirs.Select(NormalizePath), StringComparer.OrdinalIgnoreCase);

        // widen with catalogue targets ONLY when they are one of the known default directories
        try
        {
            // Any failure building or reading the catalogue is swallowed, and the result falls
            // back to the plain defaults below.
            var catalogue = new CleanerCatalogue(new RealFileSystem());
            foreach (var job in catalogue.GetAllJobs().Where(j => j.Group == CleanerGroup.ShaderCache))
            {
                foreach (var root in job.Roots)
                {
                    if (defaultNormalized.Contains(NormalizePath(root)) && IsUnderAnyAllowedRoot(root, allowedRoots))
                        result.Add(root);
                }
            }
        }
        catch
        {
            // catalogue unavailable — plain defaults only
        }

        // The HashSet compares raw strings ignoring case, so a catalogue root that differs from a
        // default only by a trailing separator can appear twice; the constructor's normalized
        // Distinct removes it.
        foreach (var dir in defaultDirs)
        {
            if (IsUnderAnyAllowedRoot(dir, allowedRoots))
                result.Add(dir);
        }

        return result.ToList();
    }

    /// <summary>
    /// Prefers the adapters file, then falls back to a one-entry map built from the single-adapter
    /// state, and returns null only when neither yields data. Deserialization errors are not caught
    /// here and reach the caller.
    /// </summary>
    private Dictionary<string, string>? ReadAdapterMap()
    {
        if (_appDataStore.Exists(AdaptersFileName))
        {
            var raw = _appDataStore.ReadText(AdaptersFileName);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var map = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
                // The copy is made because the deserialized dictionary compares keys
                // case-sensitively, and adapter names must match ignoring case.
                if (map != null)
                    return new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
            }
        }

        var legacy = GetRecordedState();
        if (legacy != null)
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [legacy.GpuName] = legacy.DriverVersion.Trim() };

        return null;
    }

    private void WriteAdapterMap(Dictionary<string, string> map)
    {
        try
        {
            var json = JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true });
            _appDataStore.WriteTextAtomic(AdaptersFileName, json);
        }
        catch (Exception ex)
        {
            // Write failures are logged and not thrown, so a failed save leaves the previous file
            // content.
            _log?.Log("Error", "Failed to save adapter driver state: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when an adapter already in the map reports a different trimmed version,
    /// compared ignoring case. With map {"GPU A": "31.0"}, a reading of " 31.0 " gives false and
    /// "32.0" gives true. A change is not written back, so this keeps returning true until Purge
    /// rewrites the map.
    /// </summary>
    public bool IsDriverChanged()
    {
        try
        {
            var drivers = _driverQuery.GetGpuDrivers()
                .Where(d => !string.IsNullOrWhiteSpace(d.DriverVersion))
                .ToList();

            // Adapters with blank versions were filtered out, so with none left nothing is
            // compared or written.
            if (drivers.Count == 0) return false;

            var map = ReadAdapterMap();
            if (map == null)
            {
                // first run establishes the baseline
                SaveRecordedState(new ShaderCacheState(drivers[0].Name, drivers[0].DriverVersion.Trim(), DateTime.UtcNow));
                var baseline = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in drivers) baseline[d.Name] = d.DriverVersion.Trim();
                WriteAdapterMap(baseline);
                return false;
            }

            var changed = false;
            var added = false;
            foreach (var d in drivers)
            {
                var v = d.DriverVersion.Trim();
                if (map.TryGetValue(d.Name, out var existing))
                {
                    if (!string.Equals(existing.Trim(), v, StringComparison.OrdinalIgnoreCase))
                        changed = true;
                }
                else
                {
                    map[d.Name] = v; // new adapter — baseline it, do not warn
                    added = true;
                }
            }
            // The map is rewritten only when a new adapter was added.
            if (added) WriteAdapterMap(map);
            return changed;
        }
        catch (Exception ex)
        {
            // Any failure, including an unreadable adapters file, is reported as "no change".
            _log?.Log("Error", "Failed to check driver change: " + ex.Message);
            return false;
        }
    }

    public ShaderCacheState? GetRecordedState()
    {
        try
        {
            // The current state file wins whenever it has non-blank content; the legacy file is
            // read only when it does not.
            if (_appDataStore.Exists(SettingsFileName))
            {
                var json = _appDataStore.ReadText(SettingsFileName);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    return JsonSerializer.Deserialize<ShaderCacheState>(json);
                }
            }

            if (_appDataStore.Exists(LegacyDriverSeenFileName))
            {
                var json = _appDataStore.ReadText(LegacyDriverSeenFileName);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0)
                    {
                        var first = doc.RootElement[0];
                        // A missing Name becomes "Unknown GPU". A missing or empty DriverVersion
                        // makes the legacy data count as absent. GetString on a non-string value
                        // throws; this is caught below and yields null.
                        var name = first.TryGetProperty("Name", out var n) ? n.GetString() ?? "Unknown GPU" : "Unknown GPU";
                        var version = first.TryGetProperty("DriverVersion", out var v) ? v.GetString() ?? string.Empty : string.Empty;
                        if (!string.IsNullOrEmpty(version))
                        {
                            // The legacy file holds no timestamp, so the current time is used.
                            return new ShaderCacheState(name, version, DateTime.UtcNow);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log?.Log("Error", "Failed to read recorded driver state: " + ex.Message);
        }

        return null;
    }

    public void SaveRecordedState(ShaderCacheState state)
    {
        try
        {
            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            _appDataStore.WriteTextAtomic(SettingsFileName, json);
        }
        catch (Exception ex)
        {
            _log?.Log("Error", "Failed to save driver state: " + ex.Message);
        }
    }

    /// <summary>
    /// Sums the sizes of all files, recursively, in the directories that pass IsSafeDirectory. A
    /// directory that fails to enumerate is logged, and the other directories are still counted.
    /// </summary>
    public long GetReclaimableBytes()
    {
        long total = 0;
        foreach (var dir in _targetDirectories)
        {
            if (IsSafeDirectory(dir))
            {
                try
                {
                    foreach (var file in _fileSystem.EnumerateFiles(dir, "*", recursive: true))
                        total += file.SizeBytes;
                }
                catch (Exception ex)
                {
                    _log?.Log("Warning", $"Failed to enumerate files in shader cache '{dir}': {ex.Message}");
                }
            }
        }
        return total;
    }

    public ShaderPurgeResult Purge()
    {
        long bytesFreed = 0;
        int filesRemoved = 0;
        int filesSkipped = 0;

        foreach (var dir in _targetDirectories)
        {
            // Rejected directories are logged but do not add to FilesSkipped.
            if (!IsSafeDirectory(dir))
            {
                _log?.Log("Warning", $"Refusing to purge path outside allowed roots or reparse point: {dir}");
                continue;
            }

            IReadOnlyList<CleanerFileInfo> files;
            try
            {
                files = _fileSystem.EnumerateFiles(dir, "*", recursive: true);
            }
            catch (Exception ex)
            {
                _log?.Log("Warning", $"Failed to enumerate files in '{dir}': {ex.Message}");
                continue;
            }

            foreach (var file in files)
            {
                // Each file is checked again against its own directory and the allowed roots, so
                // an enumerated path that resolves elsewhere is skipped and counted.
                if (!IsUnderAllowedRoot(file.FullPath, dir) || !IsUnderAnyAllowedRoot(file.FullPath, _allowedRoots))
                {
                    filesSkipped++;
                    continue;
                }

                // Bytes are counted only for successful deletes, using the size recorded at
                // enumeration.
                if (_fileSystem.TryDeleteFile(dir, file.FullPath))
                {
                    bytesFreed += file.SizeBytes;
                    filesRemoved++;
                }
                else
                {
                    filesSkipped++;
                }
            }
        }

        try
        {
            var currentDrivers = _driverQuery.GetGpuDrivers();
            if (currentDrivers.Count > 0)
            {
                // The state file records the first adapter, even one with a blank version. The map
                // merges instead: existing entries stay and reported adapters are overwritten, so
                // IsDriverChanged returns false until the drivers change again.
                var cd = currentDrivers[0];
                SaveRecordedState(new ShaderCacheState(cd.Name, cd.DriverVersion, DateTime.UtcNow));
                var map = ReadAdapterMap() ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in currentDrivers.Where(d => !string.IsNullOrWhiteSpace(d.DriverVersion)))
                    map[d.Name] = d.DriverVersion.Trim();
                WriteAdapterMap(map);
            }
        }
        catch
        {
            // non-critical
        }

        _log?.Log("Info", $"Shader cache purge completed: freed {bytesFreed} bytes, removed {filesRemoved} files, skipped {filesSkipped} files.");

        return new ShaderPurgeResult(bytesFreed, filesRemoved, filesSkipped);
    }

    public Task<ShaderPurgeResult> PurgeAsync(CancellationToken cancellationToken = default)
    {
        // The token only stops the task from starting; Purge does not check it once running.
        return Task.Run(() => Purge(), cancellationToken);
    }

    /// <summary>
    /// A directory passes only if it is non-blank, lies under an allowed root, exists according to
    /// the file system abstraction, and is not a reparse point. Any error during the reparse check
    /// rejects it.
    /// </summary>
    private bool IsSafeDirectory(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;

        if (!IsUnderAnyAllowedRoot(dir, _allowedRoots))
            return false;

        if (!_fileSystem.DirectoryExists(dir))
            return false;

        // refuse reparse points
        try
        {
            // This check uses the real disk, not _fileSystem, so a directory that exists only in
            // the abstraction skips the reparse test.
            if (Directory.Exists(dir) && new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint))
                return false;
        }
        catch
        {
            return false;
        }

        return true;
    }

    private static bool IsUnderAnyAllowedRoot(string path, IReadOnlyList<string> allowedRoots)
    {
        var candidate = NormalizePath(path);
        foreach (var root in allowedRoots)
        {
            if (IsUnderAllowedRoot(candidate, root))
                return true;
        }
        return false;
    }

    private static bool IsUnderAllowedRoot(string path, string root)
    {
        var fullPath = NormalizePath(path);
        var normalizedRoot = NormalizePath(root);

        if (string.Equals(fullPath, normalizedRoot, StringComparison.OrdinalIgnoreCase))
            return true;

        // Appending a separator stops prefix matches on sibling names: "C:\Users\a\AppDataX" does
        // not match the root "C:\Users\a\AppData\".
        if (!normalizedRoot.EndsWith(Path.DirectorySeparatorChar))
        {
            normalizedRoot += Path.DirectorySeparatorChar;
        }

        return fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizePath(string path)
    {
        try
        {
            // GetFullPath resolves relative and ".." segments before trailing separators are
            // trimmed. For a drive root, "C:\" becomes "C:", and IsUnderAllowedRoot appends the
            // separator again. Invalid paths fall back to the trimmed input.
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch
        {
            return path.TrimEnd('\\', '/');
        }
    }
}
