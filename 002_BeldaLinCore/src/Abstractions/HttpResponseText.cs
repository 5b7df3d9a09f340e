/*
 * Immutable pairing of a status code with body text; the error message defaults to null when
 * omitted.
 */
namespace BeldaLin.Core.Abstractions;

public record HttpResponseText(int StatusCode, string Body, string? ErrorMessage = null);
