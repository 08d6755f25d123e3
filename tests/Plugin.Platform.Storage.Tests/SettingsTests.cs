/*
 * One test checks the storage settings page's descriptor and its localised labels. It then feeds
 * out-of-range options to PostSaveAction and checks the values it writes back.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Plugin.Platform.Storage.Services;
using SDM.Equipment.Operation;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Settings;

namespace Plugin.Platform.Storage.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsPage_IsListedWithLocalisedLabelsAndNormalizesAfterSave()
    {
        using var host = new ModuleHost();
        var page = host.Get<CompositeAppMemberDescriptor>();

        Assert.Equal((typeof(StorageOptions), "Composite.System.General", 40, OperationMode.Config),
            (page.OptionsType, page.CompositeId, page.Order, page.MinMode));
        Assert.Equal("存储", Loc.T(page.TitleKey, "?"));
        // Every public property of StorageOptions needs a Display attribute with both Name and
        // GroupName; otherwise the null-forgiving access throws inside the assertion.
        Assert.All(typeof(StorageOptions).GetProperties(), p =>
        {
            var display = p.GetCustomAttribute<DisplayAttribute>()!;
            Assert.NotEqual("?", Loc.T(display.Name!, "?"));
            Assert.NotEqual("?", Loc.T(display.GroupName!, "?"));
        });

        var options = new StorageOptions
        {
            DiskWarningFreePercent = 20, DiskCriticalFreePercent = 25, DiskExhaustedFreePercent = 30,
            DiskCheckIntervalMinutes = 0, SnapshotIntervalHours = -1, SnapshotRetentionCount = 0
        };
        page.PostSaveAction(options);
        // Traced: warning 20 is kept, critical 25 (not below 20) becomes 10, exhausted 30 becomes
        // 5, check interval 0 becomes 5, snapshot interval -1 becomes 24, and retention 0 becomes
        // 30.
        Assert.Equal((20, 10, 5, 5, 24, 30),
            (options.DiskWarningFreePercent, options.DiskCriticalFreePercent, options.DiskExhaustedFreePercent,
             options.DiskCheckIntervalMinutes, options.SnapshotIntervalHours, options.SnapshotRetentionCount));

        var outOfRange = new StorageOptions { DiskWarningFreePercent = 95, DiskCriticalFreePercent = 0 };
        // Warning 95 becomes 20 and critical 0 becomes 10, while exhausted, left at its default,
        // ends up as 5.
        page.PostSaveAction(outOfRange);
        Assert.Equal((20, 10, 5), (outOfRange.DiskWarningFreePercent, outOfRange.DiskCriticalFreePercent, outOfRange.DiskExhaustedFreePercent));
    }
}
