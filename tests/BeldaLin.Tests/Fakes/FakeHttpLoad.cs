using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>A download that runs for <see cref="Duration"/>; <see cref="Running"/> is true meanwhile.</summary>
public sealed class FakeHttpLoad : IHttpLoad
{
    public TimeSpan Duration { get; set; } = TimeSpan.FromMilliseconds(50);
    public long Bytes { get; set; } = 5 << 20;
    /// <summary>When set, the download fails with this message, as RealHttpLoad reports a refused one.</summary>
    public string? Error { get; set; }
    public volatile bool Running;
    public async Task<HttpLoadResult> DownloadAsync(string url, TimeSpan maxDuration, CancellationToken cancellationToken)
    {
        Running = true;
        try { await Task.Delay(Duration, cancellationToken); }
        finally { Running = false; }
        return new HttpLoadResult(Bytes, Duration, Error == null, Error);
    }
}
