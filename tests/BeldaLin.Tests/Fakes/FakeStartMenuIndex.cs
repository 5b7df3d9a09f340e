/*
 * GetShortcuts returns the live Entries list itself, so entries added later show up.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeStartMenuIndex : IStartMenuIndex
{
    public List<StartMenuEntry> Entries { get; } = new();
    public IReadOnlyList<StartMenuEntry> GetShortcuts() => Entries;
}
