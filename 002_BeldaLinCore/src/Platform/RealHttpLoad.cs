using System.Diagnostics;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IHttpLoad over HttpClient: streams the body and throws it away, stopping at the end of the
/// body or when the time is up, whichever comes first.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealHttpLoad : IHttpLoad
{
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Reaching the time limit is a success; a network error is a failure with the bytes read so
    /// far. The caller's cancellation throws.
    /// </summary>
    public async Task<HttpLoadResult> DownloadAsync(string url, TimeSpan maxDuration, CancellationToken cancellationToken)
    {
        using var timeUp = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeUp.CancelAfter(maxDuration);
        var watch = Stopwatch.StartNew();
        long bytes = 0;
        try
        {
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeUp.Token)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var body = await response.Content.ReadAsStreamAsync(timeUp.Token).ConfigureAwait(false);
            var buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, timeUp.Token).ConfigureAwait(false)) > 0)
                bytes += read;
            return new HttpLoadResult(bytes, watch.Elapsed, true);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new HttpLoadResult(bytes, watch.Elapsed, true);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return new HttpLoadResult(bytes, watch.Elapsed, false, ex.Message);
        }
    }
}
