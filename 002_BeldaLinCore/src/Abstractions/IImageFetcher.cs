namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Fetches the store's text answers that cover art and patch notes are read from.
/// </summary>
public interface IImageFetcher
{
    /// <summary>The response text, or null when there is none.</summary>
    Task<string?> FetchTextAsync(string url, CancellationToken cancellationToken);
}
