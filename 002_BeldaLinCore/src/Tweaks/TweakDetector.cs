using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Tweaks;

/// <summary>
/// Reads each catalogue tweak's values and reports whether it differs from the Windows default,
/// and whether an undo record is saved for it.
/// </summary>
public class TweakDetector
{
    private const string InterfacesPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    private const string GamesTask = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
    private const string NotSet = "Not set (Windows default)";

    private readonly TweakCatalogue _catalogue;
    private readonly IRegistry _registry;
    private readonly TweakUndoStore _undoStore;

    public TweakDetector(TweakCatalogue catalogue, IRegistry registry, TweakUndoStore undoStore)
    {
        _catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _undoStore = undoStore ?? throw new ArgumentNullException(nameof(undoStore));
    }

    public IReadOnlyList<TweakStatus> DetectAll()
    {
        // An undo file that cannot be read shows no backups here; the file is kept as it is.
        IReadOnlyDictionary<string, TweakUndoRecord> records;
        try { records = _undoStore.Load().Records; }
        catch { records = new Dictionary<string, TweakUndoRecord>(); }
        return _catalogue.Tweaks.Select(def =>
        {
            var (detected, current) = def.Kind switch
            {
                "InterfacesDword" => DetectInterfaces(def),
                "RegistryDword" => DetectDword(def),
                "MmcssTasksGames" => DetectMmcss(def),
                _ => (false, "Unknown kind"),
            };
            bool canUndo = def.Kind is "InterfacesDword" or "RegistryDword" or "MmcssTasksGames";
            return new TweakStatus(def, detected, current, canUndo, records.ContainsKey(def.Id));
        }).ToList();
    }

    /// <summary>Found when any network adapter has the value; Windows sets it on none.</summary>
    private (bool, string) DetectInterfaces(TweakDefinition def)
    {
        int count = _registry.GetSubKeyNames("HKLM", InterfacesPath)
            .Count(sub => _registry.GetDword("HKLM", $@"{InterfacesPath}\{sub}", def.ValueName) != null);
        return (count > 0, count == 0 ? NotSet : $"Set on {count} network adapter(s)");
    }

    /// <summary>Found when the value is there and is not the default (or fits the tweak's rule); an absent value is the default.</summary>
    private (bool, string) DetectDword(TweakDefinition def)
    {
        int? value = _registry.GetDword(def.Hive ?? "HKLM", def.SubKey ?? string.Empty, def.ValueName);
        return value is { } v ? (def.IsTweakedValue?.Invoke(v) ?? v != def.ExpectedDefaultDword, $"{v} (0x{v:X})") : (false, NotSet);
    }

    /// <summary>Found when any of the three values is there and differs from what TweakUndo restores.</summary>
    private (bool, string) DetectMmcss(TweakDefinition def)
    {
        string hive = def.Hive ?? "HKLM", key = def.SubKey ?? GamesTask;
        int? gpu = _registry.GetDword(hive, key, "GPU Priority");
        int? priority = _registry.GetDword(hive, key, "Priority");
        string? category = _registry.GetString(hive, key, "Scheduling Category");
        bool detected = (gpu ?? 8) != 8 || (priority ?? 2) != 2
                        || !string.Equals(category ?? "Medium", "Medium", StringComparison.OrdinalIgnoreCase);
        return (detected, $"GPU Priority {gpu?.ToString() ?? "not set"}, Priority {priority?.ToString() ?? "not set"}, Scheduling Category {category ?? "not set"}");
    }
}
