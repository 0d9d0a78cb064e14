// Stand-in for BepInEx's plugin base and attributes: only the members the plugin uses.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }

        public string DependencyGUID { get; }
    }

    /// <summary>
    /// Like BepInEx, the config file is "&lt;GUID&gt;.cfg" in Paths.ConfigPath and the log source is
    /// named after the plugin; both are made on first use, so the host sets Paths first.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        private BepInPlugin Metadata => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));

        public ConfigFile Config =>
            _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Metadata?.GUID ?? GetType().FullName) + ".cfg"), false, Metadata);

        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Metadata?.Name ?? GetType().Name);
    }
}
