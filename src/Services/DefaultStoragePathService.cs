/*
 * Resolves absolute paths for the storage layout from App.json's current machine type. The
 * constructor computes the config root, the data root and the configured data path once, and every
 * call reuses them. Config paths hang off the config root, Logs and application-level State hang
 * off the data root, and the Data, State, History and Backup zones are split per machine type
 * through StoragePathConventions. Only GetApplicationStatePath checks that the combined path stays
 * inside its root.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Cfg.Options;
using SDM.Plugin.SDK.Registration;
using Plugin.Platform.Storage.Internal;

namespace Plugin.Platform.Storage.Services
{
    /// <summary>
    /// 存储路径服务的默认实现
    /// </summary>
    [Singleton<IStoragePathService>]
    public class DefaultStoragePathService : IStoragePathService
    {
        private readonly string _configRootPath;
        private readonly string _dataRootPath;
        /// <summary>
        /// Sanitized machine type used to pick the per-machine zone folders.
        /// </summary>
        private readonly string _machineType;
        private readonly string _configuredDataPath;
        /// <summary>
        /// App.json is read once here, so every root is fixed for the lifetime of this singleton.
        /// </summary>
        public DefaultStoragePathService(
            ICfgFile cfgFile,
            ILogService logger)
        {
            var appOptions = cfgFile.Load<AppOptions>(
                "App.json",
                CfgScope.App);
            _machineType = StoragePathConventions.SanitizeMachineType(appOptions.CurrentMachineType);
            _configRootPath = StoragePathConventions.ResolveCfgRootPath(
                StorageRootDefaults.Resolve(null),
                appOptions.CurrentMachineType);
            _configuredDataPath = StorageRootDefaults.Resolve(null);

            _dataRootPath = StorageRootDefaults.Resolve(StorageRootDefaults.Resolve(null));
        }

        /// <summary>
        /// 获取 Config 根目录（不追加 machineType，.../Data/Config）
        /// </summary>
        public string GetCfgRootPath()
        {
            return _configRootPath;
        }

        /// <summary>
        /// 获取 Config 下的配置文件绝对路径（.../Data/Config/{groups}/{file}）
        /// </summary>
        /// <param name="segments">相对 Config 根的段（最后一段为文件名）。</param>
        /// <returns>配置文件路径。</returns>
        public string GetJsonFilePath(params string[] segments)
        {
            return StoragePathConventions.CombineRoot(_configRootPath, segments);
        }

        /// <summary>
        /// 获取 Config 下的目录绝对路径（.../Data/Config/{segments}）。
        /// </summary>
        /// <param name="segments">相对路径段。</param>
        /// <returns>绝对路径。</returns>
        public string GetDirectoryPath(params string[] segments)
        {
            // Identical combination to GetJsonFilePath; the two differ only in whether the last
            // segment names a file or a folder.
            return StoragePathConventions.CombineRoot(_configRootPath, segments);
        }

        /// <summary>
        /// 获取独立 Data 根目录（.../Data）。
        /// </summary>
        public string GetDataRootPath()
        {
            return _dataRootPath;
        }

        /// <summary>
        /// 获取 Data/{machineType}/Data/ 下的路径
        /// </summary>
        /// <param name="segments">相对 Data/{machineType}/Data 的段。</param>
        /// <returns>绝对路径。</returns>
        public string GetDataPath(params string[] segments)
        {
            // Per-machine zones go through CombineMachineZone, which combines the configured data
            // path with the sanitized machine type.
            return CombineMachineZone(StorageZone.Data, segments);
        }

        /// <summary>
        /// 获取 Data/{machineType}/State/ 下的路径
        /// </summary>
        /// <param name="segments">相对 Data/{machineType}/State 的段。</param>
        /// <returns>绝对路径。</returns>
        public string GetStatePath(params string[] segments)
        {
            return CombineMachineZone(StorageZone.State, segments);
        }

        /// <summary>
        /// 获取应用级 State 下的路径（.../Data/State/{segments}），不按机型拆分。
        /// </summary>
        /// <param name="segments">相对 .../Data/State 的段。</param>
        /// <returns>绝对路径。</returns>
        public string GetApplicationStatePath(params string[] segments)
        {
            // Normalizes the State root under the data root, joins the segments, and normalizes
            // again so '..' collapses. Segments ['x','..','y'] resolve to <root>/y and pass;
            // ['..','Config'] land beside State and throw ArgumentException.
            var root = Path.GetFullPath(Path.Combine(_dataRootPath, StorageZone.State.ToString()));
            // With no segments the root itself is returned. A rooted segment makes Path.Combine
            // discard everything before it, and the check below then rejects the result.
            var combined = segments is { Length: > 0 } ? Path.Combine([root, .. segments]) : root;
            var fullPath = Path.GetFullPath(combined);
            // The comparison ignores case, and the separator appended to the root keeps a sibling
            // such as State2 from passing as a child of State.
            if (!string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("应用级 State 路径不得越出 State 根目录。", nameof(segments));
            }

            return fullPath;
        }

        /// <summary>
        /// 获取 Data/{machineType}/History/ 下的路径
        /// </summary>
        /// <param name="segments">相对 Data/{machineType}/History 的段。</param>
        /// <returns>绝对路径。</returns>
        public string GetHistoryPath(params string[] segments)
        {
            return CombineMachineZone(StorageZone.History, segments);
        }

        /// <summary>
        /// 获取 Logs 下的路径（独立 Logs 根，不按机型拆分）
        /// </summary>
        /// <param name="segments">相对 Logs 根的段。</param>
        /// <returns>绝对路径。</returns>
        public string GetLogsPath(params string[] segments)
        {
            // Logs sits directly under the data root and is not split by machine type.
            var logsRoot = Path.Combine(_dataRootPath, StorageZone.Logs.ToString());
            return StoragePathConventions.CombineRoot(logsRoot, segments);
        }

        /// <summary>
        /// 获取 Data/{machineType}/Backup/ 下的路径
        /// </summary>
        /// <param name="segments">相对 Data/{machineType}/Backup 的段。</param>
        /// <returns>绝对路径。</returns>
        public string GetBackupPath(params string[] segments)
        {
            return CombineMachineZone(StorageZone.Backup, segments);
        }

        /// <summary>
        /// The zone root is resolved on every call from the stored configured data path and machine
        /// type.
        /// </summary>
        private string CombineMachineZone(StorageZone zone, string[] segments)
        {
            var zoneRoot = StoragePathConventions.ResolveMachineZoneRootPath(zone, _configuredDataPath, _machineType);
            return StoragePathConventions.CombineRoot(zoneRoot, segments);
        }
    }
}
