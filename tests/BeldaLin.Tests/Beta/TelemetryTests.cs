/*
 * Drives the telemetry engine by hand with its timers off. Each Sample call takes one reading,
 * then advances both the wall clock and the monotonic clock by 250 ms. A frame time reported to
 * the engine and followed by a sample yields a forensic report through the ReportCreated event.
 * The static translator turns a window of samples into causes and a summary.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Beta;
using BeldaLin.Core.Protection;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Beta;

public class TelemetryTests
{
    private readonly FakeSystemCounters _counters = new();
    private readonly FakePinger _pinger = new();
    private readonly FakeClock _clock = new();
    private readonly FakeMonotonicClock _mono = new();
    private readonly TelemetryEngineService _engine;

    public TelemetryTests()
    {
        // Exclusions come from a protection policy with no names in it.
        var policy = new ProtectionPolicy(Array.Empty<string>(), 1000, 0);
        // The process sampler always reports the same top process, and that name is what the disk
        // cause quotes in the summary.
        _engine = new TelemetryEngineService(_counters, new FakeProcessCpuSampler { Top = new TopProcess("SearchIndexer", 3) },
            _pinger, new FakePowerSensor(), _clock, _mono, TelemetryExclusions.FromPolicy(policy), useTimers: false);
    }

    /// <summary>
    /// Both clocks move by the same step, so wall time and monotonic time stay in line across
    /// samples.
    /// </summary>
    private void Sample(int count)
    {
        for (int i = 0; i < count; i++)
        {
            _engine.SampleOnce();
            _clock.Advance(TimeSpan.FromMilliseconds(250));
            _mono.Seconds += 0.25;
        }
    }

    [Fact]
    public void A_hitch_in_the_ring_buffer_is_translated_into_its_causes()
    {
        var reports = new List<ForensicReport>();
        _engine.ReportCreated += (_, r) => reports.Add(r);
        _pinger.Reply = _ => new PingResult(false, 0, "timed out");
        _engine.Start();
        // Four quiet samples go into the buffer before anything heavy happens.
        Sample(4);

        // A heavy counter reading combined with timed-out pings gives a disk cause, then a network
        // cause.
        _counters.Reading = new SystemCounterReading(40, 20000, 97, 4, 100);
        // The 120 ms frame is the hitch. The report is only asserted after the sample that
        // follows.
        _engine.ReportFrameTime(120);
        Sample(1);

        var report = Assert.Single(reports);
        Assert.Equal(120, report.HitchFrameMs);
        Assert.Equal(new[] { ForensicCauseKind.Disk, ForensicCauseKind.Network }, report.Causes.Select(c => c.Kind));
        Assert.Contains("background disk activity (SearchIndexer) and lost network packets", report.Summary);
    }

    [Fact]
    public void A_second_hitch_within_the_cooldown_waits_for_the_hotkey()
    {
        var reports = new List<ForensicReport>();
        _engine.ReportCreated += (_, r) => reports.Add(r);
        _engine.Start();
        _engine.ReportFrameTime(80);
        Sample(1);
        // A second hitch right after the first gets no report of its own, yet AnalyzeLastHitch
        // still returns it on demand.
        _engine.ReportFrameTime(95);
        Sample(1);

        Assert.Single(reports);
        Assert.Equal(95, _engine.AnalyzeLastHitch()!.HitchFrameMs);
    }

    [Fact]
    public void A_quiet_window_gives_no_cause_and_the_steady_ping()
    {
        var quiet = new TelemetrySample { PingMs = 18, MaxCoreCpu = 50 };
        // Two quiet samples with pings of 18 and 22 give no cause. The summary quotes 20 ms, which
        // is their mean.
        var report = ForensicTranslator.Translate(new[] { quiet, quiet with { PingMs = 22 } }, new DateTime(2026, 1, 1, 20, 14, 12));

        Assert.Empty(report.Causes);
        Assert.Equal("Stutter at 20:14:12 — no clear background cause found (disk, memory, CPU and network looked normal). " +
                     "It may come from the game itself or the GPU. Network was stable at 20 ms.", report.Summary);
    }
}
