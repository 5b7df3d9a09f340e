namespace BeldaLin.Core.Platform;

using System.Collections.Generic;
using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion.Library;

/// <summary>
/// NEWS-5 · The collector behind "propuesta con fundamento" (and, as a side
/// benefit, the CompanionHealth overview lights): one place that reads the
/// machine's facts in parallel with a hard per-part timeout, so a stuck part
/// degrades to "as of &lt;last time&gt;" instead of stalling the whole re-collection.
/// Every part reuses an existing primitive — this module adds parallelism plus a
/// timeout plus the stale-cache fallback, and touches none of the underlying
/// probes (their own callers keep exactly the behavior they have today).
///
/// Chambonada: LoadCached swallows a corrupt JSON file to null. This is a cache
/// of a cache (the machine is re-read live every 60s), so failing closed here
/// costs nothing — the next live refresh refills it.
/// </summary>
public sealed class SystemFactsCollector
{
    /// <summary>
    /// Snapshot file name within the app data store; LoadCached and CollectAsync read and write the
    /// same file.
    /// </summary>
    public const string CacheFile = "system-facts.json";
    /// <summary>
    /// One shared deadline for the whole collection, not a per-part sum: six parts racing in
    /// parallel still finish within about 1.5 s, and the same value caps each WMI query.
    /// </summary>
    public static readonly TimeSpan PartBudget = TimeSpan.FromMilliseconds(1500);

    private readonly ISystemHealthProbe _probe;
    private readonly IMonitorEnumerator _monitors;
    private readonly IWmiQuery _wmi;
    private readonly IRegistry _registry;
    private readonly IAppDataStore? _store;
    private readonly Func<IReadOnlyList<LibraryGame>>? _games;

    public SystemFactsCollector(
        ISystemHealthProbe probe,
        IMonitorEnumerator monitors,
        IWmiQuery wmi,
        IRegistry registry,
        IAppDataStore? store = null,
        Func<IReadOnlyList<LibraryGame>>? games = null)
    {
        _probe = probe;
        _monitors = monitors;
        _wmi = wmi;
        _registry = registry;
        _store = store;
        _games = games;
    }

