using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace BeldaLin.Core.Performance;

/// <summary>
/// Frame times without PresentMon: a real-time ETW session on the DXGI and D3D9 providers, whose
/// Present start events of the game's PIDs become present timestamps (ms since the session
/// started). Needs administrator rights, as every ETW provider session does.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealEtwFrameTimeSource : IFrameTimeSource
{
    public const string SessionName = "BeldaLin-FrameTimes";

    /// <summary>Microsoft-Windows-DXGI: Present start (42) and PresentMultiplaneOverlay start (55).</summary>
    private static readonly Guid DxgiProvider = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    /// <summary>Microsoft-Windows-D3D9: Present start (1).</summary>
    private static readonly Guid D3D9Provider = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    private const int DxgiPresentStart = 42, DxgiPresentMpoStart = 55, D3D9PresentStart = 1;

    // The session lock is never taken on the event thread, so disposing the session while the
    // callback waits for the frame lock cannot deadlock.
    private readonly object _lock = new();
    private readonly object _framesLock = new();
    private readonly List<double> _timestamps = new();
    private volatile IReadOnlySet<int> _pids = new HashSet<int>();
    private TraceEventSession? _session;

    public bool IsAvailable { get; private set; } = true;
    public string? ErrorMessage { get; private set; }
    public CaptureStatus Status { get; private set; }

    public void Start(IReadOnlySet<int> targetPids)
    {
        lock (_lock)
        {
            StopSession();
            lock (_framesLock) _timestamps.Clear();
            _pids = targetPids.ToHashSet();
            IsAvailable = true;
            ErrorMessage = null;
            if (TraceEventSession.IsElevated() != true)
            {
                Fail(CaptureStatus.NeedsElevation, "Needs administrator rights to read present events (ETW).");
                return;
            }
            try
            {
                var session = new TraceEventSession(SessionName) { StopOnDispose = true };
                _session = session;
                var options = new TraceEventProviderOptions { ProcessIDFilter = targetPids.ToList() };
                session.EnableProvider(DxgiProvider, TraceEventLevel.Informational, ulong.MaxValue, options);
                session.EnableProvider(D3D9Provider, TraceEventLevel.Informational, ulong.MaxValue, options);
                session.Source.AllEvents += OnEvent;
                // Process blocks until the session is disposed.
                new Thread(() => { try { session.Source.Process(); } catch { } })
                    { IsBackground = true, Name = "ETW present events" }.Start();
                Status = CaptureStatus.Recording;
            }
            catch (Exception ex)
            {
                StopSession();
                Fail(ex is UnauthorizedAccessException ? CaptureStatus.NeedsElevation : CaptureStatus.SessionFailed,
                    $"ETW session failed: {ex.Message}");
            }
        }
    }

    private void Fail(CaptureStatus status, string message)
    {
        IsAvailable = false;
        Status = status;
        ErrorMessage = message;
    }

    private void OnEvent(TraceEvent e)
    {
        int id = (int)e.ID;
        bool present = e.ProviderGuid == DxgiProvider ? id is DxgiPresentStart or DxgiPresentMpoStart
            : e.ProviderGuid == D3D9Provider && id == D3D9PresentStart;
        if (!present || !_pids.Contains(e.ProcessID)) return;
        lock (_framesLock) _timestamps.Add(e.TimeStampRelativeMSec);
    }

    public void Stop()
    {
        lock (_lock)
        {
            StopSession();
            if (Status == CaptureStatus.Recording) Status = CaptureStatus.NotStarted;
        }
    }

    public IReadOnlyList<double> Drain()
    {
        lock (_framesLock)
        {
            var drained = _timestamps.ToArray();
            _timestamps.Clear();
            return drained;
        }
    }

    public void Dispose() => Stop();

    private void StopSession()
    {
        try { _session?.Dispose(); } catch { }
        _session = null;
    }
}
