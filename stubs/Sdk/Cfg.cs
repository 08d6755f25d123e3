// Stand-in for the host SDK's configuration and path conventions (SDM.Core.Cfg): every root is the
// configured path, else the SDM_DATA_ROOT environment variable, else "Data" beside the program.
using System.IO;

namespace SDM.Core.Cfg
{
    /// <summary>按文件名读取配置。</summary>
    public interface ICfgFile
    {
        T Load<T>(string fileName, CfgScope scope) where T : new();
    }

    public enum CfgScope { Global, App }

    /// <summary>配置类对应的文件名（不含扩展名）。</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CfgPathAttribute(string path) : Attribute
    {
        public string Path { get; } = path;
    }

    public enum StorageZone { Data, State, History, Logs, Backup }

    /// <summary>数据根目录与业务分区（Zone/{MachineType}）。</summary>
    public static class StorageRootDefaults
    {
        public static string Resolve(string? configured)
        {
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }

            var fromEnvironment = Environment.GetEnvironmentVariable("SDM_DATA_ROOT");
            return string.IsNullOrWhiteSpace(fromEnvironment)
                ? Path.Combine(AppContext.BaseDirectory, "Data")
                : fromEnvironment;
        }

        public static string ResolveMachineZoneDir(StorageZone zone, string machineType, string? configured)
            => Path.Combine(Resolve(configured), zone.ToString(), machineType);
    }

    /// <summary>配置根目录（应用自身的 App.json、Storage.json 位于其顶层）与机型 Cfg 目录。</summary>
    public static class CfgPathDefaults
    {
        public static string Resolve(string? configured) => StorageRootDefaults.Resolve(configured);

        public static string ResolveMachineCfgDir(string machineType, string? configured)
            => Path.Combine(Resolve(configured), "Config", machineType);
    }

    /// <summary>把机型名变成单个安全的目录名。</summary>
    public static class MachineTypePathSegment
    {
        public static string Sanitize(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Default";
            }

            // Only letters, digits, '-' and '_' stay, so no separator or ".." can leave the zone.
            return new string(value.Trim().Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        }
    }
}

namespace SDM.Core.Cfg.Options
{
    /// <summary>应用配置（App.json）。</summary>
    public sealed class AppOptions
    {
        public string? CurrentMachineType { get; set; }
    }
}
