// Stand-in for the host SDK's core contracts (SDM.Core.*, SDM.Equipment.*): only the members this
// plug-in calls. The host that ships the real ones is not here and no registry serves it.
using SDM.Core.Enums;
using SDM.Core.Models;

namespace SDM.Core.Abstractions
{
    /// <summary>日志服务。</summary>
    public interface ILogService
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception? exception = null);
    }

    /// <summary>报警系统。</summary>
    public interface IAlarmSystem
    {
        void Raise(AlarmRaiseRequest request);
        void Clear(string alarmId);
        IReadOnlyList<Alarm> GetHistory(DateTime start, DateTime end, int maxCount);
    }

    /// <summary>存储路径服务。</summary>
    public interface IStoragePathService
    {
        string GetCfgRootPath();
        string GetJsonFilePath(params string[] segments);
        string GetDirectoryPath(params string[] segments);
        string GetDataRootPath();
        string GetDataPath(params string[] segments);
        string GetStatePath(params string[] segments);
        string GetApplicationStatePath(params string[] segments);
        string GetHistoryPath(params string[] segments);
        string GetLogsPath(params string[] segments);
        string GetBackupPath(params string[] segments);
    }

    /// <summary>数据盘水位。</summary>
    public interface IStorageHealthService
    {
        StorageHealthLevel Level { get; }
        long FreeBytes { get; }
        void CheckOnce();
    }

    /// <summary>水位达到 Critical 及以上时执行的紧急清理。</summary>
    public interface IStorageEmergencyCleanupHandler
    {
        void Cleanup(StorageHealthLevel level);
    }

    /// <summary>临界操作登记表：登记进行中的操作，返回的租约释放时注销。</summary>
    public interface ICriticalOperationRegistry
    {
        IDisposable Enter(string operation, string? detail);
        IDisposable? TryEnter(string operation, string? detail);
    }

    /// <summary>权限判定。</summary>
    public interface ISecurityService
    {
        bool HasPermission(string permission);
    }

    /// <summary>安全审计记录。</summary>
    public interface ISecurityAuditService
    {
        void Record(string operation, bool succeeded, string? detail);
    }
}

namespace SDM.Core.Enums
{
    public enum AlarmLevel { Info, Warning, Error, Critical, Fatal }

    [Flags]
    public enum AlarmState { Active = 1, Acknowledged = 2 }

    public enum StorageHealthLevel { Healthy, Warning, Critical, Exhausted }
}

namespace SDM.Core.Models
{
    public sealed record AlarmSource(string PluginId, string SourceType, string SourceKey);

    public sealed record AlarmMessage(string Key, string DefaultText);

    /// <summary>报警上报请求。</summary>
    public sealed class AlarmRaiseRequest
    {
        public string AlarmId { get; init; } = string.Empty;
        public string? Category { get; init; }
        public AlarmLevel Level { get; init; }
        public AlarmSource? Source { get; init; }
        public AlarmMessage? Message { get; init; }
    }

    /// <summary>一条报警记录。</summary>
    public sealed class Alarm
    {
        public string AlarmId { get; set; } = string.Empty;
        public string? Category { get; set; }
        public AlarmLevel Level { get; set; }
        public AlarmState State { get; set; } = AlarmState.Active;
        public AlarmMessage? MessageInfo { get; set; }
        public AlarmSource? SourceInfo { get; set; }
        public DateTime OccurredTime { get; set; }
        public DateTime UpdatedTime { get; set; }
        public DateTime? ClearedTime { get; set; }
        public bool IsCleared => ClearedTime is not null;
    }
}

namespace SDM.Core.Events
{
    /// <summary>数据盘水位变化事件。</summary>
    public sealed record StorageHealthLevelChangedEvent(StorageHealthLevel Level);
}

namespace SDM.Core.Security
{
    /// <summary>标记按权限执行的命令方法；CanExecute 为同类中判定可执行的方法名。</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PermissionCommandAttribute(string permission) : Attribute
    {
        public string Permission { get; } = permission;
        public string? CanExecute { get; set; }
    }
}

namespace SDM.Equipment.Operation
{
    /// <summary>设备操作模式，Config 最高。</summary>
    public enum OperationMode { Run, Debug, Config }
}
