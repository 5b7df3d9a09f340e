/*
 * Measures how much latency to an internet host rises while the line is saturated by a download,
 * then grades the result and diagnoses it. RunTestAsync runs three stages in order: a baseline
 * stage that pings the default gateway and a fixed internet address together, a loaded stage where
 * a background loop pings the internet address while an HTTP download runs, and a scoring stage.
 * The static helpers ComputePingStats, CalculateJitter, CalculateGrade and DetermineDiagnosis do
 * that scoring and keep no state. Game activity is polled before, between and after the stages,
 * and a detected game turns the run into a Blocked result rather than partial figures.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;

namespace BeldaLin.Core.Checks;

/// <summary>
/// A computed summary of latency tests (baselines and loaded response).
/// </summary>
public record PingStats(
    int TotalPings,
    int SuccessfulPings,
    double PacketLossPercent,
    double AverageRttMs,
    double JitterMs);

/// <summary>
/// Tracks real-time network testing status and percent progress.
/// </summary>
public record NetworkTestProgress(string PhaseText, int PercentComplete);

/// <summary>
/// The final, immutable result of a network bufferbloat test.
/// </summary>
public record NetworkTestResult(
    bool IsBlocked,
    string? BlockedReason,
    string? GatewayAddress,
    PingStats GatewayBaseline,
    PingStats InternetBaseline,
    PingStats InternetLoaded,
    double AddedLatencyMs,
    NetworkGrade Grade,
    string Diagnosis,
    long BytesDownloaded,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Builds the result returned on every early exit: zero stats and bytes, grade F, and the
    /// reason repeated as the diagnosis, so callers must check IsBlocked before trusting Grade.
    /// </summary>
    public static NetworkTestResult Blocked(string reason) => new(
        true,
        reason,
        null,
        new PingStats(0, 0, 0, 0, 0),
        new PingStats(0, 0, 0, 0, 0),
        new PingStats(0, 0, 0, 0, 0),
        0,
        NetworkGrade.F,
        reason,
        0,
        TimeSpan.Zero);
}

/// <summary>
/// A full-session network bufferbloat tester that safely blocks when gaming is active.
/// Computes baseline latency, then runs ~20 seconds of simultaneous 100 MB download
/// while measuring latency under load to evaluate bufferbloat and connection quality.
/// </summary>
public class NetworkTester
{
    /// <summary>
    /// The byte count in the query string is what the progress text calls ~100 MB; the transfer is
    /// also capped by the load duration.
    /// </summary>
    public const string CloudflareSpeedUrl = "https://speed.cloudflare.com/__down?bytes=100000000";
    /// <summary>
    /// The same host is used for the baseline and loaded pings, so subtracting their averages is
    /// meaningful.
    /// </summary>
    public const string InternetTarget = "1.1.1.1";

    /// <summary>
    /// Not injectable, so every run does exactly 30 baseline rounds, and the progress math divides
    /// by it.
    /// </summary>
    public const int BaselinePingCount = 30;
    public const int BaselineIntervalMs = 200;
    public const int LoadedPingIntervalMs = 100;
    public static readonly TimeSpan MaxLoadDuration = TimeSpan.FromSeconds(20);

    private readonly IPinger _pinger;
    private readonly IHttpLoad _httpLoad;
    private readonly IGatewayFinder _gatewayFinder;
    private readonly IGameActivity _gameActivity;

    /// <summary>
    /// Copies that may differ from the constants; a value of 0 or less skips the baseline wait, and
    /// for loaded pings swaps the wait for Task.Yield.
    /// </summary>
    private readonly int _baselineIntervalMs;
    private readonly int _loadedPingIntervalMs;
    private readonly TimeSpan _maxLoadDuration;

    public NetworkTester(
        IPinger pinger,
        IHttpLoad httpLoad,
        IGatewayFinder gatewayFinder,
        IGameActivity gameActivity,
        int baselineIntervalMs = BaselineIntervalMs,
        int loadedPingIntervalMs = LoadedPingIntervalMs,
        TimeSpan? maxLoadDuration = null)
    {
        _pinger = pinger ?? throw new ArgumentNullException(nameof(pinger));
        _httpLoad = httpLoad ?? throw new ArgumentNullException(nameof(httpLoad));
        _gatewayFinder = gatewayFinder ?? throw new ArgumentNullException(nameof(gatewayFinder));
        _gameActivity = gameActivity ?? throw new ArgumentNullException(nameof(gameActivity));

        _baselineIntervalMs = baselineIntervalMs;
        _loadedPingIntervalMs = loadedPingIntervalMs;
        // Null falls back to the 20 second default; none of the timing values are range-checked.
        _maxLoadDuration = maxLoadDuration ?? MaxLoadDuration;
    }

    /// <summary>
    /// Runs the full network bufferbloat test asynchronously.
    /// Calculates baselines, runs concurrent speed-test/ping, and computes latency delta + grade.
    /// </summary>
    public async Task<NetworkTestResult> RunTestAsync(
        IProgress<NetworkTestProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any traffic, so no ping or download is sent while a game is reported.
        if (_gameActivity.IsGameOrGameModeActive)
        {
            return NetworkTestResult.Blocked("Network test is blocked while gaming or Game Mode is active.");
        }

        // 1. Find local gateway address
        string? gateway = _gatewayFinder.GetDefaultGatewayAddress();

        // 2. Ping Baseline Phase (30 pings, progress up to 45%)
        var gatewayRtts = new List<long>();
        // Losses are counted separately because ComputePingStats derives the total as successes
        // plus losses.
        int gatewayLost = 0;

        var internetRtts = new List<long>();
        int internetLost = 0;

        for (int i = 0; i < BaselinePingCount; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (_gameActivity.IsGameOrGameModeActive)
            {
                return NetworkTestResult.Blocked("Stopped: a game started");
            }

            int currentPingIndex = i + 1;
            // The baseline fills 0–45%; the cast truncates, so round 1 reports 1 (1.5) and round
            // 30 reports 45.
            int percentBase = (int)((currentPingIndex / (double)BaselinePingCount) * 45);
            progress?.Report(new NetworkTestProgress($"Testing baseline latency ({currentPingIndex}/{BaselinePingCount})...", percentBase));

            // Pings run in parallel inside the interval
            var gatewayTask = string.IsNullOrEmpty(gateway)
                ? null
                : _pinger.PingAsync(gateway, timeoutMs: 1000, cancellationToken: cancellationToken);
            // Started before the gateway ping is awaited so both probes overlap; with no gateway
            // the list stays empty and gatewayStats is all zero, which DetermineDiagnosis reads as
            // a clean local link.
            var internetTask = _pinger.PingAsync(InternetTarget, timeoutMs: 1000, cancellationToken: cancellationToken);

            if (gatewayTask is not null)
            {
                var res = await gatewayTask;
                if (res.Success) gatewayRtts.Add(res.RoundTripTimeMs);
                else gatewayLost++;
            }

            var internetRes = await internetTask;
            if (internetRes.Success) internetRtts.Add(internetRes.RoundTripTimeMs);
            else internetLost++;

            // Rechecked after the awaits, since each round can spend up to the 1000 ms timeout
            // waiting.
            if (_gameActivity.IsGameOrGameModeActive)
            {
                return NetworkTestResult.Blocked("Stopped: a game started");
            }

            // No wait follows the last round; cancellation during Task.Delay throws out of
            // RunTestAsync instead of returning a Blocked result.
            if (i < BaselinePingCount - 1 && _baselineIntervalMs > 0)
            {
                await Task.Delay(_baselineIntervalMs, cancellationToken);
            }
        }

        if (_gameActivity.IsGameOrGameModeActive)
        {
            return NetworkTestResult.Blocked("Stopped: a game started");
        }

        var gatewayStats = ComputePingStats(gatewayRtts, gatewayLost);
        var internetBaselineStats = ComputePingStats(internetRtts, internetLost);

        // 3. Latency Under Load Test
        progress?.Report(new NetworkTestProgress("Testing network latency under load (Cloudflare)...", 50));

        var loadedRtts = new List<long>();
        int loadedLost = 0;
        bool gameStartedDuringLoad = false;

        // Linked so the ping loop can cancel the download when a game starts, while caller
        // cancellation still reaches both the download and the loop.
        using var loadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Started before the ping loop, whose while condition runs only as long as this task is
        // unfinished.
        var downloadTask = _httpLoad.DownloadAsync(CloudflareSpeedUrl, _maxLoadDuration, loadCts.Token);

        // The loop writes loadedRtts, loadedLost and gameStartedDuringLoad; the main path reads
        // them only after awaiting this task in the finally block.
        var pingLoopTask = Task.Run(async () =>
        {
            int step = 0;
            while (!downloadTask.IsCompleted && !loadCts.Token.IsCancellationRequested)
            {
                if (_gameActivity.IsGameOrGameModeActive)
                {
                    gameStartedDuringLoad = true;
                    loadCts.Cancel();
                    break;
                }

                step++;
                // Loaded progress runs 52, 54, … and stops at 95 from step 23 on (23 × 2 = 46,
                // capped at 45), leaving 100 for analysis.
                int currentPercent = 50 + Math.Min(45, step * 2);
                progress?.Report(new NetworkTestProgress("Downloading ~100 MB and measuring bufferbloat...", currentPercent));

                try
                {
                    // Cancellation during the ping ends the loop quietly rather than counting a
                    // loss.
                    var res = await _pinger.PingAsync(InternetTarget, 800, loadCts.Token);
                    if (res.Success)
                    {
                        loadedRtts.Add(res.RoundTripTimeMs);
                    }
                    else
                    {
                        loadedLost++;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (_gameActivity.IsGameOrGameModeActive)
                {
                    gameStartedDuringLoad = true;
                    loadCts.Cancel();
                    break;
                }

                if (_loadedPingIntervalMs > 0)
                {
                    try
                    {
                        await Task.Delay(_loadedPingIntervalMs, loadCts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
                else
                {
                    // With no interval, Task.Yield still gives up the thread between pings.
                    await Task.Yield();
                }
            }
        }, loadCts.Token);

        HttpLoadResult loadResult;
        try
        {
            // The filter lets a caller's own cancellation propagate, while one caused by a game
            // becomes a Blocked result.
            loadResult = await downloadTask;
        }
        catch (OperationCanceledException) when (gameStartedDuringLoad || _gameActivity.IsGameOrGameModeActive)
        {
            return NetworkTestResult.Blocked("Stopped: a game started");
        }
        finally
        {
            // Cancelling here stops the loop whether the download succeeded, failed or threw;
            // awaiting it guarantees the shared lists are no longer written when they are read
            // below, and the catch also absorbs the cancellation Task.Run reports when its token
            // fires.
            loadCts.Cancel();
            try { await pingLoopTask; } catch { /* Suppress ping task loop errors */ }
        }

        // The download can return normally even after the loop cancelled it, so the flag is
        // checked again.
        if (gameStartedDuringLoad || _gameActivity.IsGameOrGameModeActive)
        {
            return NetworkTestResult.Blocked("Stopped: a game started");
        }

        // A refused or failed download put no load on the line, so there is nothing to grade.
        if (!loadResult.Success)
        {
            // An ErrorMessage of "timeout" gives "Stopped: the test download failed (timeout)";
            // without one the text ends in a full stop.
            return NetworkTestResult.Blocked("Stopped: the test download failed" + (loadResult.ErrorMessage is { } error ? $" ({error})" : "."));
        }

        progress?.Report(new NetworkTestProgress("Analyzing network results...", 100));

        var loadedStats = ComputePingStats(loadedRtts, loadedLost);
        // Zero means the download finished before any loaded ping completed.
        if (loadedStats.TotalPings == 0)
        {
            return NetworkTestResult.Blocked("Latency under load could not be measured.");
        }

        // Clamped at zero when the line is faster under load; a baseline of 20 ms and a loaded 45
        // ms give 25 ms added.
        double addedLatencyMs = Math.Max(0, loadedStats.AverageRttMs - internetBaselineStats.AverageRttMs);
        // The worse loss of the two internet stages drives the grade, so a lossy baseline alone
        // can fail the run.
        double lossPercent = Math.Max(internetBaselineStats.PacketLossPercent, loadedStats.PacketLossPercent);

        var grade = CalculateGrade(addedLatencyMs, lossPercent);
        string diagnosis = DetermineDiagnosis(
            gatewayStats.AverageRttMs,
            gatewayStats.JitterMs,
            gatewayStats.PacketLossPercent,
            addedLatencyMs,
            lossPercent,
            internetBaselineStats.AverageRttMs,
            grade);

        return new NetworkTestResult(
            false,
            null,
            gateway,
            gatewayStats,
            internetBaselineStats,
            loadedStats,
            addedLatencyMs,
            grade,
            diagnosis,
            loadResult.BytesDownloaded,
            loadResult.Elapsed);
    }

    /// <summary>
    /// Computes ping statistics (average RTT, jitter, and packet loss).
    /// </summary>
    public static PingStats ComputePingStats(IReadOnlyList<long> successfulRtts, int lostCount)
    {
        // Total covers lost pings too, so the loss share is relative to all attempts.
        int total = successfulRtts.Count + lostCount;
        if (total == 0) return new PingStats(0, 0, 0, 0, 0);

        // Twenty-seven successes and 3 losses give 30 total and 10% loss; if none succeeded the
        // average is 0 alongside 100% loss.
        double lossPercent = ((double)lostCount / total) * 100;
        double avgRtt = successfulRtts.Count > 0 ? successfulRtts.Average() : 0;
        double jitter = CalculateJitter(successfulRtts);

        return new PingStats(total, successfulRtts.Count, lossPercent, avgRtt, jitter);
    }

    /// <summary>
    /// Calculates average jitter as the mean absolute difference between consecutive ping times.
    /// </summary>
    public static double CalculateJitter(IReadOnlyList<long> rtts)
    {
        // RTTs must be in arrival order; [10, 14, 12] gives (4 + 2) / 2 = 3 ms jitter.
        if (rtts.Count < 2) return 0;

        double totalDifference = 0;
        for (int i = 0; i < rtts.Count - 1; i++)
        {
            totalDifference += Math.Abs(rtts[i + 1] - rtts[i]);
        }

        return totalDifference / (rtts.Count - 1);
    }

    /// <summary>
    /// Calculates network grade based on added latency (under load) and packet loss.
    /// - A: ≤ 5 ms, < 3% loss
    /// - B: 6 to 15 ms, < 3% loss
    /// - C: 16 to 30 ms, < 3% loss
    /// - D: 31 to 60 ms, < 3% loss
    /// - F: > 60 ms or loss >= 3%
    /// </summary>
    public static NetworkGrade CalculateGrade(double addedLatencyMs, double lossPercent)
    {
        // Loss is tested first, so 3% loss fails the run even with no added latency.
        if (lossPercent >= 3.0)
        {
            return NetworkGrade.F;
        }

        // Upper bounds are inclusive and contiguous doubles, so 5.5 ms lands in B and exactly 60.0
        // ms in D.
        if (addedLatencyMs <= 5.0) return NetworkGrade.A;
        if (addedLatencyMs <= 15.0) return NetworkGrade.B;
        if (addedLatencyMs <= 30.0) return NetworkGrade.C;
        if (addedLatencyMs <= 60.0) return NetworkGrade.D;
        return NetworkGrade.F;
    }

    /// <summary>
    /// Determines a custom diagnosis based on combinations of gateway stability and bufferbloat details.
    /// </summary>
    public static string DetermineDiagnosis(
        double gatewayAvgRtt,
        double gatewayJitter,
        double gatewayLoss,
        double addedLatency,
        double lossPercent,
        double baselineInternetAvgRtt,
        NetworkGrade grade)
    {
        // A single lost gateway ping out of 30 is enough to flag the local link.
        bool localLinkHasIssues = gatewayAvgRtt > 10.0 || gatewayJitter > 5.0 || gatewayLoss > 0.0;
        // A slow baseline over 60 ms also counts, even when load adds nothing.
        bool bufferbloatHasIssues = addedLatency > 30.0 ||
                                   lossPercent >= 3.0 ||
                                   baselineInternetAvgRtt > 60.0 ||
                                   grade == NetworkGrade.D || grade == NetworkGrade.F;

        // The local-link message wins, so a flaky Wi-Fi link hides any bufferbloat finding.
        if (localLinkHasIssues)
        {
            return "High local latency or jitter. The issue is with your PC/Wi-Fi link. Consider switching to an Ethernet cable.";
        }
        else if (bufferbloatHasIssues)
        {
            return "Gateway link is clean, but bufferbloat or latency is high under load. The issue is with your connection/ISP.";
        }
        else
        {
            return "Your local link and internet connection are healthy for gaming.";
        }
    }
}
