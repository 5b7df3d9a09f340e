namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Downloads a small text file within a size and time limit; throws when it can't.
/// </summary>
public interface IHttpFetcher
{
    Task<string> GetStringAsync(Uri url, int maxBytes, TimeSpan timeout);
}