    /// <summary>
    /// Returns null on no store, an empty or whitespace file, or any read or deserialize failure,
    /// so callers treat every failure as "no snapshot".
    /// </summary>
    public SystemFacts? LoadCached()
    {
        try
        {
            var raw = _store?.ReadText(CacheFile);
            return string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<SystemFacts>(raw);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Always returns a snapshot: parts that finish in the budget fill their fields, late parts are
    /// named in TimedOut, and faulted parts leave their fields null without being listed.
    /// </summary>
    public async Task<SystemFacts> CollectAsync()
    {
        var facts = new SystemFacts { CapturedUtc = DateTime.UtcNow };
        var parts = new[]
        {
            // 1 · GPU (WMI · every adapter, basic-display excluded)
            ("gpu", RunPart(ReadGpuAsync)),
            // 2 · Memory (ISystemHealthProbe.GetMemoryInfo)
            ("memory", RunPart(f => { ReadMemory(f); return Task.CompletedTask; })),
            // 3 · Display (IMonitorEnumerator + the probe's primary refresh)
            ("display", RunPart(f => { ReadDisplay(f); return Task.CompletedTask; })),
            // 4 · Windows (build, Game Mode, HAGS, active power plan)
            ("windows", RunPart(f => { ReadWindows(f); return Task.CompletedTask; })),
            // 5 · Drives (space + games installed per drive)
            ("drives", RunPart(f => { ReadDrives(f); return Task.CompletedTask; })),
            // 6 · Board & BIOS (WMI Win32_BaseBoard/Win32_BIOS — model + version, no remedy)
            ("board", RunPart(ReadBoardAsync)),
        };

        // The budget starts after every part is already running, so all six share one wall-clock
        // window.
        var budget = Task.Delay(PartBudget);
        // WhenAny never throws for a faulted part; each task's state is inspected afterwards,
        // which is why faults fall through silently.
        await Task.WhenAny(Task.WhenAll(parts.Select(p => p.Item2)), budget).ConfigureAwait(false);

        foreach (var (part, task) in parts)
        {
            if (task.IsCompletedSuccessfully)
            {
                Merge(facts, part, task.Result);
            }
            else if (!task.IsCompleted)
            {
                // A part still running is abandoned, not cancelled; its own SystemFacts is dropped
                // when it finishes.
                facts.TimedOut.Add(part);
            }
            // Faulted parts leave their fields null — "no lo sé", like any other probe miss.
        }

        // Never overwrite a cache that knows more than this full-budget refresh managed
        // (a cold first collection under concurrent startup load times out more
        // than a warm one — clobbering a fuller cache with the emptier snapshot would
        // destroy exactly what the contract promises: "As of <last time>"). A complete
        // refresh always writes.
        var cached = LoadCached();
        // Write when complete, when there is no usable cache, or when the cache missed more parts
        // than this run. Example: cache timed out 1 part, this run 2, so no write; cache 3, this
        // run 1, so write.
        if (_store != null && (facts.TimedOut.Count == 0 || cached == null || cached.TimedOut.Count > facts.TimedOut.Count))
        {
            try { _store.WriteTextAtomic(CacheFile, JsonSerializer.Serialize(facts)); }
            catch { /* a missing cache is benign — next refresh refills it */ }
        }
        return facts;
    }

    // The work runs off-thread and fills its OWN SystemFacts; Task.WhenAny can out-race
    // any reader of a shared instance, so the merge drops stragglers whole (a late result
    // must not be able to write into a snapshot it was timed out of).
    private static Task<SystemFacts> RunPart(Func<SystemFacts, Task> work)
        => Task.Run(async () => { var own = new SystemFacts(); await work(own).ConfigureAwait(false); return own; });

    /// <summary>
    /// Copies only the fields owned by the named part, so a part can never change another part's
    /// fields. An unknown part name copies nothing.
    /// </summary>
    private static void Merge(SystemFacts to, string part, SystemFacts from)
    {
        switch (part)
        {
            case "gpu":
                to.GpuName = from.GpuName;
                to.GpuDriverVersion = from.GpuDriverVersion;
                to.GpuDriverDate = from.GpuDriverDate;
                break;
            case "memory":
                to.RamConfiguredMhz = from.RamConfiguredMhz;
                to.RamRatedMhz = from.RamRatedMhz;
                to.RamModules = from.RamModules;
                to.RamDualChannel = from.RamDualChannel;
                to.XmpLooksOff = from.XmpLooksOff;
                break;
            case "display":
                to.Monitors = from.Monitors;
                break;
            case "windows":
                to.WindowsBuild = from.WindowsBuild;
                to.GameModeOn = from.GameModeOn;
                to.HagsOn = from.HagsOn;
                to.PowerPlan = from.PowerPlan;
                break;
            case "drives":
                to.Drives = from.Drives;
                break;
            case "board":
                to.Motherboard = from.Motherboard;
                to.BiosVersion = from.BiosVersion;
                break;
        }
    }

    // GPU · every Win32_VideoController except basic display / virtual adapters; the
    // one with the largest AdapterRAM wins (real GPU over onboard memory). No remedy
    // field — fact only (NEWS-5 amendment: "ningún consejo nace de una premisa que no
    // era").
    private async Task ReadGpuAsync(SystemFacts f)
    {
        // The query is capped at the part budget too, so a stalled WMI call cannot outlive the
        // collection by much.
        var round = await _wmi.QueryAsync("root\\cimv2",
            "SELECT Name, DriverVersion, DriverDate, AdapterRAM FROM Win32_VideoController",
            timeout: PartBudget).ConfigureAwait(false);
        // Rows without a string Name or with a virtual-looking name are dropped; a missing or
        // unparsable AdapterRAM sorts as 0, so such an adapter only wins when nothing reports
        // memory.
        var best = round
            .Where(r => r.TryGetValue("Name", out var n) && n is string nm && !IsVirtual(nm))
            .OrderByDescending(r => r.TryGetValue("AdapterRAM", out var ram) && ram != null && ulong.TryParse(ram.ToString(), out var v) ? v : 0UL)
            .FirstOrDefault();
        // With no usable adapter the GPU fields stay null.
        if (best == null) return;
        f.GpuName = RealPcPartsProvider.CleanWhitespace(best["Name"]?.ToString());
        f.GpuDriverVersion = best.TryGetValue("DriverVersion", out var ver) ? ver?.ToString() : null;
        f.GpuDriverDate = best.TryGetValue("DriverDate", out var date) ? ParseWmiDate(date) : null;
    }

    // Board & BIOS · fact only, no remedy (there is no honest fix for a motherboard or
    // BIOS version). A round that returns no rows just leaves the fields null.
    private async Task ReadBoardAsync(SystemFacts f)
    {
        var board = (await _wmi.QueryAsync("root\\cimv2",
            "SELECT Manufacturer, Product FROM Win32_BaseBoard",
            timeout: PartBudget).ConfigureAwait(false)).FirstOrDefault();
        if (board != null)
        {
            var name = RealPcPartsProvider.CleanWhitespace(board.TryGetValue("Manufacturer", out var m) ? m?.ToString() : null);
            var product = RealPcPartsProvider.CleanWhitespace(board.TryGetValue("Product", out var p) ? p?.ToString() : null);
            // The manufacturer or the product may be missing on its own; whitespace from the join
            // is trimmed, and an empty result becomes null rather than "".
            var combined = (name + " " + (product ?? "")).Trim();
            f.Motherboard = combined.Length == 0 ? null : combined;
        }

        // BIOS is read even when no board row came back; the two queries run one after the other
        // within the same part.
        var bios = (await _wmi.QueryAsync("root\\cimv2",
            "SELECT SMBIOSBIOSVersion FROM Win32_BIOS",
            timeout: PartBudget).ConfigureAwait(false)).FirstOrDefault();
        if (bios != null && bios.TryGetValue("SMBIOSBIOSVersion", out var v))
            f.BiosVersion = RealPcPartsProvider.CleanWhitespace(v?.ToString());
    }

    /// <summary>
    /// Substring match, ignoring case: any adapter name containing one of these words is skipped,
    /// real hardware included.
    /// </summary>
    private static bool IsVirtual(string n)
        => n.Contains("Basic", StringComparison.OrdinalIgnoreCase)
        || n.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
        || n.Contains("Remote", StringComparison.OrdinalIgnoreCase)
        || n.Contains("Parsec", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Handles an already converted DateTime, then the CIM datetime form whose first 8 chars are
    /// yyyyMMdd (e.g. "20230415000000.000000-000" gives 2023-04-15), then any invariant-culture
    /// date; otherwise null.
    /// </summary>
    public static DateTime? ParseWmiDate(object? raw)
    {
        if (raw is DateTime dt) return dt;
        var s = raw?.ToString();
        if (s != null && s.Length >= 8
            && DateTime.TryParseExact(s.AsSpan(0, 8), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
            return d;
        return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var any) ? any : null;
    }

    private void ReadMemory(SystemFacts f)
    {
        var m = _probe.GetMemoryInfo();
        if (m == null) return;
        // A speed of 0 means unknown and becomes null, not 0 MHz.
        f.RamConfiguredMhz = m.ConfiguredSpeed > 0 ? (int)m.ConfiguredSpeed : null;
        f.RamRatedMhz = m.RatedSpeed > 0 ? (int)m.RatedSpeed : null;
        f.RamModules = m.DimmCount;
        f.RamDualChannel = m.IsDualChannel;
        f.XmpLooksOff = IsXmpLikelyOff(m.ConfiguredSpeed, m.RatedSpeed);
    }

    /// <summary>
    /// Rule-of-thumb judgment (explicitly approximate,
    /// never asserted as "is XMP on/off" — the probe field is misnamed for exactly this
    /// reason): configured &lt; rated means the RAM isn't running at its advertised
    /// speed. null when both aren't known (no opinion).
    /// CompanionHealthCoordinator's overview light reads this rule from here instead
    /// of re-deriving it.
    /// </summary>
    public static bool? IsXmpLikelyOff(uint configuredMhz, uint ratedMhz)
        => configuredMhz > 0 && ratedMhz > 0 ? configuredMhz < ratedMhz : null;

    private void ReadDisplay(SystemFacts f)
    {
        // Only one refresh reading exists, so only the primary monitor gets refresh values; the
        // others keep null.
        var refresh = _probe.GetDisplayRefreshRate();
        foreach (var mon in _monitors.GetMonitors())
        {
            f.Monitors.Add(new MonitorFact
            {
                Id = mon.Id,
                Width = mon.Width,
                Height = mon.Height,
                IsPrimary = mon.IsPrimary,
                RefreshHz = mon.IsPrimary ? refresh?.CurrentHz : null,
                MaxRefreshHz = mon.IsPrimary ? refresh?.MaxHz : null,
            });
        }
    }

    private void ReadWindows(SystemFacts f)
    {
        // HKCU AutoGameModeEnabled is a per-user DWORD 0/1 — the user sets the OS
        // preference, this module only reports it.
        var build = _registry.GetString("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
        var ubr = _registry.GetDword("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
        var display = _registry.GetString("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        if (build != null)
            f.WindowsBuild = $"{(display != null ? display + " " : "")}(build {build}{(ubr != null ? $".{ubr}" : "")})";

        var gameMode = _registry.GetDword("HKCU", @"Software\Microsoft\GameBar", "AutoGameModeEnabled");
        // A missing value is reported as on rather than unknown.
        f.GameModeOn = gameMode.HasValue ? gameMode.Value != 0 : true; // absent = Windows default (on)

        var hags = _probe.GetHagsState();
        var hagsMode = hags == null ? (int?)null : hags.Mode;
        // Only mode 2 counts as on; any other known mode is off, and no HAGS reading gives null.
        f.HagsOn = hagsMode.HasValue ? hagsMode.Value == 2 : null;

        // Power plan — whichever plan is currently active.
        f.PowerPlan = _probe.GetActivePowerPlan()?.PlanName;
    }

    private void ReadDrives(SystemFacts f)
    {
        var s = _probe.GetStorageSpaceAndTrim();
        // The game list is read before the storage null check, so a throwing provider faults the
        // whole drives part.
        var games = _games?.Invoke() ?? Array.Empty<LibraryGame>();
        if (s == null) return;
        foreach (var d in s.Drives)
        {
            // Normalizes "c:\" and "C:" to "C" so install folders match by drive letter prefix.
            var letter = d.DriveLetter.TrimEnd('\\', ':').ToUpperInvariant();
            var onDrive = games.Where(g => !string.IsNullOrEmpty(g.InstallFolder)
                && g.InstallFolder.StartsWith(letter + ":", StringComparison.OrdinalIgnoreCase)).ToList();
            f.Drives.Add(new DriveFact
            {
                Drive = letter + ":",
                TotalBytes = d.TotalBytes,
                FreeBytes = d.FreeBytes,
                IsSystemDrive = d.IsSystemDrive,
                GameCount = onDrive.Count,
                GameBytes = onDrive.Sum(g => g.SizeBytes ?? 0),
            });
        }
    }
}
