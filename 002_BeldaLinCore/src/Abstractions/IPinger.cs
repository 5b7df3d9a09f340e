namespace BeldaLin.Core.Abstractions;

/// <summary>
/// One ICMP echo.
/// </summary>
public interface IPinger
{
    Task<PingResult> PingAsync(string host, int timeoutMs, CancellationToken cancellationToken);
}
