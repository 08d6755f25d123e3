/*
 * Builds a diagnostic ZIP in the machine's Backup/diagnostics folder. It first checks free disk
 * space, then opens the archive on a thread-pool task and writes, in order: environment.txt,
 * optional bugreport entries, the Config and State trees, log files written in the last seven
 * days, a 30-day alarm history CSV, and finally manifest.json. Each stage reports progress at a
 * fixed percentage, and the cancellation token is checked between stages and for each copied file.
 * Files that fail with an IOException are skipped and noted in a shared warnings list, which ends
 * up in both the manifest and the result. If the export is cancelled or fails after the archive
 * was opened, the partial ZIP is deleted before the exception propagates.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Cfg.Options;
using SDM.Core.Models;
using SDM.Plugin.SDK.Diagnostics;
using SDM.Plugin.SDK.Registration;
using Plugin.Platform.Storage.Internal;

namespace Plugin.Platform.Storage.Services;

/// <summary>
/// 诊断 ZIP 导出；供冷却期 BugReport 与插件 〈诊断〉 页共用。
/// </summary>
[Singleton<IDiagnosticPackageService>]
public sealed class DefaultDiagnosticPackageService : IDiagnosticPackageService
{
    /// <summary>诊断包文件名前缀。</summary>
    private const string DiagnosticPrefix = "diagnostic_";

    /// <summary>文件名时间戳格式。</summary>
    private const string TimestampFormat = "yyyyMMdd_HHmmss";

    /// <summary>目标盘最小可用空间（50 MB）。</summary>
    private const long MinFreeBytes = 52_428_800;

    /// <summary>近 N 天滚动日志。</summary>
    private const int RecentLogDays = 7;

    /// <summary>报警历史回溯天数。</summary>
    private const int AlarmHistoryDays = 30;

    /// <summary>报警历史最大条数。</summary>
    private const int MaxAlarmHistoryCount = 10000;

    /// <summary>
    /// Serializer settings shared by manifest.json and bugreport/context.json, giving both indented
    /// output with camelCase names; being static, one instance serves every export.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly ILogService _logger;
    private readonly IStoragePathService _pathService;
    private readonly ICfgFile _cfgFile;
    /// <summary>
    /// Optional dependency. When no alarm system is injected, the package has no alarm_history.csv
    /// and carries a warning instead.
    /// </summary>
    private readonly IAlarmSystem? _alarmService;

    /// <summary>
    /// 构造函数。
    /// </summary>
    public DefaultDiagnosticPackageService(
        ILogService logger,
        IStoragePathService pathService,
        ICfgFile cfgFile,
        IAlarmSystem? alarmService = null)
    {
        _logger = logger;
        _pathService = pathService;
        _cfgFile = cfgFile;
        _alarmService = alarmService;
    }

    /// <inheritdoc />
    public async Task<DiagnosticPackageResult> CreateAsync(
        IProgress<DiagnosticPackageProgress>? progress = null,
        CancellationToken cancellationToken = default,
        BugReportContext? bugReportContext = null)
    {
        // The diagnostics folder is created before the disk check, so a drive short on space fails
        // the export before any file is written there.
        var outputDir = _pathService.GetBackupPath("diagnostics");
        Directory.CreateDirectory(outputDir);
        EnsureDiskSpace(outputDir);

        // Local time at second resolution, e.g. diagnostic_20240131_142530.zip; two exports in the
        // same second target the same name, and ZipArchiveMode.Create then fails on the existing
        // file, which is left in place.
        var timestamp = DateTime.Now.ToString(TimestampFormat, CultureInfo.InvariantCulture);
        var zipPath = Path.Combine(outputDir, $"{DiagnosticPrefix}{timestamp}.zip");
        // These locals are captured by the Task.Run lambda; the catch blocks below read zipCreated
        // to decide whether a ZIP file belongs to this export.
        var warnings = new List<string>();
        var fileCount = 0;
        var zipCreated = false;

        try
        {
            // Compression and file I/O run on the thread pool instead of the caller's thread.
            // Passing the token means a token already cancelled makes the task cancel without
            // running the body.
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new DiagnosticPackageProgress("Manifest", 5));

                // In Create mode entries are written sequentially, and the central directory is
                // written when the archive is disposed, so the file is only complete once this
                // using block closes.
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    // Set immediately after the file is opened, so the cleanup paths only delete a
                    // file this call created.
                    zipCreated = true;
                    var appOptions = _cfgFile.Load<AppOptions>(
                        "App.json",
                        CfgScope.App);
                    // The sanitized machine type, rather than the raw App.json value, is what
                    // appears in the manifest and in environment.txt.
                    var machineType = StoragePathConventions.SanitizeMachineType(appOptions.CurrentMachineType);

                    // warnings is passed by reference and manifest.json is written last, so it
                    // holds the skips from Config, State, Logs and Alarms too.
                    var manifest = BuildManifest(machineType, warnings, bugReportContext);
                    // environment.txt repeats the manifest's identity fields as key=value lines
                    // and is counted like every other entry.
                    AddTextEntry(zip, "environment.txt", BuildEnvironmentText(machineType), ref fileCount);

                    if (bugReportContext is not null)
                    {
                        // Only calls with a bug-report context get the bugreport folder; other
                        // calls get neither those entries nor a packageKind value, which stays
                        // null in the manifest.
                        AddBugReportEntries(zip, bugReportContext, ref fileCount);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new DiagnosticPackageProgress("Config", 25));
                    // Config and State are copied whole and recursively; the returned count covers
                    // only files actually added, while skipped files appear only in warnings.
                    fileCount += AddDirectory(zip, _pathService.GetCfgRootPath(), "Config", warnings, cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new DiagnosticPackageProgress("State", 45));
                    fileCount += AddDirectory(zip, _pathService.GetStatePath(), "State", warnings, cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new DiagnosticPackageProgress("Logs", 65));
                    fileCount += AddRecentLogs(zip, warnings, cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new DiagnosticPackageProgress("Alarms", 85));
                    // On success, a non-empty CSV is added with a UTF-8 BOM and an empty one adds
                    // no entry. On failure, whether the alarm service is missing or history
                    // retrieval threw, the warning is recorded and the export continues.
                    if (TryBuildAlarmCsv(out var alarmCsv, out var alarmWarning))
                    {
                        if (alarmWarning is not null)
                        {
                            warnings.Add(alarmWarning);
                        }

                        if (!string.IsNullOrEmpty(alarmCsv))
                        {
                            AddTextEntry(zip, "alarm_history.csv", alarmCsv, ref fileCount, emitUtf8Bom: true);
                        }
                    }
                    else if (alarmWarning is not null)
                    {
                        warnings.Add(alarmWarning);
                    }

                    AddTextEntry(zip, "manifest.json", JsonSerializer.Serialize(manifest, ManifestJsonOptions), ref fileCount);

                    cancellationToken.ThrowIfCancellationRequested();
                    // The 100 percent report comes before the archive is disposed, so writing the
                    // central directory still follows it.
                    progress?.Report(new DiagnosticPackageProgress("Finalize", 100));
                }

                // The file is measured after the using block, so Length reflects the finished
                // archive including its central directory.
                var fileInfo = new FileInfo(zipPath);
                _logger.Info($"[DiagnosticPackage] 已生成诊断包：{zipPath}（{fileCount} 个文件，{fileInfo.Length} 字节）");

                return new DiagnosticPackageResult(zipPath, fileInfo.Length, fileCount, warnings);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation removes the partial ZIP before rethrowing; one raised before this
            // export created its ZIP leaves a file of that name alone.
            if (zipCreated)
            {
                TryDeleteFile(zipPath);
            }

            throw;
        }
        catch (Exception ex)
        {
            // Any failure removes the partial ZIP this export created and is logged, then
            // propagates.
            if (zipCreated)
            {
                TryDeleteFile(zipPath);
            }

            // The log text carries only ex.Message; the exception object is passed alongside for
            // the full detail.
            _logger.Error("[DiagnosticPackage] 生成失败: " + ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Throws IOException when the drive holding outputDir has less than 52,428,800 bytes free. A
    /// drive that is not ready passes the check. The message uses integer division, so 49.9 MB free
    /// is shown as 49 MB against the required 50 MB.
    /// </summary>
    private void EnsureDiskSpace(string outputDir)
    {
        // The fallback to outputDir applies only when GetPathRoot yields null.
        var root = Path.GetPathRoot(outputDir) ?? outputDir;
        var drive = new DriveInfo(root);
        if (drive.IsReady && drive.AvailableFreeSpace < MinFreeBytes)
        {
            throw new IOException(
                $"磁盘剩余空间不足（需要至少 {MinFreeBytes / 1024 / 1024} MB，当前 {drive.AvailableFreeSpace / 1024 / 1024} MB）。");
        }
    }

    /// <summary>
    /// Product name and version come from the entry assembly when there is one, otherwise from this
    /// assembly, falling back to "SDM" and "unknown". exportedAtUtc uses the round-trip "O" format.
    /// </summary>
    private object BuildManifest(
        string machineType,
        IReadOnlyList<string> warnings,
        BugReportContext? bugReportContext)
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        return new
        {
            exportedAtUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            machineType,
            productVersion = assembly.GetName().Version?.ToString() ?? "unknown",
            productName = assembly.GetName().Name ?? "SDM",
            os = RuntimeInformation.OSDescription,
            framework = RuntimeInformation.FrameworkDescription,
            packageKind = bugReportContext?.Trigger.ToString(),
            warnings
        };
    }

    /// <summary>
    /// Writes context.json with the trigger, exception type and message, user notes and export
    /// time. Then writes exception.txt, a plain-text layout that also holds the exception chain and
    /// stack trace, where null sections become empty lines. Both entries add to fileCount.
    /// </summary>
    private static void AddBugReportEntries(
        ZipArchive zip,
        BugReportContext context,
        ref int fileCount)
    {
        var contextJson = JsonSerializer.Serialize(new
        {
            trigger = context.Trigger.ToString(),
            exceptionType = context.ExceptionType,
            exceptionMessage = context.ExceptionMessage,
            userNotes = context.UserNotes,
            exportedAtUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        }, ManifestJsonOptions);
        AddTextEntry(zip, "bugreport/context.json", contextJson, ref fileCount);

        var exceptionTxt = new StringBuilder()
            .AppendLine($"trigger={context.Trigger}")
            .AppendLine($"type={context.ExceptionType}")
            .AppendLine($"message={context.ExceptionMessage}")
            .AppendLine()
            .AppendLine("--- chain ---")
            .AppendLine(context.ExceptionChain ?? string.Empty)
            .AppendLine()
            .AppendLine("--- stack ---")
            .AppendLine(context.StackTrace ?? string.Empty)
            .AppendLine()
            .AppendLine("--- user notes ---")
            .AppendLine(context.UserNotes ?? string.Empty)
            .ToString();
        AddTextEntry(zip, "bugreport/exception.txt", exceptionTxt, ref fileCount);
    }

    /// <summary>
    /// Same identity data as the manifest, but interpolating a null name or version yields an empty
    /// value instead of the manifest's fallbacks.
    /// </summary>
    private static string BuildEnvironmentText(string machineType)
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var sb = new StringBuilder();
        sb.AppendLine($"exportedAtUtc={DateTimeOffset.UtcNow:O}");
        sb.AppendLine($"machineType={machineType}");
        sb.AppendLine($"product={assembly.GetName().Name}");
        sb.AppendLine($"version={assembly.GetName().Version}");
        sb.AppendLine($"os={RuntimeInformation.OSDescription}");
        sb.AppendLine($"framework={RuntimeInformation.FrameworkDescription}");
        return sb.ToString();
    }

    /// <summary>
    /// Walks the logs root recursively and keeps files whose local last-write time is not before
    /// now minus seven days. Run at 10:00, it skips a file last written at 09:59 seven days
    /// earlier. Entries go under Logs/ with their relative paths, and a missing logs root adds
    /// nothing.
    /// </summary>
    private int AddRecentLogs(
        ZipArchive zip,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        var logsRoot = _pathService.GetLogsPath();
        if (!Directory.Exists(logsRoot))
        {
            return 0;
        }

        var cutoff = DateTime.Now.AddDays(-RecentLogDays);
        var count = 0;
        var allFiles = Directory.EnumerateFiles(logsRoot, "*", SearchOption.AllDirectories);
        foreach (var filePath in allFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // TryAddFile already turns its own IOExceptions into warnings; this catch covers
            // IOExceptions from reading the timestamp and building the entry name, so one bad file
            // does not stop the walk.
            try
            {
                if (File.GetLastWriteTime(filePath) < cutoff)
                {
                    continue;
                }

                var rel = Path.GetRelativePath(logsRoot, filePath);
                var entryName = Path.Combine("Logs", rel);
                if (TryAddFile(zip, filePath, entryName, warnings))
                {
                    count++;
                }
            }
            catch (IOException ex)
            {
                warnings.Add($"日志跳过: {filePath} ({ex.Message})");
            }
        }

        return count;
    }

    /// <summary>
    /// Asks the alarm system for at most 10,000 entries from the 30 days ending now and formats
    /// them as CSV. Any exception, like a missing service, becomes a warning, so alarm problems
    /// never abort the export.
    /// </summary>
    private bool TryBuildAlarmCsv(out string csv, out string? warning)
    {
        csv = string.Empty;
        warning = null;

        if (_alarmService is null)
        {
            warning = "报警服务未注册，已跳过 alarm_history.csv。";
            return false;
        }

        try
        {
            var end = DateTime.Now;
            var start = end.AddDays(-AlarmHistoryDays);
            var alarms = _alarmService.GetHistory(start, end, MaxAlarmHistoryCount);
            csv = DiagnosticAlarmHistoryCsvFormatter.Format(alarms);
            return true;
        }
        catch (Exception ex)
        {
            warning = "报警历史 CSV 生成失败，已跳过: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Copies every file below sourceDir into entries under entryPrefix, keeping the relative
    /// layout, so a/b.json under the Config root becomes Config/a/b.json. A missing source
    /// directory returns 0.
    /// </summary>
    private static int AddDirectory(
        ZipArchive zip,
        string sourceDir,
        string entryPrefix,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(sourceDir))
        {
            return 0;
        }

        var count = 0;
        var files = Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories);
        foreach (var filePath in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relativePath = Path.GetRelativePath(sourceDir, filePath);
            var entryName = Path.Combine(entryPrefix, relativePath);
            if (TryAddFile(zip, filePath, entryName, warnings))
            {
                count++;
            }
        }

        return count;
    }

    private static bool TryAddFile(
        ZipArchive zip,
        string filePath,
        string entryName,
        ICollection<string> warnings)
    {
        try
        {
            // Path.Combine uses the platform separator, so backslashes are turned into the '/'
            // that ZIP entry names use. An IOException, such as a file locked by another process,
            // skips the file with a warning; other exception types propagate and fail the export.
            zip.CreateEntryFromFile(filePath, entryName.Replace('\\', '/'), CompressionLevel.Optimal);
            return true;
        }
        catch (IOException ex)
        {
            warnings.Add($"文件被占用已跳过: {entryName} ({ex.Message})");
            return false;
        }
    }

    /// <summary>
    /// In Create mode only one entry stream may be open at a time, so the writer and stream must be
    /// disposed, which flushes the text into the entry, before the next entry is created.
    /// </summary>
    private static void AddTextEntry(
        ZipArchive zip,
        string entryName,
        string content,
        ref int fileCount,
        bool emitUtf8Bom = false)
    {
        var entry = zip.CreateEntry(entryName.Replace('\\', '/'), CompressionLevel.Optimal);
        using var stream = entry.Open();
        // StreamWriter writes the encoding's preamble, so only the CSV flag selects an encoding
        // that has one.
        var encoding = emitUtf8Bom ? new UTF8Encoding(true) : new UTF8Encoding(false);
        using var writer = new StreamWriter(stream, encoding);
        writer.Write(content);
        fileCount++;
    }

    /// <summary>
    /// Cleanup is best-effort: an IOException while deleting is swallowed, so the caller still sees
    /// the original cancellation or failure.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }
}
