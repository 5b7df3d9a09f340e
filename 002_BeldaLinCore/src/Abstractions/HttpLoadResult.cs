/*
 * Immutable result of a load: bytes downloaded, elapsed time, success flag, and error text, which
 * defaults to null.
 */
namespace BeldaLin.Core.Abstractions;

public record HttpLoadResult(
    long BytesDownloaded,
    TimeSpan Elapsed,
    bool Success,
    string? ErrorMessage = null);
