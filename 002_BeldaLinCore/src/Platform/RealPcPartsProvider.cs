using System.Globalization;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IPcPartsProvider over WMI (root\cimv2): Win32_Processor, Win32_VideoController,
/// Win32_PhysicalMemory, Win32_BaseBoard and Win32_DiskDrive. While Game Mode is on nothing is
/// queried and an empty PcParts comes back, which the caller treats as deferred.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealPcPartsProvider : IPcPartsProvider
{
    private const string Scope = @"root\cimv2";

    private readonly IWmiQuery _wmi;
    private readonly Func<bool> _isGameModeActive;

    public RealPcPartsProvider(IWmiQuery wmi, Func<bool> isGameModeActive)
    {
        _wmi = wmi ?? throw new ArgumentNullException(nameof(wmi));
        _isGameModeActive = isGameModeActive ?? throw new ArgumentNullException(nameof(isGameModeActive));
    }

    /// <summary>Runs of whitespace become one space and the ends are trimmed; blank gives null.</summary>
    public static string? CleanWhitespace(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    /// <summary>Each part is read on its own, so one failed query leaves only that part null.</summary>
    public async Task<PcParts> GetPartsAsync(CancellationToken cancellationToken = default)
    {
        if (_isGameModeActive()) return new PcParts();

        var cpu = await RowsAsync("SELECT Name FROM Win32_Processor", cancellationToken);
        var gpus = await RowsAsync("SELECT Name, AdapterRAM FROM Win32_VideoController", cancellationToken);
        var dimms = await RowsAsync("SELECT Capacity, ConfiguredClockSpeed FROM Win32_PhysicalMemory", cancellationToken);
        var boards = await RowsAsync("SELECT Manufacturer, Product FROM Win32_BaseBoard", cancellationToken);
        var disks = await RowsAsync("SELECT Model, Size FROM Win32_DiskDrive", cancellationToken);

        // The adapter with the most memory is the gaming GPU rather than an onboard or basic one.
        var gpu = gpus.OrderByDescending(r => Number(r, "AdapterRAM")).Select(r => Text(r, "Name")).FirstOrDefault(n => n != null);

        string? memory = null;
        var sizes = dimms.Select(r => Number(r, "Capacity")).Where(c => c > 0).ToList();
        if (sizes.Count > 0)
        {
            memory = $"{Gib(sizes.Aggregate(0UL, (a, b) => a + b))} GB";
            if (sizes.Count > 1 && sizes.Distinct().Count() == 1) memory += $" ({sizes.Count} × {Gib(sizes[0])} GB)";
            var speed = dimms.Select(r => Number(r, "ConfiguredClockSpeed")).Max();
            if (speed > 0) memory += $" · {speed} MHz";
        }

        var board = boards.Select(r => CleanWhitespace($"{Text(r, "Manufacturer")} {Text(r, "Product")}")).FirstOrDefault();

        var storage = string.Join(", ", disks
            .Select(r => (Model: Text(r, "Model"), Size: Number(r, "Size")))
            .Where(d => d.Model != null)
            .Select(d => d.Size > 0 ? $"{d.Model} ({DiskSize(d.Size)})" : d.Model));

        return new PcParts(
            cpu.Select(r => Text(r, "Name")).FirstOrDefault(n => n != null),
            gpu,
            board,
            memory,
            storage.Length == 0 ? null : storage);
    }

    private async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> RowsAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            return await _wmi.QueryAsync(Scope, query, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return Array.Empty<IReadOnlyDictionary<string, object?>>();
        }
    }

    private static string? Text(IReadOnlyDictionary<string, object?> row, string name) =>
        row.TryGetValue(name, out var v) ? CleanWhitespace(v?.ToString()) : null;

    private static ulong Number(IReadOnlyDictionary<string, object?> row, string name) =>
        row.TryGetValue(name, out var v) && ulong.TryParse(v?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    private static ulong Gib(ulong bytes) => (ulong)Math.Round(bytes / (1024.0 * 1024 * 1024));

    /// <summary>Drives are sold in decimal units: 1,000,204,886,016 bytes is "1 TB".</summary>
    private static string DiskSize(ulong bytes) => bytes >= 1_000_000_000_000
        ? $"{Math.Round(bytes / 1e12, 1).ToString(CultureInfo.InvariantCulture)} TB"
        : $"{Math.Round(bytes / 1e9)} GB";
}
