using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Beta;
using BeldaLin.Core.Beta.Platform;
using BeldaLin.Core.Cleaner;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Protection;

namespace BeldaLin.App.ViewModels.Beta
{
    /// <summary>
    /// The composition root for the Beta Lab's real OS wires. <see cref="CreateReal"/> builds every
    /// <see cref="BeldaLin.Core"/> beta service against its real Windows seam and the <b>active</b> protection
    /// policy — so each toggle's viewmodel is constructed already wired in <c>MainWindow</c>, leaving the page
    /// and the palette with no service references of their own ("composition hands the page its wired service
    /// objects"). The two <i>controlled</i> mutating seams — power (CoreAudio/PowerSetting/QuickBoost) and display
    /// (CCD/EDID) — are composition-injected and therefore absent here: their services are built lazily in
    /// <c>MainWindow</c> and passed to the Master Profile vm.
    /// </summary>
    public sealed class BetaLabServices : System.IDisposable
    {
        public required TelemetryEngineService Telemetry { get; init; }
        public required FocusLockService Focus { get; init; }
        public required BlackoutController Blackout { get; init; }
        public required LobbyPowerCoordinator Lobby { get; init; }
        public required MasterProfileService Master { get; init; }
        public required ShaderCachePurgeService Shader { get; init; }
        public required UsbTopologyAuditorService Usb { get; init; }
        public required IGpuDriverQuery GpuQuery { get; init; }
        public required IGameWindowFinder WindowFinder { get; init; }
        public required IAppDataStore Store { get; init; }
        /// <summary>
        /// Extra disposable outside the listed services; CreateReal puts the power sensor here
        /// because the telemetry service uses it but does not own its lifetime.
        /// </summary>
        public System.IDisposable? Owned { get; init; }

        public static BetaLabServices CreateReal(
            IAppDataStore store, ProtectionPolicy policy, IProcessLister processLister, IClock clock,
            IPowerControl powerControl, IPowerSettings powerSettings, IDisplayControl displayControl, ICleanerFileSystem cleanerFs,
            IPinger pinger, ILogSink log, IBlackoutOverlayHost overlayHost)
        {
            // One sensor and one monotonic clock are shared: the sensor by telemetry, the clock by
            // telemetry and lobby power.
            var sensor = new RealPowerSensor();
            var driverQuery = new RealGpuDriverQuery();
            var mono = new RealMonotonicClock();

            var telemetry = new TelemetryEngineService(
                new RealTelemetryCounters(), new RealProcessCpuSampler(), pinger, sensor, clock, mono,
                TelemetryExclusions.FromPolicy(policy), useTimers: true);

            var focus = new FocusLockService(
                new RealForegroundHook(), new RealFocusWindowApi(), processLister, policy, clock,
                System.Environment.ProcessId, log, sampleIntervalMs: 40, limiter: null);

            var blackout = new BlackoutController(new RealMonitorEnumerator(), overlayHost);
            var lobby = new LobbyPowerCoordinator(new RealGpuLoadReader(), powerControl, mono, useTimer: true);
            var master = new MasterProfileService(store, new RealMouseSettings(), displayControl, new RealAudioDefaults(), powerSettings);
            var shader = new ShaderCachePurgeService(driverQuery, store, cleanerFs, log);
            var usb = new UsbTopologyAuditorService(new RealUsbTopologyQuery(), log);

            return new BetaLabServices
            {
                Telemetry = telemetry,
                Focus = focus,
                Blackout = blackout,
                Lobby = lobby,
                Master = master,
                Shader = shader,
                Usb = usb,
                GpuQuery = driverQuery,
                WindowFinder = new RealGameWindowFinder(),
                Store = store,
                Owned = sensor,
            };
        }

        /// <summary>
        /// Order matters: polling services stop before the shared sensor in Owned is disposed, so
        /// nothing reads it afterwards.
        /// </summary>
        public void Dispose()
        {
            // Best-effort teardown: one failing service must not stop the others.
            try { Telemetry.Dispose(); } catch { }
            try { Focus.Dispose(); } catch { }
            try { Lobby.Dispose(); } catch { }
            // Blackout is disabled rather than disposed, so any overlays it shows are taken down
            // before exit.
            try { Blackout.Disable(); } catch { }
            try { Owned?.Dispose(); } catch { }
        }
    }
}
