/*
 * Tests that RealPcPartsProvider turns WMI rows into display strings and makes no WMI query while
 * Game Mode is active.
 */
using BeldaLin.Core.Platform;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Platform;

public class RealPcPartsProviderTests
{
    [Fact]
    public async Task Reads_the_parts_from_wmi_and_waits_while_game_mode_is_on()
    {
        var wmi = new FakeWmiQuery();
        // The extra inner and trailing spaces are collapsed and trimmed in the result.
        wmi.Add("Win32_Processor", ("Name", "AMD Ryzen 7   7800X3D  "));
        // This controller with 0 adapter RAM is passed over in favour of the second one.
        wmi.Add("Win32_VideoController", ("Name", "Microsoft Basic Display Adapter"), ("AdapterRAM", 0u));
        wmi.Add("Win32_VideoController", ("Name", "GeForce RTX 4070"), ("AdapterRAM", 4293918720u));
        // Two modules of 16 GiB add up to "32 GB (2 × 16 GB)", followed by the clock speed.
        wmi.Add("Win32_PhysicalMemory", ("Capacity", 17179869184UL), ("ConfiguredClockSpeed", 6000u));
        wmi.Add("Win32_PhysicalMemory", ("Capacity", 17179869184UL), ("ConfiguredClockSpeed", 6000u));
        wmi.Add("Win32_BaseBoard", ("Manufacturer", "ASUS"), ("Product", "TUF B650"));
        // Size arrives as a string, and 1000202273280 bytes is shown as 1 TB.
        wmi.Add("Win32_DiskDrive", ("Model", "Fast NVMe"), ("Size", "1000202273280"));
        var gameMode = false;
        var provider = new RealPcPartsProvider(wmi, isGameModeActive: () => gameMode);

        var parts = await provider.GetPartsAsync();
        gameMode = true;
        // The scopes are cleared before the second call and are still empty after it, so the
        // deferred call touched no WMI.
        wmi.Scopes.Clear();
        var deferred = await provider.GetPartsAsync();

        Assert.Equal("AMD Ryzen 7 7800X3D", parts.Processor);
        Assert.Equal("GeForce RTX 4070", parts.GraphicsCard);
        Assert.Equal("32 GB (2 × 16 GB) · 6000 MHz", parts.Memory);
        Assert.Equal("ASUS TUF B650", parts.Motherboard);
        Assert.Equal("Fast NVMe (1 TB)", parts.Storage);
        Assert.Null(deferred.Processor);
        Assert.Empty(wmi.Scopes);
    }
}
