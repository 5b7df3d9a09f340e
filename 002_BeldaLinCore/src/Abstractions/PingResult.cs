using System;

namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Result of a single ICMP ping attempt.
/// </summary>
public record PingResult(Boolean Success, Int64 RoundTripTimeMs, String? ErrorMessage = null);
