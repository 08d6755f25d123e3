/*
 * Tests drive the diagnostic package service through a fresh ModuleHost per test. They cover a
 * full export (progress stages, zip entries, the log age filter and the alarm CSV), an export with
 * no alarm system, a cancelled export, and two exports started in the same second. The last test
 * calls the alarm CSV formatter directly to check field quoting, the state column and the duration
 * column.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Plugin.Platform.Storage.Internal;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Models;
using SDM.Plugin.SDK.Diagnostics;

namespace Plugin.Platform.Storage.Tests;

public class DiagnosticPackageTests
{
    [Fact]
    public async Task CreateAsync_PacksEachSectionWithTheBugReportAndRecentLogs()
    {
        using var host = new ModuleHost();
        host.WriteFile("Config", "Default", "machine.json");
        host.WriteFile("State", "Default", "state.json");
        host.WriteFile("Logs", "recent.log");
        // The old log is dated eight days back, and the asserts expect the package to leave it out
        // while recent.log, written just now, goes in.
        File.SetLastWriteTime(host.WriteFile("Logs", "old.log"), DateTime.Now.AddDays(-8));
        // Raising one alarm makes the CSV hold exactly a header and one row, which is the two
        // lines counted at the end of this test.
        host.Get<IAlarmSystem>().Raise(new AlarmRaiseRequest { AlarmId = "A1", Level = AlarmLevel.Error });
        var progress = new StageRecorder();

        var result = await host.Get<IDiagnosticPackageService>().CreateAsync(progress, default,
            new BugReportContext { Trigger = BugReportTrigger.Manual, UserNotes = "notes" });

        // Each section reports its stage key once, in this order, before and after the file
        // sections.
        Assert.Equal(["Manifest", "Config", "State", "Logs", "Alarms", "Finalize"], progress.Stages);
        using var zip = ZipFile.OpenRead(result.ZipPath);
        var entries = zip.Entries.Select(e => e.FullName).ToHashSet();
        // Superset allows the zip to hold more entries than listed; the bugreport files are
        // expected because a BugReportContext is passed.
        Assert.Superset(
            new HashSet<string> { "manifest.json", "environment.txt", "bugreport/context.json", "bugreport/exception.txt",
             "Config/machine.json", "State/state.json", "Logs/recent.log", "alarm_history.csv" },
            entries);
        Assert.DoesNotContain("Logs/old.log", entries);
        // FileCount is expected to equal the number of distinct entry names in the zip.
        Assert.Equal(entries.Count, result.FileCount);
        Assert.Empty(result.Warnings);

        using var csv = new MemoryStream();
        zip.GetEntry("alarm_history.csv")!.Open().CopyTo(csv);
        var bytes = csv.ToArray();
        // The CSV must open with the UTF-8 byte order mark EF BB BF, so the text is decoded from
        // offset 3. Every line is then expected to split into 9 fields, which holds because this
        // alarm's values contain no commas.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = System.Text.Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).TrimEnd().Split(Environment.NewLine);
        Assert.Equal(2, lines.Length);
        Assert.All(lines, line => Assert.Equal(9, line.Split(',').Length));
    }

    [Fact]
    public async Task CreateAsync_WithoutAlarmSystem_WarnsAndLeavesOutTheCsv()
    {
        // RemoveAll runs in the configure callback, before the module loads, so the service is
        // built with no IAlarmSystem and must warn once instead of failing.
        using var host = new ModuleHost(services => services.RemoveAll<IAlarmSystem>());

        var result = await host.Get<IDiagnosticPackageService>().CreateAsync();

        Assert.Single(result.Warnings);
        using var zip = ZipFile.OpenRead(result.ZipPath);
        Assert.Null(zip.GetEntry("alarm_history.csv"));
    }

    [Fact]
    public async Task CreateAsync_Cancelled_DeletesThePartialZip()
    {
        using var host = new ModuleHost();
        using var cancellation = new CancellationTokenSource();
        // StageRecorder calls this callback synchronously inside Report, so the token is already
        // cancelled when the Config stage begins packing.
        var progress = new StageRecorder(p =>
        {
            if (p.StageKey == "Config") cancellation.Cancel();
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => host.Get<IDiagnosticPackageService>().CreateAsync(progress, cancellation.Token));

        Assert.Contains("Config", progress.Stages);
        // The export writes its zip under the "diagnostics" backup folder, so an empty folder
        // shows that the partial zip was removed.
        Assert.Empty(Directory.GetFiles(host.Get<IStoragePathService>().GetBackupPath("diagnostics")));
    }

    [Fact]
    public async Task CreateAsync_TwiceInOneSecond_KeepsTheFirstPackage()
    {
        using var host = new ModuleHost();
        var service = host.Get<IDiagnosticPackageService>();

        // Record.ExceptionAsync swallows whatever the second call throws, and the test only asks
        // that the first zip survives it.
        var first = await service.CreateAsync();
        // Started in the same second, the second export targets the same name and fails.
        await Record.ExceptionAsync(() => service.CreateAsync());

        Assert.True(File.Exists(first.ZipPath));
    }

    [Fact]
    public void AlarmCsv_QuotesFieldsPrefersClearedAndShowsDays()
    {
        var occurred = new DateTime(2026, 1, 1, 8, 0, 0);
        var alarm = new Alarm
        {
            AlarmId = "A,1",
            Category = "say \"hi\"",
            MessageInfo = new AlarmMessage("k", "line1\r\nline2"),
            State = AlarmState.Active | AlarmState.Acknowledged,
            OccurredTime = occurred,
            UpdatedTime = occurred,
            ClearedTime = occurred.AddDays(1).AddHours(2).AddMinutes(3).AddSeconds(4)
        };

        // Split with a count of 2 cuts only at the first newline, after the header. The embedded
        // line break inside the quoted message therefore stays part of the row.
        var row = DiagnosticAlarmHistoryCsvFormatter.Format([alarm]).Split(Environment.NewLine, 2)[1];

        // A comma forces quotes around A,1, inner quotes are doubled, and the CR LF stays inside
        // its quoted field.
        Assert.Contains(",\"A,1\",\"say \"\"hi\"\"\",\"line1\r\nline2\",", row);
        // The state flags are Active plus Acknowledged, yet a ClearedTime is set, and the expected
        // state label is the cleared one.
        Assert.Contains(",已清除,", row);
        // The duration runs from occurrence to clearing: 1 day, 2 hours, 3 minutes and 4 seconds
        // is written as 1天 02:03:04 in the last column.
        Assert.EndsWith(",1天 02:03:04" + Environment.NewLine, row);
    }

    /// <summary>
    /// Records each reported StageKey in order and then runs the optional callback on the caller's
    /// thread.
    /// </summary>
    private sealed class StageRecorder(Action<DiagnosticPackageProgress>? onReport = null) : IProgress<DiagnosticPackageProgress>
    {
        public List<string> Stages { get; } = new();

        public void Report(DiagnosticPackageProgress value)
        {
            Stages.Add(value.StageKey);
            onReport?.Invoke(value);
        }
    }
}
