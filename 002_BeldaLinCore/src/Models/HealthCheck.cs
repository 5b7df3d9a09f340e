/*
 * Immutable result of one named check, with optional fix identifier and category.
 */
namespace BeldaLin.Core.Models;

public record HealthCheck(
    string Name,
    string Status,
    string CurrentValue,
    string Explanation,
    bool CanFix,
    string? FixId = null,
    string Category = "Windows");
