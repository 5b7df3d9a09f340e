namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Total and available physical memory.
/// </summary>
public interface IMemoryQuery
{
    MemoryStatus GetMemoryStatus();
}
