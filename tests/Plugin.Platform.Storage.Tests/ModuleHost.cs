/*
 * ModuleHost creates a temporary data root and points SDM_DATA_ROOT at it. It writes any root JSON
 * files, then composes the container and loads StorageModule, so the module sees those files at
 * load time. Tests resolve services and write files through it, and Dispose clears the variable
 * and deletes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using SDM.Hosting;

// Every test points the process-wide SDM_DATA_ROOT at its own folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Platform.Storage.Tests;

/// <summary>按宿主的方式加载存储模块，数据根为新的临时目录。</summary>
internal sealed class ModuleHost : IDisposable
{
    public ModuleHost(Action<IServiceCollection>? configure = null, params (string Name, string Json)[] rootFiles)
    {
        Root = Directory.CreateTempSubdirectory("storage-tests-").FullName;
        Environment.SetEnvironmentVariable("SDM_DATA_ROOT", Root);
        // The root files are written before Compose and Load, so settings such as Storage.json are
        // already present when the module reads them.
        foreach (var (name, json) in rootFiles)
        {
            File.WriteAllText(Path.Combine(Root, name), json);
        }

        // The configure callback edits the service collection before the module loads, which lets
        // a test add, replace or remove services.
        Container = StandInHost.Compose(configure);
        StandInHost.Load(new StorageModule(), Container);
    }

    public string Root { get; }

    public ServiceProviderContainerExtension Container { get; }

    public T Get<T>() => Container.Resolve<T>();

    public string WriteFile(params string[] segments)
    {
        // Segments are joined under Root, for example Root/Config/Default/machine.json, and the
        // file's content is a single "x".
        var path = Path.Combine([Root, .. segments]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    /// <summary>
    /// Reads today's module log, named by the date as yyyyMMdd.log under Logs.
    /// </summary>
    public string LogText() => File.ReadAllText(Path.Combine(Root, "Logs", $"{DateTime.Today:yyyyMMdd}.log"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SDM_DATA_ROOT", null);
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
            // A timer of the module may still be writing its log.
        }
    }
}
