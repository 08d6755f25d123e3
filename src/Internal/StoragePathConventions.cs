/*
 * Central helpers for building storage paths. Each resolver sanitizes the machine type first and
 * then delegates to the shared Cfg and storage root defaults, so every caller gets the same
 * directory for the same raw machine type.
 */
using SDM.Core.Cfg;

namespace Plugin.Platform.Storage.Internal
{
    internal static class StoragePathConventions
    {
        /// <summary>
        /// 解析 SDM 根（SDMRoot）。
        /// </summary>
        public static string ResolveAppRootPath(string? configuredPath)
        {
            return CfgPathDefaults.Resolve(configuredPath);
        }

        /// <summary>
        /// 解析当前机型的 Cfg 目录。
        /// </summary>
        public static string ResolveCfgRootPath(string? configuredPath, string? machineType = null)
        {
            var sanitizedMachineType = SanitizeMachineType(machineType);
            return CfgPathDefaults.ResolveMachineCfgDir(sanitizedMachineType, configuredPath);
        }

        /// <summary>
        /// 解析业务数据分层根（Zone/{MachineType}）。
        /// </summary>
        public static string ResolveMachineZoneRootPath(StorageZone zone, string? configuredDataPath, string? machineType = null)
        {
            var sanitizedMachineType = SanitizeMachineType(machineType);
            return StorageRootDefaults.ResolveMachineZoneDir(zone, sanitizedMachineType, configuredDataPath);
        }

        public static string CombineRoot(string rootPath, params string[] segments)
        {
            // Null or empty segments return the root unchanged. Otherwise the segments are folded
            // left with Path.Combine, so root, "a", "b" gives root/a/b, and a rooted segment
            // replaces everything before it.
            if (segments == null || segments.Length == 0)
            {
                return rootPath;
            }

            return segments.Aggregate(rootPath, Path.Combine);
        }

        public static string SanitizeMachineType(string? machineType)
            => MachineTypePathSegment.Sanitize(machineType);
    }
}
