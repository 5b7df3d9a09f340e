namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The process paging aggressively to disk (page faults/sec) from one
/// sampler pass. Optional companion to <see cref="TopProcess"/>.
/// </summary>
public readonly record struct TopPager(string Name, double FaultsPerSec);
