/*
 * Tests how the path service lays out each storage zone under the data root, including the
 * sanitised machine-type folder. It also checks that the application state path rejects segments
 * that would leave the State root.
 */
using SDM.Core.Abstractions;

namespace Plugin.Platform.Storage.Tests;

public class StoragePathTests
{
    [Fact]
    public void Paths_PutEachZoneUnderTheDataRootWithTheSanitizedMachineType()
    {
        // The slash in the machine type "Line/A" becomes an underscore, giving the folder Line_A.
        using var host = new ModuleHost(null, ("App.json", """{ "CurrentMachineType": "Line/A" }"""));
        var paths = host.Get<IStoragePathService>();
        string Under(params string[] segments) => Path.Combine([host.Root, .. segments]);

        Assert.Equal(Under("Config", "Line_A"), paths.GetCfgRootPath());
        Assert.Equal(Under("Config", "Line_A", "g", "a.json"), paths.GetJsonFilePath("g", "a.json"));
        // The data root is the temp folder itself, and Logs sits directly under it with no
        // machine-type folder.
        Assert.Equal(host.Root, paths.GetDataRootPath());
        Assert.Equal(Under("Data", "Line_A", "x"), paths.GetDataPath("x"));
        Assert.Equal(Under("State", "Line_A"), paths.GetStatePath());
        Assert.Equal(Under("History", "Line_A"), paths.GetHistoryPath());
        Assert.Equal(Under("Backup", "Line_A"), paths.GetBackupPath());
        Assert.Equal(Under("Logs", "a.log"), paths.GetLogsPath("a.log"));
    }

    [Fact]
    public void ApplicationStatePath_StaysInsideTheStateRoot()
    {
        using var host = new ModuleHost();
        var paths = host.Get<IStoragePathService>();

        // With no segments the result is the State root itself, without a machine-type folder.
        Assert.Equal(Path.Combine(host.Root, "State"), paths.GetApplicationStatePath());
        Assert.Equal(Path.Combine(host.Root, "State", "app", "s.json"), paths.GetApplicationStatePath("app", "s.json"));
        Assert.Throws<ArgumentException>(() => paths.GetApplicationStatePath("..", "Config"));
        // The segments "..", "State2" lead to a sibling folder whose name starts with "State", so
        // the check must compare whole folders, not a text prefix.
        Assert.Throws<ArgumentException>(() => paths.GetApplicationStatePath("..", "State2"));
    }
}
