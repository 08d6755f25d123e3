// Stand-in for the host's plug-in SDK (SDM.Plugin.SDK.*): only the members this plug-in calls.
using Microsoft.Extensions.DependencyInjection;
using SDM.Plugin.SDK.Diagnostics;

namespace SDM.Plugin.SDK
{
    /// <summary>参与宿主运行时生命周期的服务。</summary>
    public interface IBravaniaRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }
        Task InitializeAsync(CancellationToken ct);
        Task StartAsync(CancellationToken ct);
        Task OnApplicationReadyAsync(CancellationToken ct);
        Task StopAsync(CancellationToken ct);
    }

    public sealed record RuntimeParticipantDescriptor(string Id, string DisplayName, RuntimeCriticality Criticality);

    public enum RuntimeCriticality { Critical }
}

namespace SDM.Plugin.SDK.Diagnostics
{
    /// <summary>诊断包导出。</summary>
    public interface IDiagnosticPackageService
    {
        Task<DiagnosticPackageResult> CreateAsync(
            IProgress<DiagnosticPackageProgress>? progress = null,
            CancellationToken cancellationToken = default,
            BugReportContext? bugReportContext = null);
    }

    public sealed record DiagnosticPackageProgress(string StageKey, int Percent);

    public sealed record DiagnosticPackageResult(string ZipPath, long SizeBytes, int FileCount, IReadOnlyList<string> Warnings);

    public enum BugReportTrigger { Manual }

    /// <summary>问题报告随诊断包附带的上下文。</summary>
    public sealed class BugReportContext
    {
        public BugReportTrigger Trigger { get; init; }
        public string? ExceptionType { get; init; }
        public string? ExceptionMessage { get; init; }
        public string? ExceptionChain { get; init; }
        public string? StackTrace { get; init; }
        public string? UserNotes { get; init; }
    }
}

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>宿主自动发现的模块。</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }

    /// <summary>按自身类型注册的单例。</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute
    {
    }

    /// <summary>按 <typeparamref name="TService"/> 注册的单例。</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }

    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>把 <typeparamref name="TService"/> 指向已注册的 <typeparamref name="TImplementation"/> 单例（同一实例）。</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
    }
}

namespace SDM.Plugin.SDK.Navigation
{
    /// <summary>工作区任务：宿主工作区栏中的一项，导航到 ViewId。</summary>
    public sealed class WorkspaceTaskDefinition
    {
        public string TaskId { get; init; } = string.Empty;
        public string WorkspaceId { get; init; } = string.Empty;
        public string ViewId { get; init; } = string.Empty;
        public string? DefaultIntent { get; init; }
        public string? TextKey { get; init; }
        public string? Icon { get; init; }
        public int Order { get; init; }
        public bool ShowInWorkspaceTaskBar { get; init; }
    }
}

namespace SDM.Plugin.SDK.Uplink
{
    /// <summary>参数变更上报。</summary>
    public interface IParameterChangeUploader
    {
        Task UploadAsync(ParameterChangeRecord record, CancellationToken cancellationToken = default);
        Task UploadBatchAsync(IReadOnlyList<ParameterChangeRecord> records, CancellationToken cancellationToken = default);
    }

    /// <summary>一次参数变更。</summary>
    public sealed record ParameterChangeRecord(string Key, string? OldValue, string? NewValue, string? ChangedBy, DateTime ChangedAt);
}

namespace SDM.Plugin.SDK.BugReport
{
    /// <summary>宿主的问题报告窗口：此处只发出请求事件，由宿主处理。</summary>
    public static class BugReportUi
    {
        public static event Action? ManualRequested;

        public static void ShowManual() => ManualRequested?.Invoke();
    }
}
