// Stand-in for BepInEx 6 (IL2CPP flavour): plug-in attribute, paths, base plug-in and the loader.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = "BepInEx";
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", meta.GUID + ".cfg"));
        }

        public abstract void Load();

        /// <summary>Creates T through its (nint) constructor and hands it to the frame loop.</summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), Il2CppSystem.Object.Allocate());
            UnityEngine.Frame.Add(component);
            return component;
        }
    }

    /// <summary>What BepInEx does at game start: every [BepInPlugin] class of BepInEx/plugins is created and loaded.</summary>
    public static class IL2CPPChainloader
    {
        public static void Run(string bepInExRoot)
        {
            Paths.BepInExRootPath = bepInExRoot;
            var plugins = Path.Combine(bepInExRoot, "plugins");
            Directory.CreateDirectory(plugins);
            foreach (var file in Directory.GetFiles(plugins, "*.dll"))
            {
                // One copy of an assembly per process, as in the game.
                var name = AssemblyName.GetAssemblyName(file);
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name.FullName)
                    ?? Assembly.LoadFrom(file);
                foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    var plugin = (BasePlugin)Activator.CreateInstance(type);
                    plugin.Load();
                }
            }
        }
    }
}
