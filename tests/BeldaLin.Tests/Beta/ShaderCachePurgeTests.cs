/*
 * Checks that the shader cache purge service notices a GPU driver version change and measures the
 * reclaimable bytes. It then deletes files under shader cache folders, counts a locked one as
 * failed, and records the new driver afterwards. Files live in a fake filesystem rooted at the
 * real local application data path.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Beta;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Beta;

public class ShaderCachePurgeTests
{
    [Fact]
    public void After_a_driver_change_the_purge_removes_only_shader_cache_files_and_records_the_new_driver()
    {
        // Created when missing: on Linux the service finds no LocalApplicationData without $HOME/.local/share.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        // Builds paths under the local application data folder so they land where the service
        // looks.
        string At(params string[] parts) => Path.Combine(parts.Prepend(local).ToArray());
        // The in-use file is marked locked, so the purge must count it as failed rather than
        // removed.
        var files = new FakeCleanerFileSystem { Locked = { At("NVIDIA", "DXCache", "in-use.bin") } };
        files.Add(At("D3DSCache", "a.bin"), 100);
        files.Add(At("NVIDIA", "DXCache", "b.bin"), 200);
        files.Add(At("NVIDIA", "DXCache", "in-use.bin"), 50);
        files.Add(At("NVIDIA", "settings.json"), 10);
        files.Add(At("D3DSCacheOld", "c.bin"), 20);
        var drivers = new FakeGpuDriverQuery { Drivers = { new GpuDriverInfo("GPU", "1.0") } };
        // Built as BetaLabServices builds it.
        var shader = new ShaderCachePurgeService(drivers, new FakeAppDataStore(), files, new FakeLogSink());
        // The first query sees no change at version 1.0. Once the version becomes 2.0 it reports
        // one.
        Assert.False(shader.IsDriverChanged());
        drivers.Drivers[0] = new GpuDriverInfo("GPU", "2.0");
        Assert.True(shader.IsDriverChanged());
        // 350 = a.bin 100 + b.bin 200 + in-use.bin 50. settings.json and the D3DSCacheOld file are
        // not counted.
        Assert.Equal(350, shader.GetReclaimableBytes());

        // 300 bytes freed from two deleted files, plus one failure for the locked file.
        Assert.Equal(new ShaderPurgeResult(300, 2, 1), shader.Purge());

        Assert.Equal(new[] { At("NVIDIA", "DXCache", "in-use.bin"), At("NVIDIA", "settings.json"), At("D3DSCacheOld", "c.bin") },
            files.Files.Select(f => f.FullPath));
        // Purging stores 2.0 as the known driver, so the change flag clears.
        Assert.False(shader.IsDriverChanged());
    }
}
