namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Text requests to the companion site. Status 0 means no answer came.
/// </summary>
public interface IHttpText
{
    Task<HttpResponseText> GetAsync(string url, Dictionary<string, string>? headers, CancellationToken cancellationToken);
    Task<HttpResponseText> PostJsonAsync(string url, string json, Dictionary<string, string>? headers, CancellationToken cancellationToken);
}
