/*
 * Takes zip snapshots of the application's top-level config files, the current machine Cfg
 * directory and the data directory, and keeps only the newest ones. StartScheduled starts a timer
 * whose callback, EnsureScheduledSnapshot, calls CreateSnapshot only when the newest snapshot is
 * older than the configured interval. CreateSnapshot writes the archive and then prunes old ones
 * by creation time. _gate guards the timer and the disposed flag, so Stop can be followed by
 * another StartScheduled, while Dispose ends scheduling for good. Options are loaded and
 * normalized once in the constructor.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Cfg.Options;
using SDM.Plugin.SDK.Registration;
using SingletonAttribute = SDM.Plugin.SDK.Registration.SingletonAttribute;

namespace Plugin.Platform.Storage.Services;

/// <summary>
/// 定时快照服务：把应用配置、当前机型 Cfg 与 Data 目录打包到备份目录下的 snapshots/。
/// 快照在"启动就绪"后创建（不阻塞启动）；滚动保留最近 N 个。
/// </summary>
[Singleton]
public sealed class SnapshotService : IDisposable
{
    /// <summary>
    /// Both naming and listing rely on this prefix, so zip files without it in the snapshots folder
    /// are never pruned.
    /// </summary>
    private const string SnapshotPrefix = "snapshot_";
    private const string TimestampFormat = "yyyyMMdd_HHmmss";

    private readonly ILogService _logger;
    private readonly IStoragePathService _pathService;
    private readonly StorageOptions _options;
    private readonly string _appCfgRoot;

    private readonly ICriticalOperationRegistry? _criticalOperations;
    private Timer? _timer;
    private bool _disposed;
    private readonly object _gate = new();

    public SnapshotService(
        ILogService logger,
        IStoragePathService pathService,
        ICfgFile cfgFile,
        ICriticalOperationRegistry? criticalOperations = null)
    {
        _logger = logger;
        _pathService = pathService;
        _criticalOperations = criticalOperations;
        _options = cfgFile.Load<StorageOptions>("Storage.json", CfgScope.Global);
        // Normalize runs before any use, so the interval and retention count read later are always
        // positive.
        _options.Normalize();
        var appOptions = cfgFile.Load<AppOptions>("App.json", CfgScope.Global);
        _appCfgRoot = Internal.StoragePathConventions.ResolveAppRootPath(StorageRootDefaults.Resolve(null));
    }

    /// <summary>
    /// 启动后置（OnInitialized 线程）调用：创建定时器。
    /// 首次检查延迟 30 秒，确保启动就绪后不抢启动时 CPU。
    /// </summary>
    public void StartScheduled()
    {
        if (!_options.SnapshotEnabled)
        {
            _logger.Info("[Snapshot] 自动快照已在配置中关闭");
            return;
        }
        lock (_gate)
        {
            // A second call, or a call after Dispose, leaves the existing state alone.
            if (_disposed || _timer is not null) return;
            // With the default 24 hours the check runs every 6 hours; a 1-hour interval gives 15
            // minutes because of the 0.25-hour floor.
            var interval = TimeSpan.FromHours(Math.Max(0.25, _options.SnapshotIntervalHours / 4.0)); // 每隔 1/4 周期扫描一次
            _timer = new Timer(_ => EnsureScheduledSnapshot(), null,
                dueTime: TimeSpan.FromSeconds(30), period: interval);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>周期检查：超过间隔才创建快照（启动后置调用）。</summary>
    public void EnsureScheduledSnapshot()
    {
        try
        {
            var snapshotDir = _pathService.GetBackupPath("snapshots");
            var latest = ListSnapshots(snapshotDir).FirstOrDefault();
            // ListSnapshots orders newest first, so only the latest creation time matters. With a
            // 24-hour interval, a snapshot made 10 hours ago skips this pass.
            if (latest is not null &&
                DateTime.Now - latest.CreationTime < TimeSpan.FromHours(_options.SnapshotIntervalHours))
            {
                return; // 未到间隔，跳过
            }
            CreateSnapshot("scheduled");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warn($"[Snapshot] 定时快照失败（下个周期重试）: {ex.Message}");
        }
    }

    /// <summary>立即创建一次快照。</summary>
    public string? CreateSnapshot(string reason)
    {
        // When a registry is present, the whole snapshot, pruning included, runs inside its
        // "Snapshot" scope, which is released when the method returns. Without a registry the
        // using holds null and does nothing.
        using var criticalOperationScope = _criticalOperations?.Enter("Snapshot", reason);
        var snapshotDir = _pathService.GetBackupPath("snapshots");
        Directory.CreateDirectory(snapshotDir);
        // Stamps have one-second resolution, so two snapshots with the same reason in the same
        // second target the same file name and ZipArchiveMode.Create fails on the second, leaving
        // the first in place.
        var stamp = DateTime.Now.ToString(TimestampFormat, CultureInfo.InvariantCulture);
        var fileName = $"{SnapshotPrefix}{stamp}_{Sanitize(reason)}.zip";
        var zipPath = Path.Combine(snapshotDir, fileName);
        // This is set only after Open succeeds, so the cleanup below deletes a partial archive
        // this call made but never a file that existed before.
        var zipCreated = false;
        try
        {
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zipCreated = true;
                // 应用全局配置（SDM 根目录下直接属于应用自身的配置）
                foreach (var f in SafeEnumerateFiles(_appCfgRoot, SearchOption.TopDirectoryOnly))
                {
                    AddFile(zip, f, Path.Combine("Config", Path.GetFileName(f)));
                }
                // 当前机型下的 Cfg 目录必须一起备份，否则快照无法恢复完整业务配置。
                AddDirectory(zip, _pathService.GetCfgRootPath(), Path.Combine("Config", "machine"));
                // 业务数据
                AddDirectory(zip, _pathService.GetDataPath(), "Data");
            }
            // Pruning runs after the new archive is closed, so the new archive counts toward the
            // retention limit.
            PruneSnapshots(snapshotDir, _options.SnapshotRetentionCount);
            _logger.Info($"[Snapshot] 已创建快照（{reason}）: {zipPath}");
            return zipPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.Error($"[Snapshot] 创建快照失败: {zipPath}, {ex.Message}");
            if (zipCreated) TryDeleteFile(zipPath);
            return null;
        }
    }

    private void AddDirectory(ZipArchive zip, string sourceDir, string entryPrefix)
    {
        if (!Directory.Exists(sourceDir)) return;
        foreach (var file in SafeEnumerateFiles(sourceDir, SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, file);
            // 备份目录本身不打进快照（避免快照套快照膨胀）
            var backupRoot = Path.GetFullPath(_pathService.GetBackupPath()).TrimEnd(Path.DirectorySeparatorChar);
            if (Path.GetFullPath(file).StartsWith(backupRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            AddFile(zip, file, Path.Combine(entryPrefix, rel));
        }
    }

    private void AddFile(ZipArchive zip, string filePath, string entryName)
    {
        try
        {
            // Entry names use forward slashes, so the archive layout is the same whatever
            // separator the platform path had.
            zip.CreateEntryFromFile(filePath, entryName.Replace('\\', '/'), CompressionLevel.Optimal);
        }
        catch (IOException ex)
        {
            // 文件被占用时跳过该文件，保持快照创建不中断。
            _logger.Warn($"[Snapshot] 文件被占用，已跳过: {filePath}, {ex.Message}");
        }
    }

    private static IEnumerable<string> SafeEnumerateFiles(string dir, SearchOption option)
    {
        // A missing directory yields no files rather than throwing.
        if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
        return Directory.EnumerateFiles(dir, "*", option);
    }

    private List<FileInfo> ListSnapshots(string snapshotDir)
    {
        if (!Directory.Exists(snapshotDir)) return new List<FileInfo>();
        return Directory.EnumerateFiles(snapshotDir, $"{SnapshotPrefix}*.zip")
            .Select(p => new FileInfo(p))
            .OrderByDescending(f => f.CreationTime)
            .ToList();
    }

    private void PruneSnapshots(string snapshotDir, int keepCount)
    {
        var all = ListSnapshots(snapshotDir);
        // At least the newest snapshot is kept even if keepCount were below one. With a retention
        // of 30 and 32 archives, the two oldest by creation time are deleted.
        foreach (var old in all.Skip(Math.Max(1, keepCount)))
        {
            try
            {
                old.Delete();
                _logger.Info($"[Snapshot] 已滚动清理旧快照: {old.Name}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warn($"[Snapshot] 清理旧快照失败（已忽略）: {old.Name}, {ex.Message}");
            }
        }
    }

    private static string Sanitize(string reason)
    {
        // Blank reasons become "manual"; otherwise each character that is invalid in a file name
        // turns into '_', so "a/b" gives "a_b".
        if (string.IsNullOrWhiteSpace(reason)) return "manual";
        var invalid = Path.GetInvalidFileNameChars();
        return new string(reason.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private void TryDeleteFile(string path)
    {
        // Only IOException is swallowed here; the caller has already logged the failure.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { /* best-effort */ }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Setting the flag under the lock makes any later StartScheduled return without
            // creating a timer.
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }
}

