/*
 * Defines an immutable six-string record with value-based equality and deconstruction.
 */
namespace BeldaLin.Core.Companion.Drivers;

public sealed record DriverRow(string Category, string Name, string Brand, string Version, string Date, string LinkUrl);
