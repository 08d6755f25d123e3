/*
 * One test loads the module with free-space thresholds of 90, 89 and 88 percent in Storage.json.
 * It registers two cleanup handlers, the first of which throws, and a subscriber whose first
 * notice fails. It then runs CheckOnce twice and checks the level, the published events, the alarm
 * and the cleanups against the real drive's free share.
 */
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Events;

namespace Plugin.Platform.Storage.Tests;

public class DiskGuardTests
{
    [Fact]
    public void CheckOnce_AgainstThresholds_PublishesRaisesAlarmAndRunsEveryCleanupHandler()
    {
        var cleaned = new List<StorageHealthLevel>();
        using var host = new ModuleHost(
            services => services
                .AddSingleton<IStorageEmergencyCleanupHandler>(new CleanupHandler(_ => throw new IOException("busy")))
                .AddSingleton<IStorageEmergencyCleanupHandler>(new CleanupHandler(cleaned.Add)),
            ("Storage.json", """{ "DiskWarningFreePercent": 90, "DiskCriticalFreePercent": 89, "DiskExhaustedFreePercent": 88 }"""));
        var published = new List<StorageHealthLevel>();
        // The first notice fails as a broken subscriber's would; the next check notifies again.
        host.Get<IEventAggregator>().GetEvent<PubSubEvent<StorageHealthLevelChangedEvent>>().Subscribe(e =>
        {
            published.Add(e.Level);
            if (published.Count == 1) throw new InvalidOperationException("subscriber");
        });
        var guard = host.Get<IStorageHealthService>();
        // The drive holding the data root decides which set of asserts applies.
        var drive = new DriveInfo(Path.GetPathRoot(host.Root)!);

        guard.CheckOnce();
        guard.CheckOnce();

        var alarms = host.Get<IAlarmSystem>().GetHistory(DateTime.Now.AddHours(-1), DateTime.Now, 10);
        Assert.True(guard.FreeBytes > 0);
        // The warning threshold is capped at 90%, so a drive freer than that (such as the Linux build
        // machine's) stays Healthy; any drive at most 88% free is Exhausted.
        if (drive.TotalFreeSpace * 100.0 / drive.TotalSize > 90)
        {
            Assert.Equal(StorageHealthLevel.Healthy, guard.Level);
            Assert.Empty(published);
            Assert.Empty(alarms);
            Assert.Empty(cleaned);
            return;
        }

        Assert.Equal(StorageHealthLevel.Exhausted, guard.Level);
        // Two events are expected, one from each check, because the first notice threw.
        Assert.Equal([StorageHealthLevel.Exhausted, StorageHealthLevel.Exhausted], published);
        // Only one alarm and one cleanup are expected even though both checks found the drive
        // Exhausted.
        var alarm = Assert.Single(alarms);
        Assert.Equal(("STORAGE_DISK_LOW", AlarmLevel.Critical, false), (alarm.AlarmId, alarm.Level, alarm.IsCleared));
        Assert.Equal([StorageHealthLevel.Exhausted], cleaned);
    }

    /// <summary>
    /// Forwards the level to the delegate given by the test.
    /// </summary>
    private sealed class CleanupHandler(Action<StorageHealthLevel> cleanup) : IStorageEmergencyCleanupHandler
    {
        public void Cleanup(StorageHealthLevel level) => cleanup(level);
    }
}
