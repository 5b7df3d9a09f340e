using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Scan;

namespace BeldaLin.Core.Health;

/// <summary>
/// The fixes of the health page and their undo. A fix first saves the values it changes in
/// health-undo.json, then writes its own; Undo writes the saved values back and forgets them.
/// Fixing again while an undo is kept keeps the first originals.
/// </summary>
public class HealthFixer
{
    public const string UndoFileName = "health-undo.json";

    /// <summary>
    /// One value a fix writes, or, in the undo file, the value it had before (null: absent): a
    /// registry DWORD (Hive, Key, Name) or an active-plan power setting on mains (Subgroup, Setting).
    /// </summary>
    public sealed record FixValue(string? Hive, string? Key, string? Name, string? Subgroup, string? Setting, long? Value);

    private static readonly Dictionary<string, FixValue[]> Fixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GameDVR"] =
        [
            new("HKCU", HealthChecker.GameConfigStoreKey, HealthChecker.GameDvrValue, null, null, 0),
            new("HKCU", HealthChecker.AppCaptureKey, HealthChecker.AppCaptureValue, null, null, 0),
        ],
        ["HAGS"] = [new("HKLM", HealthChecker.GraphicsDriversKey, HealthChecker.HagsValue, null, null, 2)],
        ["UsbSelectiveSuspend"] = [new(null, null, null, PowerStep.UsbSubgroup, PowerStep.UsbSelectiveSuspend, 0)],
        ["PcieLinkState"] = [new(null, null, null, PowerStep.PcieSubgroup, PowerStep.PcieLinkState, 0)],
    };

    private readonly IRegistry _registry;
    private readonly IPowerControl _power;
    private readonly IAppDataStore _appData;
    private readonly ILogSink _log;

    public HealthFixer(IRegistry registry, IPowerControl power, IAppDataStore appData, ILogSink log)
    {
        _registry = registry;
        _power = power;
        _appData = appData;
        _log = log;
    }

    /// <summary>What the fix does, to finish "Name: …. You can undo this."</summary>
    public static string GetFixDescription(string fixId) => fixId switch
    {
        "GameDVR" => "turn off Game DVR background recording",
        "HAGS" => "turn on hardware-accelerated GPU scheduling (after a restart)",
        "UsbSelectiveSuspend" => "keep USB devices awake on mains power",
        "PcieLinkState" => "turn off PCIe link power saving on mains power",
        _ => "apply the recommended setting",
    };

    public bool HasUndo(string fixId) => LoadUndo().ContainsKey(fixId);

    public void Fix(string fixId)
    {
        if (!Fixes.TryGetValue(fixId, out var values))
        {
            _log.Log("Warn", $"Health fix '{fixId}' is unknown.");
            return;
        }
        var undo = LoadUndo();
        if (!undo.ContainsKey(fixId))
        {
            undo[fixId] = values.Select(v => v with { Value = Read(v) }).ToList();
            // Saved before anything changes, so a fix cut short can still be undone.
            SaveUndo(undo);
        }
        Write(fixId, values, "Fixed");
    }

    public void Undo(string fixId)
    {
        var undo = LoadUndo();
        if (!undo.Remove(fixId, out var originals)) return;
        Write(fixId, originals, "Undid");
        SaveUndo(undo);
    }

    private long? Read(FixValue v) => v.Hive != null
        ? _registry.GetDword(v.Hive, v.Key!, v.Name)
        : _power.GetActiveSchemeGuid() is { } scheme ? _power.GetValue(scheme, v.Subgroup!, v.Setting!, ac: true) : null;

    private void Write(string fixId, IEnumerable<FixValue> values, string verb)
    {
        try
        {
            foreach (var v in values)
            {
                if (v.Hive != null && v.Value == null) _registry.DeleteValue(v.Hive, v.Key!, v.Name!);
                else if (v.Hive != null) _registry.SetDword(v.Hive, v.Key!, v.Name!, (int)v.Value!.Value);
                // A power setting can't be made absent again; one the plan lacked stays as written.
                else if (v.Value != null) _power.SetValue(_power.GetActiveSchemeGuid() ?? throw new InvalidOperationException("No active power plan."),
                    v.Subgroup!, v.Setting!, true, (uint)v.Value.Value);
            }
            _log.Log("Info", $"{verb} health setting {fixId}.");
        }
        catch (Exception ex)
        {
            _log.Log("Error", $"Health setting {fixId} failed: {ex.Message}");
        }
    }

    private Dictionary<string, List<FixValue>> LoadUndo()
    {
        var json = _appData.ReadText(UndoFileName);
        try
        {
            var saved = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<Dictionary<string, List<FixValue>>>(json);
            return new Dictionary<string, List<FixValue>>(saved ?? new(), StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, List<FixValue>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void SaveUndo(Dictionary<string, List<FixValue>> undo) =>
        _appData.WriteTextAtomic(UndoFileName, JsonSerializer.Serialize(undo));
}
