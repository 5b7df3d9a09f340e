using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IHttpFetcher over HttpClient. The whole download, headers and body, must finish within the
/// caller's timeout and stay within its byte limit; otherwise, or on a status other than success,
/// it throws.
/// </summary>
public sealed class RealHttpFetcher : IHttpFetcher
{
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<string> GetStringAsync(Uri url, int maxBytes, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > maxBytes)
                throw new InvalidDataException($"The answer from {url.Host} is larger than {maxBytes} bytes.");

            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
            {
                if (body.Length + read > maxBytes)
                    throw new InvalidDataException($"The answer from {url.Host} is larger than {maxBytes} bytes.");
                body.Write(buffer, 0, read);
            }
            return System.Text.Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            throw new TimeoutException($"No full answer from {url.Host} within {timeout.TotalSeconds:0} s.");
        }
    }
}
