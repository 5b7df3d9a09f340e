/*
 * Tests CageCalculator, which picks logical processors for background work from a CPU topology and
 * gives them as a hex mask. It also tests the parser that turns a core list such as "8-11,14" into
 * a bit mask and rejects lists it cannot use.
 */
using BeldaLin.Core.Models;
using BeldaLin.Core.Scan;
using Xunit;

namespace BeldaLin.Tests.Scan;

public class CageCalculatorTests
{
    private static CpuTopology Ryzen16()
    {
        // 16 cores with SMT over two L3 groups (CCDs): core c owns logical processors 2c and 2c+1.
        var cores = Enumerable.Range(0, 16)
            .Select(c => new CoreInfo(c, new[] { 2 * c, 2 * c + 1 }, false, c < 8 ? 0 : 1)).ToList();
        // Each L3 group lists the 16 logical processors of its 8 cores and has 32 MiB.
        var l3 = new[]
        {
            new CacheGroup(0, Enumerable.Range(0, 16).ToList(), 32 << 20),
            new CacheGroup(1, Enumerable.Range(16, 16).ToList(), 32 << 20),
        };
        return new CpuTopology("AMD Ryzen 9", "AMD", 16, 32, cores, l3);
    }

    [Fact]
    public void Cages_background_work_on_the_last_two_cores_of_the_last_L3_group()
    {
        var cage = CageCalculator.Compute(Ryzen16());

        Assert.True(cage.Enabled);
        // Cores 14 and 15 own logical processors 28–31, and setting bits 28–31 gives 0xF0000000.
        Assert.Equal(new[] { 28, 29, 30, 31 }, cage.LogicalProcessors);
        Assert.Equal("0xF0000000", cage.MaskHex);
    }

    [Fact]
    public void Refuses_to_cage_a_small_cpu_and_an_unparsable_core_list()
    {
        // With only 4 cores and no L3 groups, the cage is not enabled.
        var small = new CpuTopology("Quad", "AMD", 4, 8,
            Enumerable.Range(0, 4).Select(c => new CoreInfo(c, new[] { 2 * c, 2 * c + 1 }, false, 0)).ToList(),
            Array.Empty<CacheGroup>());

        Assert.False(CageCalculator.Compute(small).Enabled);
        Assert.True(CageCalculator.TryParseCores("8-11,14", 16, out var mask));
        // 8-11 sets 0xF00 and 14 sets 0x4000, which together give 0x4F00.
        Assert.Equal(0x4F00UL, mask);
        // A descending range fails, and so does core 16 when only 0–15 exist.
        Assert.False(CageCalculator.TryParseCores("15-8", 16, out _));
        Assert.False(CageCalculator.TryParseCores("16", 16, out _));
    }
}
