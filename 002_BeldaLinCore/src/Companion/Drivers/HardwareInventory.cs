/*
 * Gathers a machine's hardware inventory from WMI, maps it to HardwareDevice entries and stores
 * them in the companion settings as colon-joined, percent-encoded strings.
 * HardwareScanner.ScanAsync checks game activity and runs CollectIntoAsync, which fills one
 * HardwareFacts from a fixed series of queries plus a capped number of per-device property
 * lookups. HardwareMapper then turns those facts into devices. Game activity is checked again
 * before every query and lookup, and a game appearing ends collection through
 * GameStartedDuringScanException, which CollectAsync turns into a partial result that is returned
 * but never saved. LoadSaved reverses the encoding with HardwareDevice.Decode, and Forget empties
 * the stored inventory.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;

namespace BeldaLin.Core.Companion.Drivers;

/// <summary>
/// A point-in-time hardware inventory, straight from Windows, as flat strings and rows.
/// </summary>
public class HardwareFacts
{
    /// <summary>GPUs: "vendor|name|driverVersion|driverDate".</summary>
    public List<string> Gpus { get; } = new();

    /// <summary>CPUs: vendor and name joined with a space.</summary>
    public List<string> Cpus { get; } = new();

    /// <summary>Motherboards: "vendor|model".</summary>
    public List<string> Boards { get; } = new();
    /// <summary>
    /// Filled from the first BIOS row that yields a non-empty value; stays empty if the BIOS query
    /// returns no rows.
    /// </summary>
    public string BiosVersion { get; set; } = "";
    public string BiosDate { get; set; } = "";

    /// <summary>
    /// One row per Win32_DiskDrive result, holding model, firmware, interface, media type and PnP
    /// id as raw strings.
    /// </summary>
    public List<DiskRow> Disks { get; } = new();

    /// <summary>Physical network adapters, vendor first.</summary>
    public List<string> Network { get; } = new();

    /// <summary>USB/HID "deviceid|name".</summary>
    public List<string> Usb { get; } = new();

    /// <summary>Display monitors: "manufacturer|model".</summary>
    public List<string> Monitors { get; } = new();

    /// <summary>
    /// Every PnP entity classed as USB or audio in the per-device pass; driver fields are filled
    /// only for the USB devices that got a property lookup.
    /// </summary>
    public List<PnpRow> Devices { get; } = new();
    /// <summary>
    /// Win32_OperatingSystem Caption; if several rows come back, the last one wins.
    /// </summary>
    public string Windows { get; set; } = "";
}

public class HardwareDevice
{
    public string Kind { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";

    public HardwareDevice()
    {
    }

    /// <summary>
    /// A null brand, name, version or date becomes an empty string, so Encode and the checks in
    /// Decode never see null there.
    /// </summary>
    public HardwareDevice(string kind, string brand, string name, string version = "", string date = "")
    {
        Kind = kind;
        Brand = brand ?? "";
        Name = name ?? "";
        Version = version ?? "";
        Date = date ?? "";
    }

    /// <summary>
    /// Colon-joined encoding for config.json. Every field is percent-encoded, so no colon or
    /// percent can ever land raw and an empty field survives the round trip.
    /// </summary>
    public string Encode()
    {
        // Each field is escaped on its own, so a name such as "A:B 1" encodes as "A%3AB%201" and
        // cannot add a field boundary.
        var head = Enc(Kind) + ":" + Enc(Brand) + ":" + Enc(Name);
        // Version and date are written as a pair whenever either is set, so a device with only a
        // date still encodes five fields, the fourth being empty.
        if (!string.IsNullOrEmpty(Version) || !string.IsNullOrEmpty(Date))
            return head + ":" + Enc(Version) + ":" + Enc(Date);
        return head;
    }

    /// <summary>
    /// Strictly the <c>kind:brand:name[:version:date]</c> shape this class round-trips, or null.
    /// An unknown kind or an empty name gets the entry dropped, an unknown brand gets cleared.
    /// </summary>
    public static HardwareDevice Decode(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // Encoded fields never hold a raw colon, so this split recovers them exactly; three parts
        // means no version or date, and a four-part string is accepted with an empty date.
        var p = s.Split(':');
        if (p.Length < 3 || p.Length > 5) return null;
        try
        {
            // Unescaping happens after the split, so an encoded colon inside a field comes back as
            // part of that field.
            var d = new HardwareDevice(Uri.UnescapeDataString(p[0]), Uri.UnescapeDataString(p[1]), Uri.UnescapeDataString(p[2]),
                p.Length >= 4 ? Uri.UnescapeDataString(p[3]) : "",
                p.Length >= 5 ? Uri.UnescapeDataString(p[4]) : "");
            // Array.IndexOf compares by ordinal string equality, so the kind must match an entry
            // of HardwareMapper.Kinds exactly, case included.
            if (Array.IndexOf(HardwareMapper.Kinds, d.Kind) < 0 || d.Name == "") return null;
            // An unrecognised brand keeps the device but blanks the brand.
            if (d.Brand != "" && Array.IndexOf(HardwareMapper.BrandIds, d.Brand) < 0) d.Brand = "";
            return d;
        }
        catch (UriFormatException)
        {
            // A rejected entry returns null, which LoadSaved skips.
            return null;
        }
    }

    /// <summary>Percent-encodes UTF-8, leaving only letters, digits, '-', '_' and '.' raw.</summary>
    public static string Enc(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Works on UTF-8 bytes, not chars: "é" becomes bytes C3 A9 and encodes as "%C3%A9", and
        // every byte of a non-ASCII character falls outside the raw ranges.
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(s ?? ""))
        {
            char c = (char)b;
            // ':' and '%' are not in this set, which is what keeps the split in Decode sound.
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                || c == '-' || c == '_' || c == '.') sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }
}

/// <summary>
/// Devices is empty on refusal or failure; Partial marks a scan cut short by a game, whose devices
/// were not saved.
/// </summary>
public sealed record ScanResult(
    ScanOutcome Outcome,
    IReadOnlyList<HardwareDevice> Devices,
    bool Partial = false);

/// <summary>
/// Thrown from TryQuery and the per-device lookup, and caught only in CollectAsync.
/// </summary>
internal sealed class GameStartedDuringScanException : Exception { }

/// <summary>
/// Hardware scan: gathers the machine's inventory out of WMI, maps it to devices and saves it.
///
/// Refuses while a game is up, first in ScanAsync itself, then again before every query. A game
/// that starts mid-scan ends the scan with a partial result that is not saved.
/// </summary>
public class HardwareScanner
{
    /// <summary>
    /// Caps the per-device property lookups in one scan, so one inventory can never be a
    /// burst of WMI queries.
    /// </summary>
    private const int MaxNameLookups = 60;

    /// <summary>
    /// Namespace for every query except the monitor query, which uses root\wmi.
    /// </summary>
    private const string Cim = "root\\cimv2";

    private readonly IWmiQuery _wmi;
    private readonly IGameActivity _gameActivity;
    private readonly CompanionSettingsStore _settingsStore;
    /// <summary>
    /// When null, the scan timestamp falls back to DateTime.UtcNow.
    /// </summary>
    private readonly IClock? _clock;

    public HardwareScanner(IWmiQuery wmi, IGameActivity gameActivity, CompanionSettingsStore settingsStore,
        IClock? clock = null)
    {
        _wmi = wmi ?? throw new ArgumentNullException(nameof(wmi));
        _gameActivity = gameActivity ?? throw new ArgumentNullException(nameof(gameActivity));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _clock = clock;
    }

    public async Task<ScanResult> ScanAsync(CancellationToken ct = default)
    {
        // Refuses before any WMI work starts.
        if (_gameActivity.IsGameOrGameModeActive)
            return new ScanResult(ScanOutcome.RefusedGameRunning, Array.Empty<HardwareDevice>());

        try
        {
            var (facts, partial) = await CollectAsync(ct).ConfigureAwait(false);
            var devices = HardwareMapper.MapToDevices(facts);
            // Returns a partial inventory without touching settings, so the previously saved
            // inventory stays in place.
            if (partial)
                return new ScanResult(ScanOutcome.Done, devices, Partial: true);

            // Load, modify, save: only the three hardware fields are replaced and the rest of the
            // settings are written back as loaded.
            var settings = _settingsStore.Load();
            settings.HardwareDevices = devices.ConvertAll(d => d.Encode());
            settings.HardwareBrands = HardwareMapper.BrandsOf(devices);
            settings.HardwareScannedAt = _clock?.UtcNow ?? DateTime.UtcNow;
            _settingsStore.Save(settings);

            return new ScanResult(ScanOutcome.Done, devices);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancellation reaches the caller instead of being turned into Failed by
            // the catch below.
            throw;
        }
        catch (Exception) // a damaged WMI repository shouldn't take the companion down with it
        {
            // Any other exception from mapping, encoding or the store yields Failed with no
            // devices; settings are unchanged if it was thrown before Save.
            return new ScanResult(ScanOutcome.Failed, Array.Empty<HardwareDevice>());
        }
    }

    /// <summary>Clears the local inventory.</summary>
    public void Forget()
    {
        var settings = _settingsStore.Load();
        settings.HardwareDevices = new List<string>();
        settings.HardwareBrands = new List<string>();
        settings.HardwareScannedAt = null;
        _settingsStore.Save(settings);
    }

    /// <summary>The saved inventory, decoded; an entry that no longer parses is skipped.</summary>
    public IReadOnlyList<HardwareDevice> LoadSaved()
    {
        var list = new List<HardwareDevice>();
        // Entries that fail Decode are dropped one by one, so a single bad string does not lose
        // the rest.
        foreach (var e in _settingsStore.Load().HardwareDevices)
        {
            var d = HardwareDevice.Decode(e);
            if (d != null) list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Gives each query a 10-second timeout and turns any failure into zero rows, so one broken WMI
    /// class only leaves its section blank.
    /// </summary>
    private async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> TryQuery(string scope, string wql,
        CancellationToken ct)
    {
        // the query-time re-check: a game that slipped in since the scan began stops ours
        if (_gameActivity.IsGameOrGameModeActive) throw new GameStartedDuringScanException();
        try
        {
            // An OperationCanceledException raised while ct was not cancelled goes to the general
            // catch and becomes an empty result; only a caller cancellation propagates.
            return await _wmi.QueryAsync(scope, wql, TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return Array.Empty<IReadOnlyDictionary<string, object?>>(); }
    }

    /// <summary>
    /// A missing key or null value gives "", otherwise the value's ToString().
    /// </summary>
    private static string P(IReadOnlyDictionary<string, object?> row, string name)
        => row.TryGetValue(name, out var v) && v != null ? v.ToString() ?? "" : "";

    /// <summary>Non-empty WMI properties joined with a space.</summary>
    private static string J(IReadOnlyDictionary<string, object?> row, params string[] names)
    {
        // Empty values are skipped, so Manufacturer "" with Name "X" gives "X" with no leading
        // space.
        var parts = new List<string>();
        foreach (var n in names) { var v = P(row, n); if (v != "") parts.Add(v); }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// The same facts object is filled in place, so whatever was collected before a game started is
    /// still returned, flagged as partial.
    /// </summary>
    private async Task<(HardwareFacts Facts, bool Partial)> CollectAsync(CancellationToken ct)
    {
        var facts = new HardwareFacts();
        try
        {
            await CollectIntoAsync(facts, ct).ConfigureAwait(false);
            return (facts, false);
        }
        catch (GameStartedDuringScanException)
        {
            return (facts, true);
        }
    }

    /// <summary>
    /// Query order decides what a mid-scan game cuts off: static classes first, then the PnP pass,
    /// then monitors.
    /// </summary>
    private async Task CollectIntoAsync(HardwareFacts facts, CancellationToken ct)
    {
        // ---- static queries ----
        foreach (var row in await TryQuery(Cim, "SELECT Name, AdapterCompatibility, DriverVersion, DriverDate " +
               "FROM Win32_VideoController", ct))
        {
            var vendor = P(row, "AdapterCompatibility");
            var ver = P(row, "DriverVersion");
            // NVIDIA driver versions are rewritten by HardwareMapper; other vendors keep the WMI
            // string.
            if (vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                ver = HardwareMapper.TranslateNvidiaVersion(ver, "NVIDIA");
            // The raw DriverDate value, which may be null, goes straight to FormatDriverDate.
            row.TryGetValue("DriverDate", out var date);
            facts.Gpus.Add($"{vendor}|{P(row, "Name")}|{ver}|{HardwareMapper.FormatDriverDate(date)}");
        }

        foreach (var row in await TryQuery(Cim, "SELECT Name, Manufacturer FROM Win32_Processor", ct))
            facts.Cpus.Add(J(row, "Manufacturer", "Name"));

        foreach (var row in await TryQuery(Cim, "SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", ct))
        {
            if (facts.BiosVersion == "") facts.BiosVersion = P(row, "SMBIOSBIOSVersion");
            // Retried on later rows only while formatting has produced an empty string.
            if (facts.BiosDate == "")
            {
                row.TryGetValue("ReleaseDate", out var d);
                facts.BiosDate = HardwareMapper.FormatDriverDate(d);
            }
        }

        foreach (var row in await TryQuery(Cim, "SELECT Manufacturer, Product FROM Win32_BaseBoard", ct))
            facts.Boards.Add($"{P(row, "Manufacturer")}|{P(row, "Product")}");

        foreach (var row in await TryQuery(Cim, "SELECT Model, FirmwareRevision, InterfaceType, MediaType, " +
               "PNPDeviceID FROM Win32_DiskDrive", ct))
            facts.Disks.Add(new DiskRow
            {
                Model = P(row, "Model"), Firmware = P(row, "FirmwareRevision"), Interface = P(row, "InterfaceType"),
                MediaType = P(row, "MediaType"), PnpId = P(row, "PNPDeviceID"),
            });

        // Overwrites on each row, so the last row wins.
        foreach (var row in await TryQuery(Cim, "SELECT Caption FROM Win32_OperatingSystem", ct))
            facts.Windows = P(row, "Caption");

        // Only adapters that WMI reports as physical are listed.
        foreach (var row in await TryQuery(Cim, "SELECT Name, Manufacturer FROM Win32_NetworkAdapter " +
               "WHERE PhysicalAdapter = TRUE", ct))
            facts.Network.Add(J(row, "Manufacturer", "Name"));

        // ---- per-device pass ----
        int nameLookups = 0;
        // Limits the pass to device ids under the USB, HID, Bluetooth, HD audio and PCI
        // enumerators.
        var pnp = await TryQuery(Cim, "SELECT DeviceID, Name, PNPClass FROM Win32_PnPEntity " +
            "WHERE DeviceID LIKE 'USB%' OR DeviceID LIKE 'HID%' OR DeviceID LIKE 'BTH%' " +
            "OR DeviceID LIKE 'HDAUDIO%' OR DeviceID LIKE 'PCI%'", ct);

        foreach (var row in pnp)
        {
            var id = P(row, "DeviceID");
            var name = P(row, "Name");
            var cls = P(row, "PNPClass");
            // Any id containing "VID" counts as USB here, including HID or Bluetooth ids that
            // carry one.
            bool isUsb = id.Contains("VID", StringComparison.OrdinalIgnoreCase);

            // A device named Xbox joins the Usb list even without a VID, but it reaches Devices
            // only if it is also an audio row.
            if (isUsb || name.Contains("Xbox", StringComparison.OrdinalIgnoreCase))
                facts.Usb.Add($"{id}|{name}");

            // Audio means a non-USB entity whose PNPClass is exactly "MEDIA"; everything else
            // stops here.
            bool isAudio = !isUsb && cls == "MEDIA";
            if (!isUsb && !isAudio) continue;

            // These stay empty for rows that get no property lookup.
            var bus = "";
            var ver = "";
            var date = "";
            var provider = "";

            // Only top-level USB devices get a lookup, not interface children marked &MI_, and
            // only the first 60; rows past the cap are still recorded without bus name or driver
            // details.
            if (isUsb && id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
                && id.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) < 0
                && nameLookups < MaxNameLookups)
            {
                // Counted before the call, so a failed lookup still uses up one of the 60.
                nameLookups++;
                // Game check before every lookup, matching the one in TryQuery.
                if (_gameActivity.IsGameOrGameModeActive) throw new GameStartedDuringScanException();
                IReadOnlyDictionary<string, string?> p;
                try
                {
                    // A failed lookup gives an empty dictionary, leaving all four fields blank.
                    p = await _wmi.GetDevicePropertiesAsync(id, PropertyKeys, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception) { p = new Dictionary<string, string?>(); }

                // Each missing key falls back to an empty string; the date goes through
                // FormatDriverDate like the GPU and BIOS dates.
                p.TryGetValue("DEVPKEY_Device_BusReportedDeviceDesc", out var b);
                bus = b ?? "";
                p.TryGetValue("DEVPKEY_Device_DriverVersion", out var v);
                ver = v ?? "";
                p.TryGetValue("DEVPKEY_Device_DriverDate", out var d);
                date = HardwareMapper.FormatDriverDate(d);
                p.TryGetValue("DEVPKEY_Device_DriverProvider", out var pr);
                provider = pr ?? "";

                // a generic inbox driver: make no claim about version or date
                if (HardwareMapper.IsGenericInboxDriver(provider, date)) { ver = ""; date = ""; }
                else if (provider.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                    ver = HardwareMapper.TranslateNvidiaVersion(ver, provider);
            }

            // Every USB or audio row is recorded, whether or not it was looked up.
            facts.Devices.Add(new PnpRow
            {
                Id = id, Class = cls, Name = name, BusName = bus,
                DriverVersion = ver, DriverDate = date, DriverProvider = provider,
            });
        }

        // ---- monitors ----
        foreach (var row in await TryQuery("root\\wmi",
            "SELECT ManufacturerName, UserFriendlyName FROM WmiMonitorID", ct))
        {
            row.TryGetValue("ManufacturerName", out var man);
            row.TryGetValue("UserFriendlyName", out var mon);
            // Both EDID values pass through HardwareMapper.EdidText before being joined as
            // "manufacturer|model".
            facts.Monitors.Add($"{HardwareMapper.EdidText(man)}|{HardwareMapper.EdidText(mon)}");
        }
    }

    /// <summary>
    /// The four device properties requested per lookup and read back by key above.
    /// </summary>
    private static readonly string[] PropertyKeys =
        { "DEVPKEY_Device_BusReportedDeviceDesc", "DEVPKEY_Device_DriverVersion",
          "DEVPKEY_Device_DriverDate", "DEVPKEY_Device_DriverProvider" };
}
