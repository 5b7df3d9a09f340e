/*
 * Serves GET and POST alike from one dictionary keyed by exact URL and logs every call. Because
 * the tests can edit Responses directly, they can simulate going offline and coming back within
 * one test.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Answers by exact URL; any other URL gets status 0 (no answer), as when offline.</summary>
public sealed class FakeHttpText : IHttpText
{
    /// <summary>
    /// Keys compare ordinally, so a URL that differs only in case gets no answer.
    /// </summary>
    public Dictionary<string, HttpResponseText> Responses { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Every call is logged, answered or not, with the posted body or null for a GET.
    /// </summary>
    public List<(string Url, string? Json)> Requests { get; } = new();

    /// <summary>
    /// A later reply for the same URL replaces the earlier one.
    /// </summary>
    public void Reply(string url, string body, int status = 200) => Responses[url] = new HttpResponseText(status, body);

    private Task<HttpResponseText> Answer(string url, string? json)
    {
        Requests.Add((url, json));
        // Unanswered URLs get status 0, an empty body and the text "offline".
        return Task.FromResult(Responses.TryGetValue(url, out var r) ? r : new HttpResponseText(0, "", "offline"));
    }

    public Task<HttpResponseText> GetAsync(string url, Dictionary<string, string>? headers, CancellationToken cancellationToken)
        => Answer(url, null);

    /// <summary>
    /// Headers and the cancellation token are ignored; the lookup is by URL only.
    /// </summary>
    public Task<HttpResponseText> PostJsonAsync(string url, string json, Dictionary<string, string>? headers, CancellationToken cancellationToken)
        => Answer(url, json);
}
