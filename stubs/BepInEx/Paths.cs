// Stand-in for BepInEx's Paths: the folders the plugin reads, settable by the host.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _rootPath, _configPath;

        /// <summary>The BepInEx folder; defaults to "BepInEx" under the working directory.</summary>
        public static string BepInExRootPath
        {
            get => _rootPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => _rootPath = value;
        }

        /// <summary>The config folder; defaults to "config" under BepInExRootPath.</summary>
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(BepInExRootPath, "config");
            set => _configPath = value;
        }
    }
}
