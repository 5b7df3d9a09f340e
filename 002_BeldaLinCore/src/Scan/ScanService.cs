/*
 * Builds a read-only snapshot of the machine and returns it as one ScanResult: CPU topology with
 * its background cage, running programs grouped by executable path and sorted into protected,
 * close, cage and freeze lists, running services with stop eligibility and explanations, power
 * plans and health checks. The constructor stores the injected readers and the built-in
 * catalogues, then merges online safe-list data into them. Run merges that data again at the start
 * of each scan. Callers start scans through Pass, which hands every caller the same task while a
 * scan is still running. One ProtectionPolicy, built from launcher library folders and the own and
 * parent PIDs, decides which processes the lister may open and which program groups and services
 * are locked. Static helpers strip service image paths down to a program path and test whether a
 * path lies in the Windows directory.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Catalogue;
using BeldaLin.Core.Games;
using BeldaLin.Core.Models;
using BeldaLin.Core.Protection;
using System.Text.Json;

namespace BeldaLin.Core.Scan;

public class ScanService
{
    private readonly ICpuTopologyReader _cpuTopologyReader;
    private readonly IProcessLister _processLister;
    private readonly IServiceQuery _serviceQuery;
    private readonly IPowerQuery _powerQuery;
    private readonly IPowerSettingsQuery _powerSettingsQuery;
    private readonly IRegistry _registry;
    private readonly IFileSystem _fileSystem;
    
    /// <summary>
    /// The three built-in catalogues never change after construction. The three non-readonly fields
    /// below are replaced by merged copies on each RebuildCatalogues call, but only the apps and
    /// services catalogues are merged; the presets field keeps the built-in instance.
    /// </summary>
    private readonly KnownAppsCatalogue _builtInAppsCatalogue;
    private readonly SafeServicesCatalogue _builtInServicesCatalogue;
    private readonly ServicePresetsCatalogue _builtInPresetsCatalogue;
    private KnownAppsCatalogue _knownAppsCatalogue;
    private SafeServicesCatalogue _safeServicesCatalogue;
    private ServicePresetsCatalogue _servicePresetsCatalogue;
    private readonly GameLibraryLocator _gameLibraryLocator;
    /// <summary>
    /// Own and parent PIDs are kept out of the opening predicate and handed to ProtectionPolicy, so
    /// neither this process nor its launcher is touched.
    /// </summary>
    private readonly int _ownPid;
    private readonly int _parentPid;
    private readonly GameExeIndex? _gameExeIndex;
    private readonly GameWatcher? _gameWatcher;
    private readonly IProcessSnapshot? _processSnapshot;
    private readonly GameGuard? _gameGuard;
    private readonly OnlineSafeList? _onlineSafeList;
    private readonly ISystemHealthProbe? _healthProbe;

    /// <summary>
    /// Default explanation for a running service when no safe-list reason, preset note or
    /// never-stop note applies.
    /// </summary>
    public const string OtherServiceReason = "Not on AldaBex's checked list. Stop it only if you know what it does.";

    public KnownAppsCatalogue KnownAppsCatalogue => _knownAppsCatalogue;
    public SafeServicesCatalogue SafeServicesCatalogue => _safeServicesCatalogue;
    public ServicePresetsCatalogue ServicePresetsCatalogue => _servicePresetsCatalogue;

    public ScanService(
        ICpuTopologyReader cpuTopologyReader,
        IProcessLister processLister,
        IServiceQuery serviceQuery,
        IPowerQuery powerQuery,
        IPowerSettingsQuery powerSettingsQuery,
        IRegistry registry,
        IFileSystem fileSystem,
        KnownAppsCatalogue? knownAppsCatalogue = null,
        SafeServicesCatalogue? safeServicesCatalogue = null,
        GameLibraryLocator? gameLibraryLocator = null,
        int? ownPid = null,
        int? parentPid = null,
        GameExeIndex? gameExeIndex = null,
        IProcessSnapshot? processSnapshot = null,
        GameWatcher? gameWatcher = null,
        GameGuard? gameGuard = null,
        OnlineSafeList? onlineSafeList = null,
        ServicePresetsCatalogue? servicePresetsCatalogue = null,
        ISystemHealthProbe? healthProbe = null)
    {
        _cpuTopologyReader = cpuTopologyReader;
        _processLister = processLister;
        _serviceQuery = serviceQuery;
        _powerQuery = powerQuery;
        _powerSettingsQuery = powerSettingsQuery;
        _registry = registry;
        _fileSystem = fileSystem;
        _healthProbe = healthProbe;
        
        // Hold local built-ins
        _builtInAppsCatalogue = knownAppsCatalogue ?? new KnownAppsCatalogue();
        _builtInServicesCatalogue = safeServicesCatalogue ?? new SafeServicesCatalogue();
        _builtInPresetsCatalogue = servicePresetsCatalogue ?? new ServicePresetsCatalogue();
        
        // Initial composite catalogues
        _knownAppsCatalogue = _builtInAppsCatalogue;
        _safeServicesCatalogue = _builtInServicesCatalogue;
        _servicePresetsCatalogue = _builtInPresetsCatalogue;

        _gameLibraryLocator = gameLibraryLocator ?? new GameLibraryLocator(fileSystem, registry);
        _ownPid = ownPid ?? Environment.ProcessId;
        // With no parent supplied the value is 0, so the fallback predicate in Run also refuses
        // PID 0.
        _parentPid = parentPid ?? 0;
        _gameExeIndex = gameExeIndex;
        _processSnapshot = processSnapshot;
        _gameWatcher = gameWatcher;
        // A GameGuard is only built automatically when a process snapshot was injected; otherwise
        // both stay null and Run uses its simple name and PID predicate instead.
        _gameGuard = gameGuard ?? (_processSnapshot != null ? new GameGuard(_processSnapshot, _gameExeIndex, _gameWatcher) : null);
        _onlineSafeList = onlineSafeList;

        // Merging here makes the public catalogue properties carry online data before any scan has
        // run.
        RebuildCatalogues();
    }

    public void RebuildCatalogues()
    {
        // With no online safe list configured, onlineData is null and is passed to WithOnline
        // unchanged.
        var onlineData = _onlineSafeList?.Load();
        _knownAppsCatalogue = _builtInAppsCatalogue.WithOnline(onlineData);
        _safeServicesCatalogue = _builtInServicesCatalogue.WithOnline(onlineData);
    }

    /// <summary>
    /// Guards _pass so that two threads asking for a scan at the same moment cannot both start one.
    /// </summary>
    private readonly object _passGate = new();
    private Task<ScanResult>? _pass;

    /// <summary>
    /// Starts <see cref="Run"/> on the thread pool, reporting to <paramref name="progress"/>, or
    /// joins the scan already running; its result is the scan's.
    /// </summary>
    public Task<ScanResult> BeginScan(ScanProgress progress) => Pass(progress);

    /// <summary>
    /// The apps, the launchers' library folders and the services are read in the same pass as the
    /// games, so this joins it (or starts it).
    /// </summary>
    public Task BeginStartupScan(ScanProgress progress) => Pass(progress);

    /// <summary>
    /// The CPU topology, power plans and health checks are read in the same pass, so this joins it
    /// (or starts it).
    /// </summary>
    public Task BeginDevicesScan() => Pass(null);

    private Task<ScanResult> Pass(ScanProgress? progress)
    {
        lock (_passGate)
        {
            // A running pass is returned as is, and the progress passed by this later caller is
            // ignored. For example, BeginScan(p) followed by BeginDevicesScan() during the scan
            // gives both callers one task, and only p receives progress. A completed or faulted
            // pass is replaced by a fresh one.
            if (_pass is { IsCompleted: false }) return _pass;
            // Task.Run moves the whole scan off the caller's thread; the assignment stores the
            // task inside the lock before it is returned.
            return _pass = Task.Run(() => Run(progress));
        }
    }

    /// <summary>
    /// Run a read-only scan of the system.
    /// </summary>
    public ScanResult Run(ScanProgress? progress = null)
    {
        // 1. CPU Topology & BackgroundCage
        var topo = _cpuTopologyReader.Read();
        // The cage is derived purely from the topology just read; its mask, hex form and enabled
        // flag are copied into the result section unchanged.
        var cage = CageCalculator.Compute(topo);
        var cagesSection = new BackgroundCageSection(cage.LogicalProcessors, cage.MaskHex, cage.Mask, cage.Enabled, cage.Note);
        var cpuSection = new CpuTopologySection(topo.ProcessorName, topo.Vendor, topo.PhysicalCores, topo.LogicalProcessors, cagesSection);

        // 2. Protected Paths (library folders)
        var libraryFolders = _gameLibraryLocator.FindLibraryFolders();
        var policy = new ProtectionPolicy(libraryFolders, _ownPid, _parentPid);
        
        if (_gameExeIndex != null)
        {
            // Game executable names go into the policy before the opening predicate and the
            // IsProtected checks below use it, so running games are treated as protected for the
            // whole scan.
            policy.SetGameExeNames(_gameExeIndex.ExeNames);
        }

        progress?.Complete(ScanProgress.FindingGames);

        // 3. List processes with a predicate deciding which may be opened
        Func<string, int, bool> canOpenPredicate;
        if (_gameGuard != null)
        {
            // The guard gets the policy plus the own and parent PIDs and builds its own predicate
            // in place of the simple one below.
            canOpenPredicate = _gameGuard.CreateCanOpenPredicate(policy, [_ownPid, _parentPid]);
        }
        else
        {
            // Without a guard, a process may be opened only if its name is not protected and it is
            // neither this process nor its parent.
            canOpenPredicate = (name, pid) => !policy.IsProtectedName(name) && pid != _ownPid && pid != _parentPid;
        }

        // The lister receives both the per-process predicate and the policy's set of PIDs that
        // must never be opened.
        var processes = _processLister.List(canOpenPredicate, policy.PidsNeverToOpen);

        // 4. Ancestry protection
        var protectedPidsRoots = new HashSet<int>();
        // Collects the processes whose child processes must also be protected; they become roots
        // for the expansion below.
        foreach (var p in processes)
        {
            if (policy.ShouldProtectDescendants(p))
            {
                protectedPidsRoots.Add(p.Pid);
            }
        }

        // Expands the roots to every descendant and returns both the full PID set and a map from
        // each PID to its parent, used later to name the protecting parent in the lock reason.
        var expanded = ProtectionPolicy.ExpandToDescendantsWithParents(processes, protectedPidsRoots);
        var protectedPids = expanded.Pids;
        var parentMap = expanded.ParentMap;

        // 5. Reload catalogues at the start of scan
        RebuildCatalogues();
        var knownApps = _knownAppsCatalogue;
        var safeServices = _safeServicesCatalogue;
        var servicePresets = _servicePresetsCatalogue;

        // 6. Services
        var services = _serviceQuery.List();
        // Holds the program paths of running services so that processes started from them can be
        // recognised as services. Both the normalised and the raw form are stored so that either
        // form of a process path matches.
        var serviceExePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var svc in services)
        {
            if (svc.IsRunning)
            {
                var progPath = ServiceProgramPath(svc.ImagePath);
                if (!string.IsNullOrWhiteSpace(progPath))
                {
                    serviceExePaths.Add(PathMatcher.Normalize(progPath));
                    serviceExePaths.Add(progPath); // raw path
                }
            }
        }

        // 7. Grouping processes into ProgramItem
        var grouped = processes.GroupBy(p => string.IsNullOrWhiteSpace(p.Path) ? $"__no_path__:{p.Name}" : p.Path.Trim(), StringComparer.OrdinalIgnoreCase);
        var programs = new List<ProgramItem>();

        foreach (var group in grouped)
        {
            // Name and path come from the first process of the group. The path here is untrimmed,
            // unlike the grouping key.
            var first = group.First();
            var fullPath = string.IsNullOrWhiteSpace(first.Path) ? null : first.Path;
            var name = first.Name;
            var processCount = group.Count();
            var pidList = group.Select(p => p.Pid).ToList();
            // Memory and CPU are summed across the group and rounded to two decimals; the thread
            // counts are summed exactly.
            var ramSum = Math.Round(group.Sum(p => p.MemoryMB), 2);
            var threadsSum = group.Sum(p => p.Threads);
            var cpuSum = Math.Round(group.Sum(p => p.CpuPercent), 2);
            // Uses the first non-blank publisher in the group, so one signed process is enough to
            // give the whole group a publisher.
            var publisher = group.Select(p => p.Publisher).FirstOrDefault(pub => !string.IsNullOrWhiteSpace(pub));

            bool isLocked = false;
            string? protectedReason = null;

            // The first process that trips a rule locks the group. A direct policy hit is checked
            // before descendant membership for each process, so the policy's own reason wins for
            // that process.
            foreach (var pWithPid in group)
            {
                if (policy.IsProtected(pWithPid, out var reason))
                {
                    isLocked = true;
                    protectedReason = reason;
                    break;
                }
                else if (protectedPids.Contains(pWithPid.Pid))
                {
                    isLocked = true;
                    // Names the parent from the expansion map, falling back to a generic phrase
                    // when this PID has no entry.
                    var parent = parentMap.TryGetValue(pWithPid.Pid, out var par) ? par.Name : "protected app";
                    protectedReason = $"Started by a protected app ({parent})";
                    break;
                }
            }

            // Check path protection
            if (!isLocked && !string.IsNullOrWhiteSpace(fullPath) && policy.IsProtectedPath(fullPath))
            {
                isLocked = true;
                protectedReason = "Protected application or path";
            }

            // Security Software Check
            if (!isLocked && IsSecuritySoftware(first, publisher, fullPath))
            {
                isLocked = true;
                protectedReason = "Security software is protected.";
            }

            // Audio or NVIDIA publishers
            if (!isLocked && !string.IsNullOrWhiteSpace(publisher))
            {
                if (publisher.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || ProtectionPolicy.IsAudioPublisher(publisher))
                {
                    isLocked = true;
                    protectedReason = "Audio or NVIDIA software — left alone.";
                }
            }

            // Unlike the checks above, this one runs even when the group is already locked, and it
            // overwrites any earlier reason with the service message.
            bool isServiceProcess = !string.IsNullOrWhiteSpace(fullPath) && 
                (serviceExePaths.Contains(PathMatcher.Normalize(fullPath)) || serviceExePaths.Contains(fullPath));
            if (isServiceProcess)
            {
                isLocked = true;
                protectedReason = "Runs as a service — manage it on the Services page";
            }

            // System classification
            var pub = publisher ?? "";
            // Counts as platform software when the publisher contains the vendor name or the path
            // lies in the Windows directory. It only affects cautions and the checkable flag, not
            // locking.
            bool isMicrosoftOrSys = (!string.IsNullOrWhiteSpace(pub) && pub.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrWhiteSpace(fullPath) && IsWindowsDirectory(fullPath));
            // Strips a trailing .exe before the system-name lookups, for example "svchost.exe"
            // becomes "svchost".
            string nameBase = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
            // Any process in the group with PID 0 or 4 marks the whole group as a system process.
            bool isSysProcess = ProtectionPolicy.SystemProcesses.Contains(nameBase) || pidList.Any(pid => pid == 0 || pid == 4);
            bool isSecurity = isSysProcess || ProtectionPolicy.IsDefenderName(nameBase);
            bool isWinDir = !string.IsNullOrWhiteSpace(fullPath) && IsWindowsDirectory(fullPath);
            bool isPathUnknown = string.IsNullOrWhiteSpace(fullPath);

            // A hard lock applies to system or Defender names, anything in the Windows directory
            // and any process whose path could not be read. accessBlock then joins that with the
            // earlier locks.
            bool isGlobalHardlock = isSecurity || isWinDir || isPathUnknown;
            bool accessBlock = isLocked || isGlobalHardlock || isServiceProcess;

            // A generic reason is filled in only when no earlier check gave one, so specific
            // reasons are never replaced here.
            if (string.IsNullOrWhiteSpace(protectedReason))
            {
                if (isPathUnknown) protectedReason = "Process path is inaccessible or unknown";
                else if (isGlobalHardlock) protectedReason = "Windows system component";
            }

            // Check known apps catalogue
            string? suggestedBucket = null;
            string? subtitle = null;
            // Service-hosted groups skip the catalogue entirely, so they get neither a subtitle
            // nor a suggested bucket.
            if (!isServiceProcess)
            {
                var c = knownApps.Lookup(first);
                if (c.HasValue)
                {
                    // Several catalogue class names map onto three buckets: Kill or Close gives
                    // Close, AffinityCage or Cage gives Cage, Suspend or Freeze gives Freeze. Any
                    // other class leaves the bucket null, but the subtitle is still kept.
                    var (cls, sub) = c.Value;
                    subtitle = sub;
                    if (string.Equals(cls, "Kill", StringComparison.OrdinalIgnoreCase) || string.Equals(cls, "Close", StringComparison.OrdinalIgnoreCase))
                        suggestedBucket = "Close";
                    else if (string.Equals(cls, "AffinityCage", StringComparison.OrdinalIgnoreCase) || string.Equals(cls, "Cage", StringComparison.OrdinalIgnoreCase))
                        suggestedBucket = "Cage";
                    else if (string.Equals(cls, "Suspend", StringComparison.OrdinalIgnoreCase) || string.Equals(cls, "Freeze", StringComparison.OrdinalIgnoreCase))
                        suggestedBucket = "Freeze";
                }
            }

            bool isDefaultCheckable = !isMicrosoftOrSys && !isGlobalHardlock && !isLocked && !string.IsNullOrWhiteSpace(fullPath) && !isServiceProcess;
            // A group that cannot be checked by default is never offered the cage. Example: a
            // catalogue Cage app whose publisher is the platform vendor, with no lock, is moved to
            // Close.
            if (!isDefaultCheckable && suggestedBucket == "Cage")
                suggestedBucket = "Close";

            string? closeCaution = null;
            // Cautions are only attached to groups the user can actually act on; the
            // platform-vendor caution takes precedence over the hardware-companion one.
            if (!accessBlock)
            {
                if (isMicrosoftOrSys)
                    closeCaution = "Microsoft application: closing may impact system features or background syncing.";
                else if (IsDriverCompanion(first, pub, fullPath))
                    closeCaution = "Hardware companion software: closing may disable peripheral settings, macros or lighting.";
            }

            bool isDefaultTicked = false;
            // A group is pre-ticked only when the catalogue's auto-tick bucket equals the
            // suggested bucket, compared without case. A Cage tick also requires the group to be
            // checkable by default.
            if (!accessBlock && !isServiceProcess && !string.IsNullOrWhiteSpace(fullPath) && suggestedBucket != null)
            {
                var bucket = knownApps.AutoTickBucket(first);
                isDefaultTicked = string.Equals(bucket, suggestedBucket, StringComparison.OrdinalIgnoreCase) && (bucket != "Cage" || isDefaultCheckable);
            }

            programs.Add(new ProgramItem(
                name, fullPath, publisher, processCount, pidList, ramSum, threadsSum, cpuSum,
                isMicrosoftOrSys, isGlobalHardlock, isLocked, protectedReason, accessBlock,
                suggestedBucket, closeCaution, isDefaultCheckable, subtitle, isDefaultTicked));
        }

        // 8. Sort into buckets
        var closelistItems = new List<ProcessItem>();
        var limitlistItems = new List<ProcessItem>();
        var freezelistItems = new List<ProcessItem>();
        var protectedItems = new List<ProtectedProcessItem>();

        foreach (var prog in programs)
        {
            // The protected list is filled from the item's IsProtected flag, separately from the
            // bucket lists, and a missing reason is stored as an empty string.
            if (prog.IsProtected)
            {
                protectedItems.Add(new ProtectedProcessItem(prog.DisplayName, prog.FullPath, prog.ProtectedReason ?? string.Empty));
            }

            // Only unlocked groups with a known path can land in one of the three action lists.
            // Each group goes into at most one list, chosen by its suggested bucket.
            if (!prog.IsLocked && !string.IsNullOrWhiteSpace(prog.FullPath))
            {
                if (string.Equals(prog.SuggestedBucket, "Close", StringComparison.OrdinalIgnoreCase))
                {
                    closelistItems.Add(new ProcessItem(prog.DisplayName, prog.FullPath, prog.ProcessCount, prog.RamFootprintMB, prog.ThreadCount, prog.CpuPercent, prog.Reason, "Close"));
                }
                else if (string.Equals(prog.SuggestedBucket, "Cage", StringComparison.OrdinalIgnoreCase))
                {
                    limitlistItems.Add(new ProcessItem(prog.DisplayName, prog.FullPath, prog.ProcessCount, prog.RamFootprintMB, prog.ThreadCount, prog.CpuPercent, prog.Reason, "Cage"));
                }
                else if (string.Equals(prog.SuggestedBucket, "Freeze", StringComparison.OrdinalIgnoreCase))
                {
                    freezelistItems.Add(new ProcessItem(prog.DisplayName, prog.FullPath, prog.ProcessCount, prog.RamFootprintMB, prog.ThreadCount, prog.CpuPercent, prog.Reason, "Freeze"));
                }
            }
        }

        // 9. Services list
        var serviceStops = new List<ServiceStopItem>();
        foreach (var svc in services)
        {
            if (svc.IsRunning)
            {
                var progPath = ServiceProgramPath(svc.ImagePath);
                var normalizedName = ServicePresetsCatalogue.NormalizeName(svc.Name);
                // A service counts as a system service when its resolved program lies in the
                // Windows directory, or when IsWindowsServiceProgram says so. The second test also
                // holds for image paths that cannot be resolved to a rooted path.
                bool isMicroSys = (progPath != null && IsWindowsDirectory(progPath)) || (svc.ImagePath != null && IsWindowsServiceProgram(svc.ImagePath));
                bool isMSPub = progPath != null && progPath.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
                // A service is locked when it is a system service, its program path contains the
                // vendor name, or it has neither an image path nor a resolved path. isOurs is
                // exactly the opposite.
                bool isRslocked = isMicroSys || isMSPub || (progPath == null && svc.ImagePath == null);
                bool isOurs = !isRslocked;

                var preset = servicePresets.Lookup(svc.Name);
                // Tier and the "what breaks" note stay null when the presets catalogue has no
                // entry for the service.
                string? tierStr = preset?.Tier.ToString();
                string? whatBreaks = preset?.WhatBreaks;

                string startType = svc.StartType;
                // Display name falls back from the service's own display name to the preset's,
                // then to the raw service name.
                string displayName = string.IsNullOrWhiteSpace(svc.DisplayName) ? (preset?.DisplayName ?? svc.Name) : svc.DisplayName;

                bool isNoCheck = false;
                string? neverNote = null;

                // The checks form a chain, and the first match decides the never-stop note. The
                // order is: stop not accepted, preset marked never, hard-skip list, core Windows
                // list (raw or normalised name), Defender or Security text in the image path, and
                // finally a protected owning app.
                if (!svc.CanStop)
                {
                    isNoCheck = true;
                    neverNote = "Service does not accept stop control.";
                }
                else if (servicePresets.IsNever(svc.Name, out var neverReason))
                {
                    isNoCheck = true;
                    neverNote = neverReason ?? "Critical service required for system integrity.";
                }
                else if (ProtectionPolicy.IsServiceHardSkipped(svc.Name))
                {
                    isNoCheck = true;
                    neverNote = "Hard-skipped service; required for system stability or anti-cheat.";
                }
                else if (ProtectionPolicy.CoreWindowsServices.Contains(svc.Name) || (!string.IsNullOrEmpty(normalizedName) && ProtectionPolicy.CoreWindowsServices.Contains(normalizedName)))
                {
                    isNoCheck = true;
                    neverNote = "Core Windows system service.";
                }
                else
                {
                    if (svc.ImagePath != null && (svc.ImagePath.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) || 
                                                  svc.ImagePath.Contains("Microsoft Defender", StringComparison.OrdinalIgnoreCase) ||
                                                  svc.ImagePath.Contains("Windows Security", StringComparison.OrdinalIgnoreCase)))
                    {
                        isNoCheck = true;
                        neverNote = "Windows security and antimalware service.";
                    }
                    else if (progPath != null && !IsWindowsDirectory(progPath))
                    {
                        // Does the service program belong to a protected app?
                        var fakeP = new RunningProcess(int.MaxValue, 0, Path.GetFileName(progPath), progPath, null, 0, 0, 0, string.Empty, string.Empty);
                        if (policy.IsProtected(fakeP, out var protectedPromptReason))
                        {
                            isNoCheck = true;
                            neverNote = protectedPromptReason ?? "Service associated with a protected application.";
                        }
                    }
                }

                var whyText = OtherServiceReason;
                bool knownSafe = safeServices.TryGetReason(svc.Name, out var knownReason);
                bool safeIsBuiltIn = safeServices.IsBuiltIn(svc.Name);

                // A safe-list entry that exists only in the online data is trusted only when the
                // image path resolves. Example: an online-only entry for a service with a null
                // ImagePath is dropped, and the explanation falls through to the later choices.
                if (knownSafe && !safeIsBuiltIn)
                {
                    if (svc.ImagePath == null || progPath == null)
                    {
                        knownSafe = false;
                        knownReason = null;
                    }
                }

                // Explanation precedence: safe-list reason by raw name, then by normalised name
                // when that name differs, then the preset's "what breaks" note, then the
                // never-stop note, else OtherServiceReason.
                if (knownSafe && knownReason != null)
                {
                    whyText = knownReason;
                }
                else if (!string.IsNullOrEmpty(normalizedName) && !string.Equals(normalizedName, svc.Name, StringComparison.OrdinalIgnoreCase) && safeServices.TryGetReason(normalizedName, out var normReason))
                {
                    whyText = normReason;
                }
                else if (whatBreaks != null)
                {
                    whyText = whatBreaks;
                }
                else if (neverNote != null)
                {
                    whyText = neverNote;
                }

                // Every entry is reported with status "Running", because only running services
                // reach this point.
                serviceStops.Add(new ServiceStopItem(
                    svc.Name, displayName, startType, "Running", false, whyText, isRslocked, isOurs, tierStr, whatBreaks, isNoCheck, neverNote));
            }
        }

        // Sort services alphabetically by DisplayName
        serviceStops = serviceStops.OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        // Progress steps are completed in a fixed order: games after the policy is built, apps
        // after services, hardware after the health checks.
        progress?.Complete(ScanProgress.CheckingApps);

        // 10. Power Plans
        var plans = _powerQuery.GetPlans();
        // Plan data is copied into the result's own section and item types, keeping only the GUID,
        // name and active flag of each plan.
        var powerPlans = new PowerPlansSection(
            plans.ActivePlanGuid,
            plans.ActivePlanName,
            plans.AvailablePlans.Select(p => new PowerPlanSectionItem(p.Guid, p.Name, p.IsActive)).ToList());

        // 11. Health Checks
        var healthChecker = new HealthChecker(_registry, _powerSettingsQuery, _healthProbe);
        var healthChecks = healthChecker.CheckAll();
        progress?.Complete(ScanProgress.ReadingHardware);

        // 12. Result Model
        return new ScanResult(
            new ScanMetadata(DateTimeOffset.Now, System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(), System.Runtime.InteropServices.RuntimeInformation.OSDescription),
            cpuSection,
            powerPlans,
            programs,
            closelistItems,
            limitlistItems,
            freezelistItems,
            protectedItems,
            serviceStops,
            healthChecks);
    }

    /// <summary>
    /// Matches the vendor list, ignoring case, against the publisher, then the process name, then
    /// the path. Because it matches substrings, short tokens in the list can hit unrelated words
    /// inside names or paths.
    /// </summary>
    private static bool IsDriverCompanion(RunningProcess p, string? publisher, string? path)
    {
        string[] modVendors = { "AMD", "Intel", "Logitech", "Razer", "Corsair", "SteelSeries", "Synaptics", "ASUS", "EVGA", "Gigabyte", "MSI" };
        if (!string.IsNullOrWhiteSpace(publisher) && modVendors.Any(v => publisher.Contains(v, StringComparison.OrdinalIgnoreCase)))
            return true;
        var name = p.Name;
        if (modVendors.Any(v => name.Contains(v, StringComparison.OrdinalIgnoreCase)))
            return true;
        if (!string.IsNullOrWhiteSpace(path) && modVendors.Any(v => path.Contains(v, StringComparison.OrdinalIgnoreCase)))
            return true;
        return false;
    }

    /// <summary>
    /// Uses the same substring test as IsDriverCompanion on publisher, process name and path, but
    /// with security-product keywords; any single hit is enough.
    /// </summary>
    private static bool IsSecuritySoftware(RunningProcess p, string? publisher, string? path)
    {
        string[] securityKeywords = { "Antivirus", "Anti-Malware", "Malwarebytes", "Bitdefender", "Avast", "AVG", "Norton", "McAfee", "ESET", "Kaspersky", "Sophos", "CrowdStrike", "Sentinel", "Webroot", "Firewall" };
        
        if (!string.IsNullOrWhiteSpace(publisher))
        {
            if (securityKeywords.Any(k => publisher.Contains(k, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        var name = p.Name;
        if (securityKeywords.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase)))
            return true;
        if (!string.IsNullOrWhiteSpace(path) && securityKeywords.Any(k => path.Contains(k, StringComparison.OrdinalIgnoreCase)))
            return true;

        return false;
    }
    /// <summary>
    /// Check if a service's program actually lives in the OS folder.
    /// Uses Windows' own directory so a service in D:\Windows is never
    /// mistaken for a Microsoft system component.
    /// </summary>
    public static bool IsWindowsServiceProgram(string? imagePath)
    {
        // An image path that is null, blank or cannot be resolved to a rooted path also counts as
        // a Windows service program. Example: a null ImagePath returns true.
        var resolved = ServiceProgramPath(imagePath);
        return resolved == null || !Path.IsPathRooted(resolved) || IsWindowsDirectory(resolved);
    }

    /// <summary>
    /// Return the service executable path without command arguments,
    /// quotes, svchost switches and NT-style prefixes.
    /// </summary>
    public static string? ServiceProgramPath(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
            return null;

        // Quoted form: text between the first pair of quotes is the program. Example:
        // "\"C:\\Program Files\\X\\x.exe\" -k" gives C:\Program Files\X\x.exe. An empty pair of
        // quotes falls back to trimming the quote marks.
        var path = imagePath.Trim();
        if (path.StartsWith("\"", StringComparison.Ordinal))
        {
            var closingQuote = path.IndexOf('"', 1);
            path = closingQuote > 1 ? path[1..closingQuote] : path.Trim('"');
        }
        else
        {
            // Unquoted form: everything after the first ".exe" is treated as arguments. Example:
            // "C:\Windows\system32\svchost.exe -k netsvcs" gives ...\svchost.exe. Paths without
            // ".exe", or where ".exe" starts at index 0, are kept whole.
            var exeEnd = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeEnd > 0)
                path = path[..(exeEnd + 4)];
        }

        // The real Windows folder is preferred; the literal default is used only when the special
        // folder lookup returns nothing.
        var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrEmpty(systemRoot))
            systemRoot = @"C:\Windows";

        path = Environment.ExpandEnvironmentVariables(path);
        // Index 11 keeps the trailing backslash of the prefix. Example:
        // "\SystemRoot\System32\drivers\x.sys" becomes "C:\Windows\System32\drivers\x.sys" when
        // the Windows folder is C:\Windows.
        if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            path = systemRoot + path[11..];
        if (path.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase))
            path = Path.Combine(systemRoot, path);
        // Stripping the NT object prefix turns "\??\C:\x.exe" into "C:\x.exe". It runs last, after
        // variables are expanded.
        if (path.StartsWith(@"\??\", StringComparison.Ordinal))
            path = path[4..];

        // Anything still relative is reported as unresolvable (null), which callers treat as no
        // known program path.
        return Path.IsPathRooted(path) ? path : null;
    }

    private static bool IsWindowsDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Checks the fixed C:\Windows path first, then the actual Windows folder, counting either
        // the folder itself or anything beneath it.
        if (PathMatcher.IsUnder(path, @"C:\Windows") || PathMatcher.SamePath(path, @"C:\Windows"))
            return true;

        var sysRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrEmpty(sysRoot))
        {
            if (PathMatcher.IsUnder(path, sysRoot) || PathMatcher.SamePath(path, sysRoot))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Serialise ScanResult to JSON.
    /// </summary>
    public static string ToJson(ScanResult result)
    {
        // Each call builds fresh options with indentation only, so property names are written
        // exactly as declared on the result types.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };
        return JsonSerializer.Serialize(result, options);
    }
}