[CfgPath("Storage")]
public sealed class StorageOptions
{
    /// <summary>
    /// Replaces non-positive or out-of-order values so that warning stays above critical and
    /// critical above exhausted. For example, warning 20 with critical 25 resets critical to
    /// min(10, 19) = 10, and an exhausted value of 10 then becomes max(1, 10 / 2) = 5. Interval and
    /// retention become 24 and 30 when not positive; the Range attributes are not applied here.
    /// </summary>
    public void Normalize()
    {
        if (DiskWarningFreePercent <= 0 || DiskWarningFreePercent > 90) DiskWarningFreePercent = 20;
        if (DiskCriticalFreePercent <= 0 || DiskCriticalFreePercent >= DiskWarningFreePercent)
            DiskCriticalFreePercent = Math.Min(10, DiskWarningFreePercent - 1);
        if (DiskExhaustedFreePercent <= 0 || DiskExhaustedFreePercent >= DiskCriticalFreePercent)
            DiskExhaustedFreePercent = Math.Max(1, DiskCriticalFreePercent / 2);
        if (DiskCheckIntervalMinutes <= 0) DiskCheckIntervalMinutes = 5;
        if (SnapshotIntervalHours <= 0) SnapshotIntervalHours = 24;
        if (SnapshotRetentionCount <= 0) SnapshotRetentionCount = 30;
    }

