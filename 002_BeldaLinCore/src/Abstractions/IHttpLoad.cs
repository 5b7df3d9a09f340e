namespace BeldaLin.Core.Abstractions;

/// <summary>
/// A timed download that loads the link.
/// </summary>
public interface IHttpLoad
{
    Task<HttpLoadResult> DownloadAsync(string url, TimeSpan maxDuration, CancellationToken cancellationToken);
}
