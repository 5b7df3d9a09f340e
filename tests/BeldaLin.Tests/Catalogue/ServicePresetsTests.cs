/*
 * Checks the service preset catalogue, where each tier's name set holds the milder tiers' sets
 * plus names of its own. A never-touch list also matches a service name carrying a per-user suffix
 * and gives a reason. The safe-services and known-apps catalogues are loaded to show they parse
 * and answer lookups.
 */
using BeldaLin.Core.Catalogue;
using BeldaLin.Core.Models;
using Xunit;

namespace BeldaLin.Tests.Catalogue;

public class ServicePresetsTests
{
    [Fact]
    public void A_service_preset_selects_its_tier_and_the_milder_ones()
    {
        var presets = ServicePresetsCatalogue.Default;

        var safe = presets.NamesFor(ServicePreset.Safe);
        var balanced = presets.NamesFor(ServicePreset.Balanced);
        var extreme = presets.NamesFor(ServicePreset.Extreme);

        Assert.Contains("sysmain", safe);
        Assert.DoesNotContain("wuauserv", safe);
        // Balanced adds to Safe, and Extreme adds to Balanced. Spooler first appears at Extreme.
        Assert.True(balanced.IsSupersetOf(safe) && balanced.Contains("wuauserv"));
        Assert.True(extreme.IsSupersetOf(balanced) && extreme.Contains("Spooler") && !balanced.Contains("Spooler"));
        // The lookup by "SysMain" finds the Safe-tier entry whose set lists "sysmain".
        Assert.Equal(ServicePreset.Safe, presets.Lookup("SysMain")?.Tier);
    }

    [Fact]
    public void The_never_list_holds_per_user_instances_too_and_the_shipped_files_load()
    {
        // The suffixed per-user name still matches, and a non-empty reason comes with it.
        Assert.True(ServicePresetsCatalogue.Default.IsNever("Audiosrv_1a2b", out var reason));
        Assert.False(string.IsNullOrEmpty(reason));
        Assert.False(ServicePresetsCatalogue.Default.IsNever("SysMain"));
        Assert.True(new SafeServicesCatalogue().TryGetReason("SysMain", out _));
        var oneDrive = new RunningProcess(10, 1, "OneDrive.exe", @"C:\Apps\OneDrive.exe", null, 50, 5, 0, "Microsoft Corporation", "OneDrive");
        // A process with this name, path and company falls in the "Close" bucket.
        Assert.Equal("Close", new KnownAppsCatalogue().Lookup(oneDrive)?.Bucket);
    }
}
