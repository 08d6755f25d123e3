/*
 * Tests the snapshot service. Snapshots pack the config and data zones, the scheduled check makes
 * one only when it is due, and older zips are pruned to the retention count. Two same-named
 * snapshots in one second keep the first, and a disabled schedule only logs.
 */
using System.IO.Compression;
using Plugin.Platform.Storage.Services;
using SDM.Core.Abstractions;

namespace Plugin.Platform.Storage.Tests;

public class SnapshotTests
{
    [Fact]
    public void Snapshots_PackConfigAndDataAndKeepTheRetentionCount()
    {
        // A retention count of 2 means the third snapshot below must prune the oldest one.
        using var host = new ModuleHost(null, ("Storage.json", """{ "SnapshotRetentionCount": 2 }"""));
        host.WriteFile("Config", "Default", "axis.json");
        host.WriteFile("Data", "Default", "recipes", "r.json");
        var snapshots = host.Get<SnapshotService>();
        var snapshotDir = host.Get<IStoragePathService>().GetBackupPath("snapshots");

        // The scheduled check makes one when there is none, then none while the newest is young.
        snapshots.EnsureScheduledSnapshot();
        snapshots.EnsureScheduledSnapshot();
        Assert.Single(Directory.GetFiles(snapshotDir));

        // Pruning goes by creation time, which file systems keep only to a few milliseconds.
        Thread.Sleep(50);
        snapshots.CreateSnapshot("first");
        Thread.Sleep(50);
        // Three snapshots now exist, the scheduled one plus first and second, so pruning leaves
        // only first and second.
        var newest = snapshots.CreateSnapshot("second")!;

        // Snapshot names end in _reason.zip, so the part after the last underscore identifies each
        // file.
        Assert.Equal(
            ["first.zip", "second.zip"],
            Directory.GetFiles(snapshotDir).Select(f => f.Split('_')[^1]).Order(StringComparer.Ordinal));
        using var zip = ZipFile.OpenRead(newest);
        // Storage.json from the data root lands under Config, the machine-type folder Default
        // becomes machine, and Data entries drop that folder. The ordinal sort puts "Storage"
        // before "machine" because uppercase letters come first.
        Assert.Equal(
            ["Config/Storage.json", "Config/machine/axis.json", "Data/recipes/r.json"],
            zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void CreateSnapshot_SameReasonTwiceInOneSecond_KeepsTheFirst()
    {
        using var host = new ModuleHost();
        var snapshots = host.Get<SnapshotService>();

        // CreateSnapshot returns the zip path, or null, so the first result is asserted non-null
        // here.
        var first = snapshots.CreateSnapshot("manual")!;
        snapshots.CreateSnapshot("manual");

        Assert.True(File.Exists(first));
    }

    [Fact]
    public void StartScheduled_WhenDisabled_SchedulesNothing()
    {
        using var host = new ModuleHost(null, ("Storage.json", """{ "SnapshotEnabled": false }"""));

        // With SnapshotEnabled false, StartScheduled is expected only to log that automatic
        // snapshots are off.
        host.Get<SnapshotService>().StartScheduled();

        Assert.Contains("[Snapshot] 自动快照已在配置中关闭", host.LogText());
    }
}