    [Display(Name = "Storage.Settings.DiskWarningFreePercent", GroupName = "Storage.Group.Disk", Order = 10)]
    [Range(1, 90)]
    public int DiskWarningFreePercent { get; set; } = 20;

    [Display(Name = "Storage.Settings.DiskCriticalFreePercent", GroupName = "Storage.Group.Disk", Order = 20)]
    [Range(1, 89)]
    public int DiskCriticalFreePercent { get; set; } = 10;

    [Display(Name = "Storage.Settings.DiskExhaustedFreePercent", GroupName = "Storage.Group.Disk", Order = 30)]
    [Range(1, 50)]
    public int DiskExhaustedFreePercent { get; set; } = 5;

    [Display(Name = "Storage.Settings.DiskCheckIntervalMinutes", GroupName = "Storage.Group.Disk", Order = 40)]
    [Range(1, 1440)]
    public int DiskCheckIntervalMinutes { get; set; } = 5;

    /// <summary>
    /// When false, StartScheduled logs and returns without a timer; CreateSnapshot can still be
    /// called directly.
    /// </summary>
    [Display(Name = "Storage.Settings.SnapshotEnabled", GroupName = "Storage.Group.Snapshot", Order = 10)]
    public bool SnapshotEnabled { get; set; } = true;

    [Display(Name = "Storage.Settings.SnapshotIntervalHours", GroupName = "Storage.Group.Snapshot", Order = 20)]
    [Range(1, 168)]
    public int SnapshotIntervalHours { get; set; } = 24;

    [Display(Name = "Storage.Settings.SnapshotRetentionCount", GroupName = "Storage.Group.Snapshot", Order = 30)]
    [Range(1, 365)]
    public int SnapshotRetentionCount { get; set; } = 30;
}
