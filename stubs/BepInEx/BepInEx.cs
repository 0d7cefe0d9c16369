// Stand-in for BepInEx, the plug-in loader: the plug-in attribute and base class, the log source, the paths
// and the IL2CPP chainloader's plug-in list and loading step. The loader itself (the game's start-up hook) is
// not stood in for: the host calls the loading step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath(Path.Combine("game", "BepInEx"));
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Roots the loader's folders in a game folder, as the loader does at start.</summary>
        public static void SetGameRoot(string gameDir)
        {
            BepInExRootPath = Path.GetFullPath(Path.Combine(gameDir, "BepInEx"));
            Directory.CreateDirectory(ConfigPath);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}:{_source}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }

        public abstract void Load();
        public virtual bool Unload() => false;
    }

    public sealed class IL2CPPChainloader
    {
        public IL2CPPChainloader() => Instance = this;

        public static IL2CPPChainloader Instance { get; private set; }
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>
        /// The loading step: finds the [BepInPlugin] class, creates it with its log and its config
        /// (&lt;ConfigPath&gt;/&lt;GUID&gt;.cfg), registers it and calls Load.
        /// </summary>
        public BasePlugin LoadPlugin(Assembly assembly)
        {
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BasePlugin).IsAssignableFrom(t));
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Log = new ManualLogSource(metadata.Name);
            plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata };
            plugin.Load();
            return plugin;
        }
    }
}
