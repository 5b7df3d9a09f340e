/*
 * Sends one ICMP echo per call and turns the outcome into a PingResult. A success carries the
 * round-trip time. A failure carries zero time and a reason.
 */
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IPinger over System.Net.NetworkInformation.Ping (ICMP echo).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealPinger : IPinger
{
    /// <summary>A lost or refused echo is a failed result; only cancellation throws.</summary>
    public async Task<PingResult> PingAsync(string host, int timeoutMs, CancellationToken cancellationToken)
    {
        // Each call creates its own Ping and disposes it on return.
        using var ping = new Ping();
        try
        {
            var reply = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(timeoutMs),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // Any status other than Success, such as TimedOut, becomes a failed result whose
            // reason is the status name.
            return reply.Status == IPStatus.Success
                ? new PingResult(true, reply.RoundtripTime)
                : new PingResult(false, 0, reply.Status.ToString());
        }
        catch (PingException ex)
        {
            // The inner exception usually holds the underlying cause, so its message is preferred
            // as the reason.
            return new PingResult(false, 0, ex.InnerException?.Message ?? ex.Message);
        }
    }
}
