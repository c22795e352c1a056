// Stand-in for BepInEx.Paths: the BepInEx folders, under a root the host can set
// (default: "BepInEx" in the current directory).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string root;

        /// <summary>Roots every path in that folder (null goes back to the default).</summary>
        public static void SetBepInExRootPath(string path) { root = path == null ? null : Path.GetFullPath(path); }

        public static string BepInExRootPath => root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string GameRootPath => Path.GetDirectoryName(BepInExRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
    }
}
