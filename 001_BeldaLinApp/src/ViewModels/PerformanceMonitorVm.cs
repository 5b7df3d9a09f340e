/*
 * Drives a live performance page: a two-second dispatcher timer advances a MonitorSession, and
 * each tick that yields data copies the session's histories and latest snapshot into bindable
 * properties. It also starts a background sensor read whose results are merged back on the
 * captured context. The session's StateChanged event starts or stops the timer and refreshes the
 * state-dependent properties. NotifyChanged raises change events only for listed values that
 * differ from those last raised. Preview methods feed fixed histories, snapshots and readings
 * through the same path without a timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using BeldaLin.Core.Platform;
using BeldaLin.Core.SystemMonitor;

namespace BeldaLin.App.ViewModels;

/// <summary>Performance monitor page over a MonitorSession.</summary>
public sealed class PerformanceMonitorVm : ViewModelBase, IDisposable
{
    public static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(2);

    private readonly MonitorSession _session;
    private readonly DispatcherTimer? _timer;
    private readonly MonitoringSourceSelector? _sensors;
    /// <summary>
    /// Set to 1 while a sensor read is in flight and back to 0 when it completes; swapped with
    /// Interlocked so overlapping kicks start at most one read.
    /// </summary>
    private int _sensorBusy;

    private SystemFacts? _facts;

    public const string SensorHintText =
        "Run LibreHardwareMonitor to see temperatures";

    /// <summary>
    /// Holds the latest sensor results and starts as SensorReadings.Empty until the first read or
    /// preview sets it.
    /// </summary>
    private SensorReadings _readings = SensorReadings.Empty;

    public PerformanceMonitorVm(ISystemSampler sampler, bool live,
        MonitoringSourceSelector? sensors = null)
    {
        _session = new MonitorSession(sampler);
        // Sensors are only kept for live pages, so a non-live page never starts a background read.
        _sensors = live ? sensors : null;
        if (live)
        {
            _timer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = SampleInterval
            };
            _timer.Tick += (_, _) =>
            {
                // Histories and sensors are refreshed only on ticks where Tick reports true; other
                // ticks leave the page unchanged.
                if (_session.Tick())
                {
                    Apply();
                    KickSensorRead();
                }
            };
        }
        _session.StateChanged += () =>
        {
            if (_timer is not null)
            {
                if (_session.State == MonitorState.Sampling)
                {
                    // Entering Sampling starts the timer and reads sensors at once, so
                    // temperatures appear without waiting a full interval.
                    _timer.Start();
                    KickSensorRead();
                }
                else
                {
                    _timer.Stop();
                }
            }
            // These notifications are raised even without a timer, so a non-live page still
            // reflects state changes.
            OnPropertyChanged(nameof(State));
            OnPropertyChanged(nameof(IsSampling));
            OnPropertyChanged(nameof(IsPausedForGame));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(PanelOpacity));
        };
    }

    public MonitorSession Session => _session;
    public MonitorState State => _session.State;
    public bool IsSampling => State == MonitorState.Sampling;
    public bool IsPausedForGame => State == MonitorState.PausedForGame;
    public bool IsTimerRunning => _timer?.IsEnabled ?? false;
    /// <summary>
    /// The panel is dimmed to 0.45 whenever sampling is paused for any reason.
    /// </summary>
    public double PanelOpacity => State == MonitorState.Sampling ? 1.0 : 0.45;

    /// <summary>
    /// The live text hard-codes "2 seconds"; it matches SampleInterval only while that stays two
    /// seconds.
    /// </summary>
    public string StatusText => State switch
    {
        MonitorState.Sampling => "Live, updating every 2 seconds",
        MonitorState.PausedForGame =>
            "Paused while you play: turn on in Settings to monitor during games",
        _ => "Paused while this page is hidden"
    };

    public bool PageVisible
    {
        get => _session.PageVisible;
        set => _session.PageVisible = value;
    }

    public bool WindowVisible
    {
        get => _session.WindowVisible;
        set => _session.WindowVisible = value;
    }

    public bool GameRunning
    {
        get => _session.GameRunning;
        set => _session.GameRunning = value;
    }

    public bool KeepMonitoringDuringGames
    {
        get => _session.KeepMonitoringDuringGames;
        set => _session.KeepMonitoringDuringGames = value;
    }

    /// <summary>Display projections (gauge 0-100; NaN when unknown).</summary>
    private static double G(double? v) => v ?? double.NaN;

    private SystemSnapshot? S => _session.Latest;
    /// <summary>
    /// The snapshot's own temperature wins; the sensor reading is only a fallback when the snapshot
    /// has none.
    /// </summary>
    private double? CpuTemp => S?.TemperatureCelsius ?? _readings.CpuTempC;

    public double CpuValue => G(S?.CpuTotalPercent);
    public string CpuText => MonitorFormat.Percent(S?.CpuTotalPercent);
    public string CpuSub =>
        S is null ? "n/a" : $"{S.CpuCorePercents.Count} cores · temp {MonitorFormat.Temperature(CpuTemp)}";
    public IReadOnlyList<double> CoreValues => S?.CpuCorePercents ?? Array.Empty<double>();
    public IReadOnlyList<double> CpuHistory => _hist[0];

    public double RamValue => G(MonitorFormat.UsedPercent(S?.RamUsedBytes, S?.RamTotalBytes));
    public string RamText => MonitorFormat.Percent(
        MonitorFormat.UsedPercent(S?.RamUsedBytes, S?.RamTotalBytes));
    public string RamSub => MonitorFormat.UsedOfTotal(S?.RamUsedBytes, S?.RamTotalBytes);
    public IReadOnlyList<double> RamHistory => _hist[1];

    public double GpuValue => G(S?.GpuPercent);
    public string GpuText => MonitorFormat.Percent(S?.GpuPercent);
    public string GpuSub =>
        (S?.VramUsedBytes is null
            ? "VRAM n/a"
            : $"VRAM {MonitorFormat.Bytes(S.VramUsedBytes)} in use")
        + (_readings.GpuTempC is { } tg
            ? $" · {MonitorFormat.Temperature(tg)}"
            : "");
    public IReadOnlyList<double> GpuHistory => _hist[2];

    /// <summary>
    /// The gauge shows used disk space as a percent, while DiskText shows a transfer rate, so the
    /// two measure different things.
    /// </summary>
    public double DiskValue => G(MonitorFormat.UsedPercent(S?.DiskUsedBytes, S?.DiskTotalBytes));
    public string DiskText => MonitorFormat.Rate(S?.DiskBytesPerSecond);
    public string DiskSub => MonitorFormat.ReadWriteText(
        S?.DiskReadBytesPerSecond, S?.DiskWriteBytesPerSecond, true);
    public string DiskSpaceText =>
        S is { DiskUsedBytes: not null, DiskTotalBytes: not null }
            ? $"{MonitorFormat.Bytes(S.DiskUsedBytes)} used · "
              + $"{MonitorFormat.Bytes(S.DiskTotalBytes.Value - S.DiskUsedBytes.Value)} free"
            : "space n/a";
    public IReadOnlyList<double> DiskHistory => _hist[3];

    private bool _driveDetailOpen;
    public bool DriveDetailOpen
    {
        get => _driveDetailOpen;
        set { if (SetProperty(ref _driveDetailOpen, value)) RefreshDriveRows(); }
    }

    public ObservableCollection<DriveRowVm> DriveRows { get; } = new();

    private void RefreshDriveRows()
    {
        // Closing the detail empties the rows; an open detail with no snapshot yet keeps whatever
        // rows it has.
        if (!_driveDetailOpen || S is null)
            { if (!_driveDetailOpen) DriveRows.Clear(); return; }
        var drives = S.Drives;
        // Walks backwards so RemoveAt does not shift rows that are still to be checked.
        for (var i = DriveRows.Count - 1; i >= 0; i--)
            if (!drives.Any(d => d.Name == DriveRows[i].Name)) DriveRows.RemoveAt(i);
        foreach (var d in drives)
        {
            var row = DriveRows.FirstOrDefault(r => r.Name == d.Name);
            // Rows are matched by drive name and updated in place, so existing row objects survive
            // each refresh.
            if (row is null) { row = new DriveRowVm(d.Name); DriveRows.Add(row); }
            row.Update(d);
        }
    }

    public string NetText => MonitorFormat.Rate(S?.NetBytesPerSecond);
    public string NetSub => "all adapters, up + down";
    public IReadOnlyList<double> NetHistory => _hist[4];

    public IReadOnlyList<MonitorProcRow> TopCpu => _topCpu;
    public IReadOnlyList<MonitorProcRow> TopRam => _topRam;

    public string TempsText =>
        _readings.HasTemps || S?.TemperatureCelsius is not null
            ? $"CPU {MonitorFormat.Temperature(CpuTemp)} · GPU {MonitorFormat.Temperature(_readings.GpuTempC)}"
            : "Temps n/a";
    public string FansText
    {
        get
        {
            var f = _readings.FanList;
            if (f.Count == 0) return "Fans n/a";
            // At most three fan speeds are listed; with five fans the text ends in " +2".
            return "Fans " + string.Join(" · ", f.Take(3).Select(x => $"{x.Rpm:0} rpm"))
                   + (f.Count > 3 ? $" +{f.Count - 3}" : "");
        }
    }
    /// <summary>
    /// The hint appears only when there are no sensor temperatures, no fans and no snapshot
    /// temperature.
    /// </summary>
    public string SensorHint => !_readings.HasTemps && !_readings.HasFans
        && S?.TemperatureCelsius is null
        ? SensorHintText : "";
    public bool HasSensorHint => SensorHint.Length > 0;
    public string FpsText =>
        _readings.Fps is { } fps ? $"{fps:0} FPS · {_readings.Source}" : "";
    public bool HasFps => _readings.Fps is not null;
    public string BoardText => string.IsNullOrWhiteSpace(_facts?.Motherboard)
        ? "Board n/a" : "Board " + _facts!.Motherboard;
    public string WindowsText => string.IsNullOrWhiteSpace(_facts?.WindowsBuild)
        ? "Windows n/a" : "Windows " + _facts!.WindowsBuild;
    public string UptimeText =>
        "Up " + FormatUptime(TimeSpan.FromMilliseconds(Environment.TickCount64));
    /// <summary>
    /// For 26.5 hours TotalDays is about 1.1, giving "1 d 2 h"; 90 minutes gives "1 h 30 m"; 45
    /// minutes gives "45 m".
    /// </summary>
    public static string FormatUptime(TimeSpan t)
        => t.TotalDays >= 1 ? $"{(int)t.TotalDays} d {t.Hours} h"
        : t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} m"
        : $"{Math.Max(0, t.Minutes)} m";

    public void SetFacts(SystemFacts facts) { _facts = facts; OnPropertyChanged(nameof(BoardText)); OnPropertyChanged(nameof(WindowsText)); }

    private void KickSensorRead()
    {
        if (_sensors is null
            || Interlocked.Exchange(ref _sensorBusy, 1) == 1)
            return;
        var ui = SynchronizationContext.Current;
        // Later kicks that arrive while the flag is set are dropped, not queued.
        Task.Run(() => _sensors!.Read()).ContinueWith(t =>
        {
            void Done()
            {
                // The flag is cleared before the success check, so a failed read does not block
                // later reads.
                Interlocked.Exchange(ref _sensorBusy, 0);
                if (!t.IsCompletedSuccessfully) return;
                _readings = t.Result;
                NotifyChanged();
            }
            // Posting to the context captured at kick time applies the readings there; with no
            // context, Done runs directly in the continuation.
            if (ui is not null) ui.Post(_ => Done(), null);
            else Done();
        });
    }

    /// <summary>
    /// Slots 0 to 4 hold the CPU, RAM, GPU, disk and network histories that the History properties
    /// expose.
    /// </summary>
    private readonly IReadOnlyList<double>[] _hist = new IReadOnlyList<double>[]
    {
        Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(),
        Array.Empty<double>(), Array.Empty<double>()
    };
    private IReadOnlyList<MonitorProcRow> _topCpu = Array.Empty<MonitorProcRow>();
    private IReadOnlyList<MonitorProcRow> _topRam = Array.Empty<MonitorProcRow>();
    /// <summary>
    /// Holds the value last raised for each ChangeOnly name; a name with no entry is always raised
    /// on the first pass.
    /// </summary>
    private readonly Dictionary<string, object?> _last = new();
    private double[] _lastCores = Array.Empty<double>();

    private static readonly string[] ChangeOnly =
    {
        nameof(CpuValue), nameof(CpuText), nameof(CpuSub),
        nameof(RamValue), nameof(RamText), nameof(RamSub),
        nameof(GpuValue), nameof(GpuText), nameof(GpuSub),
        nameof(DiskValue), nameof(DiskText), nameof(DiskSub), nameof(DiskSpaceText),
        nameof(NetText), nameof(NetSub),
        nameof(TempsText), nameof(FansText), nameof(SensorHint), nameof(HasSensorHint),
        nameof(FpsText), nameof(HasFps), nameof(UptimeText)
    };

    /// <summary>
    /// Each name in ChangeOnly needs a case here, or it reads as null and is never raised again
    /// after the first pass.
    /// </summary>
    private object? Read(string name) => name switch
    {
        nameof(CpuValue) => CpuValue, nameof(CpuText) => CpuText, nameof(CpuSub) => CpuSub,
        nameof(RamValue) => RamValue, nameof(RamText) => RamText, nameof(RamSub) => RamSub,
        nameof(GpuValue) => GpuValue, nameof(GpuText) => GpuText, nameof(GpuSub) => GpuSub,
        nameof(DiskValue) => DiskValue, nameof(DiskText) => DiskText,
        nameof(DiskSub) => DiskSub, nameof(DiskSpaceText) => DiskSpaceText,
        nameof(NetText) => NetText, nameof(NetSub) => NetSub,
        nameof(TempsText) => TempsText, nameof(FansText) => FansText,
        nameof(SensorHint) => SensorHint, nameof(HasSensorHint) => HasSensorHint,
        nameof(FpsText) => FpsText, nameof(HasFps) => HasFps,
        nameof(UptimeText) => UptimeText, _ => null
    };

    private void NotifyChanged()
    {
        foreach (var name in ChangeOnly)
        {
            var v = Read(name);
            // Boxed doubles compare with double.Equals, which treats NaN as equal to NaN, so a
            // gauge that stays unknown is not raised each tick.
            if (!_last.TryGetValue(name, out var prev) || !Equals(prev, v))
            { _last[name] = v; OnPropertyChanged(name); }
        }
    }

    private void Apply()
    {
        var s = _session;
        // Copying each session series into a new list gives bindings a fresh instance each tick.
        _hist[0] = s.Cpu.ToList(); _hist[1] = s.Ram.ToList(); _hist[2] = s.Gpu.ToList();
        _hist[3] = s.Disk.ToList(); _hist[4] = s.Net.ToList();
        var newCpu = (S?.TopByCpu ?? Array.Empty<ProcessUsage>()).Select(p => new MonitorProcRow(p.Name, MonitorFormat.Percent(p.CpuPercent))).ToList();
        var newRam = (S?.TopByRam ?? Array.Empty<ProcessUsage>()).Select(p => new MonitorProcRow(p.Name, MonitorFormat.Bytes((double)p.WorkingSetBytes))).ToList();
        // Rows are compared with MonitorProcRow's own equality, and both lists are replaced
        // together when either one differs.
        if (!newCpu.SequenceEqual(_topCpu) || !newRam.SequenceEqual(_topRam))
        { _topCpu = newCpu; _topRam = newRam; OnPropertyChanged(nameof(TopCpu)); OnPropertyChanged(nameof(TopRam)); }
        // Core values are compared with an array copy from the previous raise, so an unchanged
        // core list raises nothing.
        if (!CoreValues.SequenceEqual(_lastCores))
        { _lastCores = CoreValues.ToArray(); OnPropertyChanged(nameof(CoreValues)); }
        // Histories are raised unconditionally on every applied tick, unlike the values that
        // NotifyChanged filters.
        OnPropertyChanged(nameof(CpuHistory)); OnPropertyChanged(nameof(RamHistory));
        OnPropertyChanged(nameof(GpuHistory)); OnPropertyChanged(nameof(DiskHistory));
        OnPropertyChanged(nameof(NetHistory));
        NotifyChanged();
        RefreshDriveRows();
    }

    /// <summary>Preview: load the histories and snapshot with given values.</summary>
    public void ApplyPreview(SystemSnapshot snapshot,
        IReadOnlyList<double> cpu, IReadOnlyList<double> ram, IReadOnlyList<double> gpu,
        IReadOnlyList<double> disk, IReadOnlyList<double> net)
    {
        _session.Cpu.Clear(); foreach (var v in cpu) _session.Cpu.Add(v);
        _session.Ram.Clear(); foreach (var v in ram) _session.Ram.Add(v);
        _session.Gpu.Clear(); foreach (var v in gpu) _session.Gpu.Add(v);
        _session.Disk.Clear(); foreach (var v in disk) _session.Disk.Add(v);
        _session.Net.Clear(); foreach (var v in net) _session.Net.Add(v);
        // After the session holds the given data, Apply runs the same steps as a live tick.
        _session.SetLatestForPreview(snapshot);
        Apply();
    }

    public void ApplyPreviewSensors(SensorReadings readings)
    {
        _readings = readings;
        // Only the sensor-derived text is refreshed; histories and snapshot stay as they were.
        NotifyChanged();
    }

    public void Dispose()
    {
        // The timer is stopped before the session is disposed, so no tick reaches a disposed
        // session.
        _timer?.Stop();
        _session.Dispose();
    }
}
