/*
 * Watches free space on the drive that holds the data root. Start arms a timer that runs CheckOnce
 * immediately and then at the configured interval, and callers may also run CheckOnce directly.
 * Each check turns the free percentage into a health level. Only a change of level publishes a
 * StorageHealthLevelChangedEvent and raises or clears the STORAGE_DISK_LOW alarm, and a rise to
 * Critical or beyond also runs the registered emergency cleanup handlers. _gate guards the timer,
 * the disposed flag and the Level and FreeBytes values, while _checkGate serializes whole level
 * updates; a failed check is logged and retried on the next tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Core.Models;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Storage.Services;

/// <summary>
/// 数据盘空间守护服务：定时探测水位，发布水位事件、升级/降级报警，
/// 水位 ≥ Critical 时触发注册的 <see cref="IStorageEmergencyCleanupHandler"/>。
/// </summary>
[Singleton<IStorageHealthService>]
public sealed class DiskGuardService : IStorageHealthService, IDisposable
{
    private const string DiskAlarmId = "STORAGE_DISK_LOW";

    private readonly ILogService _logger;
    private readonly IStoragePathService _pathService;
    private readonly IAlarmSystem? _alarmService;
    private readonly IEventAggregator? _eventBus;
    /// <summary>
    /// Lazy, so handlers are resolved only when an escalation first needs them; when null,
    /// escalation runs no handlers.
    /// </summary>
    private readonly Lazy<IEnumerable<IStorageEmergencyCleanupHandler>>? _cleanupHandlers;
    private readonly StorageOptions _options;

    private readonly object _gate = new();
    private readonly object _checkGate = new();
    private Timer? _timer;
    /// <summary>
    /// Whether this service currently has the alarm raised, so returning to Healthy clears it only
    /// once; it is changed only during a level update.
    /// </summary>
    private bool _alarmActive;
    private bool _disposed;

    /// <inheritdoc />
    public StorageHealthLevel Level { get; private set; } = StorageHealthLevel.Healthy;

    /// <inheritdoc />
    public long FreeBytes { get; private set; }

    /// <summary>
    /// 构造函数。
    /// </summary>
    public DiskGuardService(
        ILogService logger,
        IStoragePathService pathService,
        ICfgFile cfgFile,
        IAlarmSystem? alarmService = null,
        IEventAggregator? eventBus = null,
        Lazy<IEnumerable<IStorageEmergencyCleanupHandler>>? cleanupHandlers = null)
    {
        _logger = logger;
        _pathService = pathService;
        _alarmService = alarmService;
        _eventBus = eventBus;
        _cleanupHandlers = cleanupHandlers;
        _options = cfgFile.Load<StorageOptions>("Storage.json", CfgScope.App);
        // Normalize runs before the thresholds and interval are first read by Start or CheckOnce.
        _options.Normalize();
    }

    /// <inheritdoc />
    public void Start()
    {
        lock (_gate)
        {
            // Start does nothing if the timer already exists or the service was disposed; a due
            // time of zero runs the first check right away on a pool thread.
            if (_disposed || _timer != null)
            {
                return;
            }

            var interval = TimeSpan.FromMinutes(_options.DiskCheckIntervalMinutes);
            _timer = new Timer(_ => CheckOnce(), null, TimeSpan.Zero, interval);
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        lock (_gate)
        {
            // Stop only drops the timer and leaves the service restartable, unlike Dispose; a
            // callback already running is not waited for.
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <inheritdoc />
    public void CheckOnce()
    {
        try
        {
            var dataRoot = _pathService.GetDataRootPath();
            // GetFullPath makes a relative data root absolute so that a drive root can be taken
            // from it; an empty root ends the check without changing any state.
            var root = Path.GetPathRoot(Path.GetFullPath(dataRoot));
            if (string.IsNullOrEmpty(root))
            {
                return;
            }

            var drive = new DriveInfo(root);
            if (!drive.IsReady)
            {
                _logger.Warn("[DiskGuard] 数据盘未就绪: " + root);
                return;
            }

            // Uses TotalFreeSpace, which ignores per-user quotas: 50 GB free of 500 GB gives 10.0.
            // A zero total size counts as 100 percent free.
            var freePercent = drive.TotalSize > 0
                ? drive.TotalFreeSpace * 100.0 / drive.TotalSize
                : 100.0;
            var newLevel = EvaluateLevel(freePercent);
            // Checks from the timer and from callers apply one at a time, so the alarm always
            // follows the last level set.
            lock (_checkGate)
            {
                ApplyLevel(newLevel, drive.TotalFreeSpace, freePercent, root);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("[DiskGuard] 水位巡检失败（已忽略，下个周期重试）: " + ex.Message);
        }
    }

    /// <summary>
    /// Tests from the most severe threshold down using &lt;=, so a value exactly on a threshold
    /// gets the worse level. With thresholds of 20, 10 and 5, 10.0 percent free is Critical and
    /// 10.1 percent is Warning.
    /// </summary>
    private StorageHealthLevel EvaluateLevel(double freePercent)
    {
        if (freePercent <= _options.DiskExhaustedFreePercent) return StorageHealthLevel.Exhausted;
        if (freePercent <= _options.DiskCriticalFreePercent) return StorageHealthLevel.Critical;
        if (freePercent <= _options.DiskWarningFreePercent) return StorageHealthLevel.Warning;
        return StorageHealthLevel.Healthy;
    }

    /// <summary>
    /// Level and FreeBytes are swapped together under _gate; FreeBytes is refreshed even when the
    /// level does not change.
    /// </summary>
    private void ApplyLevel(StorageHealthLevel newLevel, long freeBytes, double freePercent, string rootPath)
    {
        StorageHealthLevel old;
        lock (_gate)
        {
            old = Level;
            Level = newLevel;
            FreeBytes = freeBytes;
        }

        if (newLevel == old)
        {
            return; // 同级无需重复通知/清理（朴素判定，不做回滞）
        }

        var freeGb = freeBytes / 1024.0 / 1024 / 1024;
        _logger.Info($"[DiskGuard] 数据盘 {rootPath} 水位变化: {old} -> {newLevel}（剩余 {freeGb:F1} GB / {freePercent:F1}%）");

        try
        {
            // The event is published before the alarm is updated. If either throws, the level is
            // restored and the exception reaches CheckOnce, which logs it.
            _eventBus?.GetEvent<PubSubEvent<StorageHealthLevelChangedEvent>>()
                .Publish(new StorageHealthLevelChangedEvent(newLevel));

            UpdateAlarm(newLevel, freeGb, freePercent, rootPath);
        }
        catch
        {
            // The old level is put back so the next check notifies again.
            Level = old;
            throw;
        }

        // 升级到 ≥ Critical 时触发紧急清理处理器
        if (newLevel >= StorageHealthLevel.Critical && newLevel > old)
        {
            _logger.Warn($"[DiskGuard] 执行紧急清理（{newLevel}）");
            // Handlers run one after another on the checking thread while _checkGate is held. A
            // failing handler is logged and the rest still run. Falling from Exhausted to Critical
            // runs none, since the level did not rise.
            foreach (var handler in _cleanupHandlers?.Value ?? Array.Empty<IStorageEmergencyCleanupHandler>())
            {
                try
                {
                    handler.Cleanup(newLevel);
                }
                catch (Exception ex)
                {
                    _logger.Warn($"[DiskGuard] 紧急清理处理器 {handler.GetType().Name} 失败: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Maps Warning to an alarm of level Warning, Critical to Error, and any other non-Healthy
    /// level to Critical. Each level change re-raises the same alarm id with the new level and
    /// message.
    /// </summary>
    private void UpdateAlarm(StorageHealthLevel level, double freeGb, double freePercent, string rootPath)
    {
        if (_alarmService == null)
        {
            return;
        }

        if (level == StorageHealthLevel.Healthy)
        {
            if (_alarmActive)
            {
                _alarmService.Clear(DiskAlarmId);
                _alarmActive = false;
            }

            return;
        }

        var alarmLevel = level switch
        {
            StorageHealthLevel.Warning => AlarmLevel.Warning,
            StorageHealthLevel.Critical => AlarmLevel.Error,
            _ => AlarmLevel.Critical
        };

        var suffix = level switch
        {
            StorageHealthLevel.Warning => "请清理历史数据或扩容",
            StorageHealthLevel.Critical => "已触发紧急清理，请尽快处理",
            _ => "非关键写入已暂停（工艺曲线录制等），仅保留配置与审计写入"
        };

        _alarmService.Raise(new AlarmRaiseRequest
        {
            AlarmId = DiskAlarmId,
            Category = "Storage",
            Level = alarmLevel,
            Source = new AlarmSource("Plugin.Platform.Storage", "DiskGuard", rootPath),
            Message = new AlarmMessage(
                DiskAlarmId,
                $"数据盘 {rootPath} 剩余空间不足：{freeGb:F1} GB（{freePercent:F1}%）。{suffix}")
        });
        _alarmActive = true;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // _disposed is set under the same lock Start checks, so a Start after Dispose cannot
        // create a new timer.
        lock (_gate)
        {
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }
}
