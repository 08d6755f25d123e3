/*
 * Appends parameter-change records, one JSON object per line, to a daily file in the uplink folder
 * of the Data zone; UploadAsync wraps a single record into a batch. A semaphore serializes writes
 * within this instance. When a critical-operation registry is present, each write must first
 * obtain a lease, otherwise the batch is dropped with a warning. IO and access errors are logged
 * and swallowed, so callers do not fail.
 */
using System.IO;
using System.Text;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Uplink;

namespace Plugin.Platform.Storage.Services;

/// <summary>
/// 参数变更落盘上报实现：按天分文件 NDJSON。
/// </summary>
[Singleton<IParameterChangeUploader>]
public sealed class FileParameterChangeUploader : IParameterChangeUploader
{
    private readonly IStoragePathService _storagePathService;
    private readonly ILogService? _logger;
    private readonly ICriticalOperationRegistry? _criticalOperations;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// 构造落盘上报器。
    /// </summary>
    /// <param name="storagePathService">存储路径服务。</param>
    /// <param name="logger">日志服务（可选）。</param>
    /// <param name="criticalOperations">临界操作登记表（可选）。</param>
    public FileParameterChangeUploader(
        IStoragePathService storagePathService,
        ILogService? logger = null,
        ICriticalOperationRegistry? criticalOperations = null)
    {
        _storagePathService = storagePathService;
        _logger = logger;
        _criticalOperations = criticalOperations;
    }

    /// <inheritdoc />
    public Task UploadAsync(ParameterChangeRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        return UploadBatchAsync([record], cancellationToken);
    }

    /// <inheritdoc />
    public async Task UploadBatchAsync(IReadOnlyList<ParameterChangeRecord> records, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(records);
        if (records.Count == 0)
        {
            return;
        }

        // Records are serialized before the lock is taken, so the locked section covers only the
        // file write; Formatting.None keeps each record on one line, as NDJSON needs.
        var sb = new StringBuilder();
        foreach (var record in records)
        {
            sb.AppendLine(Newtonsoft.Json.JsonConvert.SerializeObject(record, Newtonsoft.Json.Formatting.None));
        }

        // Cancellation while waiting or writing propagates to the caller, since only IO and access
        // errors are caught.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // DateTime.Today is the local date, so a batch written just after local midnight goes
            // to the next day's param-changes-yyyyMMdd.jsonl file.
            var filePath = ResolveDailyFilePath(DateTime.Today);
            // The lease is disposed when the method returns, so it covers both the directory
            // creation and the append.
            using var lease = _criticalOperations?.TryEnter("参数变更上报", filePath);
            if (_criticalOperations is not null && lease is null)
            {
                _logger?.Warn($"[ParamUplink] 更新静默中，跳过参数变更上报（{records.Count} 条）");
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // UTF-8 without a BOM keeps every appended line plain JSON.
            await File.AppendAllTextAsync(filePath, sb.ToString(), new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 诊断上报属次要流程：存储异常隔离，不传播中断启动/更新流水线。
            _logger?.Error($"[ParamUplink] 参数变更文件投递失败（{records.Count} 条丢弃）: {ex.Message}");
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// 解析指定日期的 JSONL 落盘绝对路径。
    /// </summary>
    /// <param name="date">日期。</param>
    /// <returns>绝对路径。</returns>
    public string ResolveDailyFilePath(DateTime date) => _storagePathService.GetDataPath("uplink", $"param-changes-{date:yyyyMMdd}.jsonl");
}
