namespace BeldaLin.Core.Abstractions;

/// <summary>A snapshot of an adapter's video memory: dedicated size, budget, current usage and available bytes.</summary>
public record VideoMemoryStatus(string AdapterName, ulong DedicatedVideoMemoryBytes, ulong BudgetBytes, ulong CurrentUsageBytes, ulong AvailableBytes);
