/*
 * Registers the storage plugin's services, settings page, diagnostic-package view and workspace
 * task with the host, and supplies the runtime participant that starts and stops storage upkeep.
 * RegisterTypes fills a Microsoft DI ServiceCollection, copies it into the Prism container with
 * Populate, and only then adds Prism navigation. Each concrete singleton is followed by an
 * AddSingletonAlias call for its interface, so code depending on either type can resolve it.
 * OnInitialized runs after registration to register localization resources and log completion.
 * StorageRuntimeParticipant ties DiskGuardService and SnapshotService to the host lifecycle
 * through StartAsync and StopAsync.
 */
using CommunityToolkit.Mvvm.Messaging;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Localization;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Diagnostics;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Navigation;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Plugin.Platform.Storage.Services;
using Plugin.Platform.Storage.ViewModels;
using SDM.UI.Foundation.Settings;
using SDM.Plugin.SDK.Uplink;

namespace Plugin.Platform.Storage
{
    [AutoRegister]
    public class StorageModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // The null-conditional call means a container that returns no localization service
            // simply skips resource registration; otherwise this assembly's resources are
            // registered under the name "Storage".
            containerProvider.Resolve<SDM.UI.Foundation.Localization.ILocalizationService>()
                ?.RegisterResourceProviders("Storage", typeof(StorageModule).Assembly);
            containerProvider.Resolve<ILogService>().Info("存储服务初始化完成");
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 插件本版依赖 Microsoft DI 扩展方法；先写入单一 IServiceCollection，再迁移到
            // Prism 能识别的容器注册表，避免混用两套容器 API。
            var services = new ServiceCollection();

            services.AddSingleton<DefaultDiagnosticPackageService>();
            services.AddSingletonAlias<IDiagnosticPackageService, DefaultDiagnosticPackageService>();

            services.AddSingleton<DefaultStoragePathService>();
            services.AddSingletonAlias<IStoragePathService, DefaultStoragePathService>();
            services.AddSingleton<DiskGuardService>();
            services.AddSingletonAlias<IStorageHealthService, DiskGuardService>();
            services.AddSingleton<FileParameterChangeUploader>();
            services.AddSingletonAlias<IParameterChangeUploader, FileParameterChangeUploader>();
            // SnapshotService has no interface alias, so StorageRuntimeParticipant takes it by its
            // concrete type.
            services.AddSingleton<SnapshotService>();
            // ConfigureManual must run before Populate, because registrations added to the
            // collection after it is copied would never reach the Prism container.
            ConfigureManual(services);

            ((IContainerExtension)containerRegistry).Populate(services);

            // Navigation is registered directly on Prism after Populate, so the view model it
            // names is already resolvable.
            ConfigurePrism(containerRegistry);
        }

        private void ConfigureManual(IServiceCollection services)
        {
            services.AddSingleton<StorageRuntimeParticipant>();
            services.AddSingletonAlias<IBravaniaRuntimeParticipant, StorageRuntimeParticipant>();
            // Adds StorageOptions as a settings member in the "Composite.System.General" group at
            // order 40, editable only from OperationMode.Config, with Normalize run on the options
            // after each save.
            services.RegisterCompositeAppMember<StorageOptions>(
                "Composite.System.General",
                "Storage.SettingsTitle",
                order: 40,
                // 存储策略属于系统级别策略，不随实验员切换而改变，配置参数中修改生效
                restartWithApplication: true,
                minMode: global::SDM.Equipment.Operation.OperationMode.Config,
                postSaveAction: static options => options.Normalize());

            // The factory passes IEventAggregator twice: the required one becomes the base class's
            // event aggregator and the optional one becomes the toastService used for toasts.
            services.AddSingleton<DiagnosticPackageViewModel>(ctx =>
                new DiagnosticPackageViewModel(
                    ctx.GetRequiredService<IDiagnosticPackageService>(),
                    ctx.GetRequiredService<ILogService>(),
                    ctx.GetRequiredService<IEventAggregator>(),
                    ctx.GetService<IEventAggregator>(),
                    ctx.GetRequiredService<ISecurityService>(),
                    ctx.GetService<ISecurityAuditService>(),
                    ctx.GetService<Prism.Dialogs.IDialogService>()));

            // 诊断包是系统维护任务，放到 Device 工作区的 System 分类下。
            services.AddSingleton(new WorkspaceTaskDefinition
            {
                TaskId = "Device.System",
                WorkspaceId = "Workspace.Device",
                ViewId = "Storage.DiagnosticPackage",
                DefaultIntent = "Debug",
                TextKey = "Equipment.MaintenanceCategory.System",
                Icon = "User",
                Order = 120,
                ShowInWorkspaceTaskBar = true
            });
        }

        private void ConfigurePrism(IContainerRegistry containerRegistry)
        {
            // The key "Storage.DiagnosticPackage" matches the ViewId of the workspace task above,
            // which is how that task reaches this view.
            containerRegistry.RegisterForNavigation<Views.DiagnosticPackageView, DiagnosticPackageViewModel>(
                "Storage.DiagnosticPackage");
        }
    }

    /// <summary>
    /// 存储服务的运行时参与点：生命周期时序由 IBravaniaRuntimeParticipant 承担。
    /// </summary>
    internal sealed class StorageRuntimeParticipant : IBravaniaRuntimeParticipant
    {
        /// <summary>
        /// Held as the interface, but StartAsync and StopAsync cast it to DiskGuardService, so the
        /// IStorageHealthService registration must resolve to DiskGuardService (set above); any
        /// other implementation would throw InvalidCastException.
        /// </summary>
        private readonly IStorageHealthService _diskGuard;
        private readonly SnapshotService _snapshotService;
        private readonly ILogService _logger;

        public StorageRuntimeParticipant(
            IStorageHealthService storageHealthService,
            SnapshotService snapshotService,
            ILogService logger)
        {
            _diskGuard = storageHealthService;
            _snapshotService = snapshotService;
            _logger = logger;
            // Marked Critical, with "Plugin.Platform.Storage" as its identifier.
            Descriptor = new RuntimeParticipantDescriptor(
                "Plugin.Platform.Storage",
                "存储服务",
                RuntimeCriticality.Critical);
        }

        public RuntimeParticipantDescriptor Descriptor { get; }

        /// <summary>
        /// No work happens here or in OnApplicationReadyAsync; all storage upkeep begins in
        /// StartAsync.
        /// </summary>
        public Task InitializeAsync(CancellationToken ct) => Task.CompletedTask;

        /// <summary>
        /// Starts the disk guard first, then scheduled snapshots; the cancellation token is not
        /// observed.
        /// </summary>
        public Task StartAsync(CancellationToken ct)
        {
            ((DiskGuardService)_diskGuard).Start();
            _snapshotService.StartScheduled();
            _logger.Info("存储治理已启动（DiskGuard + 自动快照）");
            return Task.CompletedTask;
        }

        public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

        /// <summary>
        /// Stops in the same order as StartAsync.
        /// </summary>
        public Task StopAsync(CancellationToken ct)
        {
            ((DiskGuardService)_diskGuard).Stop();
            _snapshotService.Stop();
            return Task.CompletedTask;
        }
    }
}
