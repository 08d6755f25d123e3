// Stand-in for the host program's own services and its module loading, which the example host and the
// tests compose: a console and daily-file logger, JSON config files, an in-memory alarm system, a
// critical-operation registry, security and audit, localisation and the event aggregator.
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Models;
using SDM.UI.Foundation.Localization;

namespace SDM.Hosting
{
    /// <summary>宿主的组装与模块加载。</summary>
    public static class StandInHost
    {
        /// <summary>注册宿主服务（可再由 <paramref name="configure"/> 调整）并放入容器。</summary>
        public static ServiceProviderContainerExtension Compose(Action<IServiceCollection>? configure = null)
        {
            var services = new ServiceCollection()
                .AddSingleton<ILogService, ConsoleFileLogService>()
                .AddSingleton<ICfgFile, JsonCfgFile>()
                .AddSingleton<IAlarmSystem, InMemoryAlarmSystem>()
                .AddSingleton<ICriticalOperationRegistry, CriticalOperationRegistry>()
                .AddSingleton<ISecurityService>(new SecurityService("System.Diagnose"))
                .AddSingleton<ISecurityAuditService, LoggingSecurityAuditService>()
                .AddSingleton<ILocalizationService, LocalizationService>()
                .AddSingleton<IEventAggregator, EventAggregator>();
            configure?.Invoke(services);
            var container = new ServiceProviderContainerExtension();
            container.Populate(services);
            return container;
        }

        /// <summary>加载模块：RegisterTypes，再 OnInitialized。</summary>
        public static void Load(IModule module, ServiceProviderContainerExtension container)
        {
            try
            {
                module.RegisterTypes(container);
            }
            catch (FileNotFoundException ex) when (!OperatingSystem.IsWindows() && ex.FileName?.StartsWith("PresentationFramework", StringComparison.Ordinal) == true)
            {
                // Every service is registered before the view's navigation registration reaches WPF.
                Console.WriteLine("The diagnostic view is not registered: WPF runs only on Windows.");
            }

            module.OnInitialized(container);
        }
    }
}

namespace SDM.Core.Abstractions
{
    /// <summary>写控制台，并按天追加到 {数据根}/Logs/yyyyMMdd.log。</summary>
    public sealed class ConsoleFileLogService : ILogService
    {
        private readonly string _logsDirectory = Path.Combine(StorageRootDefaults.Resolve(null), "Logs");
        private readonly object _gate = new();

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message, Exception? exception = null)
            => Write("ERROR", exception is null ? message : message + Environment.NewLine + exception);

        private void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (_gate)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(_logsDirectory);
                File.AppendAllText(Path.Combine(_logsDirectory, $"{DateTime.Today:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
    }

    /// <summary>内存报警系统：同编号的活动报警被更新，清除即标记清除时间；历史按发生时间倒序。</summary>
    public sealed class InMemoryAlarmSystem : IAlarmSystem
    {
        private readonly List<Alarm> _alarms = new();

        public void Raise(AlarmRaiseRequest request)
        {
            lock (_alarms)
            {
                var now = DateTime.Now;
                var alarm = _alarms.LastOrDefault(a => a.AlarmId == request.AlarmId && !a.IsCleared);
                if (alarm is null)
                {
                    alarm = new Alarm { AlarmId = request.AlarmId, OccurredTime = now };
                    _alarms.Add(alarm);
                }

                alarm.Category = request.Category;
                alarm.Level = request.Level;
                alarm.SourceInfo = request.Source;
                alarm.MessageInfo = request.Message;
                alarm.UpdatedTime = now;
            }
        }

        public void Clear(string alarmId)
        {
            lock (_alarms)
            {
                foreach (var alarm in _alarms.Where(a => a.AlarmId == alarmId && !a.IsCleared))
                {
                    alarm.ClearedTime = alarm.UpdatedTime = DateTime.Now;
                }
            }
        }

        public IReadOnlyList<Alarm> GetHistory(DateTime start, DateTime end, int maxCount)
        {
            lock (_alarms)
            {
                return _alarms.Where(a => a.OccurredTime >= start && a.OccurredTime <= end)
                    .OrderByDescending(a => a.OccurredTime)
                    .Take(maxCount)
                    .ToList();
            }
        }
    }

    /// <summary>登记进行中的临界操作；本宿主没有静默期，TryEnter 总是准入。</summary>
    public sealed class CriticalOperationRegistry : ICriticalOperationRegistry
    {
        private readonly ConcurrentDictionary<object, string> _inProgress = new();

        /// <summary>进行中的操作。</summary>
        public IReadOnlyCollection<string> InProgress => _inProgress.Values.ToArray();

        public IDisposable Enter(string operation, string? detail)
        {
            var lease = new Lease(this);
            _inProgress[lease] = $"{operation}: {detail}";
            return lease;
        }

        public IDisposable? TryEnter(string operation, string? detail) => Enter(operation, detail);

        private sealed class Lease(CriticalOperationRegistry registry) : IDisposable
        {
            public void Dispose() => registry._inProgress.TryRemove(this, out _);
        }
    }

    /// <summary>只授予给定权限。</summary>
    public sealed class SecurityService(params string[] grantedPermissions) : ISecurityService
    {
        public bool HasPermission(string permission) => grantedPermissions.Contains(permission);
    }

    /// <summary>把审计记录写入日志。</summary>
    public sealed class LoggingSecurityAuditService(ILogService logger) : ISecurityAuditService
    {
        public void Record(string operation, bool succeeded, string? detail)
            => logger.Info($"[Audit] {operation} {(succeeded ? "succeeded" : "failed")}: {detail}");
    }
}

namespace SDM.Core.Cfg
{
    /// <summary>从配置根目录顶层读取 JSON 配置；文件不存在时返回默认值。</summary>
    public sealed class JsonCfgFile : ICfgFile
    {
        public T Load<T>(string fileName, CfgScope scope) where T : new()
        {
            // Both scopes are the app's own files at the top of the config root.
            var path = Path.Combine(CfgPathDefaults.Resolve(null), fileName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
        }
    }
}
