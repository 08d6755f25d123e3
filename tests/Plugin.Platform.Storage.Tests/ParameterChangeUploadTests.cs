/*
 * Tests the file-based parameter change uploader. It appends one JSON line per record to a per-day
 * file, and it drops the whole batch, with a log line, when the critical-operation lease is
 * refused.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Storage.Services;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Uplink;

namespace Plugin.Platform.Storage.Tests;

public class ParameterChangeUploadTests
{
    private static readonly ParameterChangeRecord[] Batch =
    [
        new("Axis.X.Speed", "10", "12", "op", DateTime.Now),
        new("Axis.Y.Speed", "5", "6", "op", DateTime.Now)
    ];

    [Fact]
    public async Task UploadBatch_AppendsOneJsonLinePerRecordToTheDaysFile()
    {
        using var host = new ModuleHost();
        var uploader = host.Get<IParameterChangeUploader>();
        var file = host.Get<FileParameterChangeUploader>().ResolveDailyFilePath(DateTime.Today);

        // An empty batch must not create the day's file.
        await uploader.UploadBatchAsync([]);
        Assert.False(File.Exists(file));

        await uploader.UploadBatchAsync(Batch);
        await uploader.UploadAsync(Batch[0]);

        var lines = File.ReadAllLines(file);
        // Two records from the batch plus one single upload give three lines, and the second line
        // holds the batch's second record.
        Assert.Equal(3, lines.Length);
        Assert.Equal(Batch[1], Newtonsoft.Json.JsonConvert.DeserializeObject<ParameterChangeRecord>(lines[1]));
    }

    [Fact]
    public async Task UploadBatch_LeaseRefused_DropsTheBatch()
    {
        // The test registers this registry before the module loads, and the asserts expect the
        // uploader to be refused.
        using var host = new ModuleHost(services => services.AddSingleton<ICriticalOperationRegistry, RefusingRegistry>());

        await host.Get<IParameterChangeUploader>().UploadBatchAsync(Batch);

        Assert.False(File.Exists(host.Get<FileParameterChangeUploader>().ResolveDailyFilePath(DateTime.Today)));
        // The logged count is the size of the dropped batch, here 2.
        Assert.Contains("跳过参数变更上报（2 条）", host.LogText());
    }

    /// <summary>
    /// Both Enter and TryEnter refuse: Enter by throwing and TryEnter by returning null. The
    /// expected outcome is no file and a skip message in the log.
    /// </summary>
    private sealed class RefusingRegistry : ICriticalOperationRegistry
    {
        public IDisposable Enter(string operation, string? detail) => throw new InvalidOperationException();

        public IDisposable? TryEnter(string operation, string? detail) => null;
    }
}
