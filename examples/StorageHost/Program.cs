// The host's part, for running the storage module here: compose the host stand-ins, load the module,
// run its runtime participants, then take one line at a time from standard input until it ends.
// Each line is what the host's own UI (WPF, Windows only) would trigger; see README.md.
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Plugin.Platform.Storage;
using Plugin.Platform.Storage.Services;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Events;
using SDM.Hosting;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.BugReport;
using SDM.Plugin.SDK.Diagnostics;
using SDM.Plugin.SDK.Uplink;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Settings;

// Null means no configured path, so this prints the fallback root; the log service and the config
// files below resolve from it too.
Console.WriteLine("data root: " + StorageRootDefaults.Resolve(null));
var container = StandInHost.Compose();
// All resolving below follows Load, because the container builds its provider at the first Resolve
// and would miss registrations made after that.
StandInHost.Load(new StorageModule(), container);

var events = container.Resolve<IEventAggregator>();
// Both handlers are subscribed before any participant runs, so level changes or toasts published
// while starting are printed too.
events.GetEvent<PubSubEvent<StorageHealthLevelChangedEvent>>().Subscribe(e => Console.WriteLine("health level changed: " + e.Level));
events.GetEvent<PubSubEvent<ToastMessage>>().Subscribe(t => Console.WriteLine($"toast ({t.Level}): {t.Text}"));

var diagnostics = container.Resolve<IDiagnosticPackageService>();
// The report line sets this just before raising the event, whose handler runs synchronously, so
// the package carries the notes of that same line.
var reportNotes = string.Empty;
// The host's bug-report window: a package that carries the user's notes.
BugReportUi.ManualRequested += () =>
{
    Console.WriteLine("bug report requested");
    // The event takes a plain Action, so the handler blocks until the export ends.
    ExportAsync(new BugReportContext { Trigger = BugReportTrigger.Manual, UserNotes = reportNotes }).GetAwaiter().GetResult();
};

// Listed once so every phase and the final StopAsync walk the same participants in the same order.
var participants = container.Resolve<IEnumerable<IBravaniaRuntimeParticipant>>().ToList();
// Each phase finishes for all participants before the next begins, and the default token never
// cancels them.
foreach (var participant in participants) await participant.InitializeAsync(default);
foreach (var participant in participants) await participant.StartAsync(default);
foreach (var participant in participants) await participant.OnApplicationReadyAsync(default);

string? line;
while ((line = Console.ReadLine()) is not null)
{
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // For "  snapshot  before  upgrade " rest is "before  upgrade", with inner spaces kept; a
    // one-word line gives an empty rest.
    var rest = words.Length > 1 ? line.Trim()[words[0].Length..].Trim() : string.Empty;
    switch (words.FirstOrDefault())
    {
        // A blank or all-space line gives no words and is skipped without the usage text.
        case null:
            break;
        case "export":
            await ExportAsync(null);
            break;
        case "report":
            reportNotes = rest;
            BugReportUi.ShowManual();
            break;
        case "snapshot":
            // A null result is printed as failed; the reason may be empty.
            Console.WriteLine("snapshot: " + (container.Resolve<SnapshotService>().CreateSnapshot(rest) ?? "failed"));
            break;
        // Exactly three values must follow, so none can hold a space; any other count falls to the
        // usage line.
        case "upload" when words.Length == 4:
            await container.Resolve<IParameterChangeUploader>().UploadAsync(
                new ParameterChangeRecord(words[1], words[2], words[3], Environment.UserName, DateTime.Now));
            Console.WriteLine("uploaded to " + container.Resolve<FileParameterChangeUploader>().ResolveDailyFilePath(DateTime.Today));
            break;
        case "check":
            var health = container.Resolve<IStorageHealthService>();
            // Checked first so that Level and FreeBytes are read after this line's check.
            health.CheckOnce();
            Console.WriteLine($"disk: {health.Level}, {health.FreeBytes:N0} bytes free");
            break;
        case "settings":
            PrintSettings();
            break;
        default:
            Console.WriteLine("lines: export | report <notes> | snapshot <reason> | upload <key> <old> <new> | check | settings");
            break;
    }
}

// Reached only when standard input ends.
foreach (var participant in participants) await participant.StopAsync(default);

// What the diagnostic view's export command calls; like the view, a failed export is shown and the host goes on.
async Task ExportAsync(BugReportContext? bugReportContext)
{
    // Only IO and access failures are caught and printed; any other exception reaches the caller.
    try
    {
        var result = await diagnostics.CreateAsync(new ConsoleProgress(), default, bugReportContext);
        Console.WriteLine($"package: {result.ZipPath} ({result.FileCount} files, {result.SizeBytes:N0} bytes)");
        foreach (var warning in result.Warnings) Console.WriteLine("  warning: " + warning);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        Console.WriteLine("export failed: " + ex.Message);
    }
}

// The settings page as the host's settings shell lists it.
void PrintSettings()
{
    var cfgFile = container.Resolve<ICfgFile>();
    foreach (var page in container.Resolve<IEnumerable<CompositeAppMemberDescriptor>>())
    {
        Console.WriteLine($"{Loc.T(page.TitleKey, page.TitleKey)} ({page.CompositeId}, order {page.Order}, from {page.MinMode} mode)");
        // The options type must carry CfgPathAttribute; a path of Storage names the file
        // Storage.json.
        var fileName = page.OptionsType.GetCustomAttribute<CfgPathAttribute>()!.Path + ".json";
        // Load is generic and the options type is known only at run time, so Load<OptionsType> is
        // built by reflection and called with App scope.
        var options = typeof(ICfgFile).GetMethod(nameof(ICfgFile.Load))!.MakeGenericMethod(page.OptionsType)
            .Invoke(cfgFile, [fileName, CfgScope.App]);
        foreach (var property in page.OptionsType.GetProperties())
        {
            // Only properties whose Display attribute sets both Name and GroupName are listed.
            if (property.GetCustomAttribute<DisplayAttribute>() is { Name: { } name, GroupName: { } group })
            {
                Console.WriteLine($"  [{Loc.T(group, group)}] {Loc.T(name, name)}: {property.GetValue(options)}");
            }
        }
    }
}

sealed class ConsoleProgress : IProgress<DiagnosticPackageProgress>
{
    public void Report(DiagnosticPackageProgress value) => Console.WriteLine($"  {value.StageKey} {value.Percent}%");
}
