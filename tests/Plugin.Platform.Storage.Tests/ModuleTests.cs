/*
 * One test loads the module and checks its registrations, the workspace task, the localised title
 * and the start-up log. It then starts the runtime participant, waits for the disk guard's first
 * check, and stops the participant.
 */
using Plugin.Platform.Storage.Services;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Diagnostics;
using SDM.Plugin.SDK.Navigation;
using SDM.Plugin.SDK.Uplink;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Storage.Tests;

public class ModuleTests
{
    [Fact]
    public async Task Module_RegistersEachServiceOnceAndItsParticipantStartsAndStops()
    {
        using var host = new ModuleHost();

        // Assert.Same requires the concrete type and its interface to resolve to one shared
        // instance rather than two separate ones.
        Assert.Same(host.Get<DefaultDiagnosticPackageService>(), host.Get<IDiagnosticPackageService>());
        Assert.Same(host.Get<DefaultStoragePathService>(), host.Get<IStoragePathService>());
        Assert.Same(host.Get<DiskGuardService>(), host.Get<IStorageHealthService>());
        Assert.Same(host.Get<FileParameterChangeUploader>(), host.Get<IParameterChangeUploader>());
        Assert.Same(host.Get<StorageRuntimeParticipant>(), host.Get<IBravaniaRuntimeParticipant>());
        Assert.NotNull(host.Get<SnapshotService>());
        Assert.Equal("Storage.DiagnosticPackage", host.Get<WorkspaceTaskDefinition>().ViewId);
        // OnInitialized registered the module's resources and logged.
        Assert.Equal("存储", Loc.T("Storage.SettingsTitle", "?"));
        Assert.Contains("存储服务初始化完成", host.LogText());

        var participant = host.Get<IBravaniaRuntimeParticipant>();
        await participant.StartAsync(default);
        // The disk guard's first check runs at once on its timer.
        var guard = host.Get<IStorageHealthService>();
        // Polls at most 100 times, 50 ms apart (about five seconds), until the first check sets
        // FreeBytes.
        for (var i = 0; i < 100 && guard.FreeBytes == 0; i++)
        {
            await Task.Delay(50);
        }

        await participant.StopAsync(default);
        Assert.True(guard.FreeBytes > 0);
        Assert.Contains("存储治理已启动", host.LogText());
    }
}
