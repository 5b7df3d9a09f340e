using System.Collections.Generic;

namespace BeldaLin.Core.Companion;

/// <summary>Result of <see cref="CompanionClient.Providers"/>.</summary>
public record ProvidersApiResult(
    bool Ok,
    string Error,
    string Message,
    IReadOnlyList<string> Providers);

/// <summary>Result of <see cref="CompanionClient.HandshakeStart"/>.</summary>
public record HandshakeStartApiResult(
    bool Ok,
    string Error,
    string Message,
    string Session,
    string Confirm,
    IReadOnlyList<string> Providers);

/// <summary>Result of <see cref="CompanionClient.HandshakePoll"/>.</summary>
public record HandshakePollApiResult(
    bool Ok,
    string Error,
    string Message,
    bool Pending,
    bool Expired,
    string Token,
    string DisplayName);

/// <summary>Result of <see cref="CompanionClient.Sync"/>.</summary>
public record SyncApiResult(
    bool Ok,
    string Error,
    string Message,
    int Count,
    int HttpStatus,
    string? ColorTheme = null,
    string? FontId = null,
    long ThemeUpdatedAt = 0);

/// <summary>Result of <see cref="CompanionClient.Status"/>.</summary>
public record StatusApiResult(
    bool Ok,
    string Error,
    string Message,
    int Count,
    long LastSync,
    string? ColorTheme = null,
    string? FontId = null,
    long ThemeUpdatedAt = 0);
