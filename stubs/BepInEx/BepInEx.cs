// Stand-in for BepInEx (BepInEx, BepInEx.Bootstrap, BepInEx.Logging): plug-in base class, attributes, paths, console logging and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Takes only a GUID and flags; BepInEx's BepInDependency also has a constructor with a
        /// minimum version, which this stub lacks, so the loader here never checks a dependency's
        /// version.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        static string configPath;
        // Driver: set before loading plug-ins; each plug-in's config is <ConfigPath>/<GUID>.cfg.
        public static string ConfigPath { get => configPath ??= Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"); set => configPath = value; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = Chainloader.GetMetadata(GetType()) ?? throw new InvalidOperationException("Plugin type must have a BepInPlugin attribute: " + GetType());
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info
                : new PluginInfo { Metadata = metadata, Dependencies = Chainloader.GetDependencies(GetType()), Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Unlike BepInEx's ManualLogSource, which raises log events for the registered listeners to
    /// write, this stub writes each message straight to the console, and it has no LogDebug,
    /// LogMessage or LogFatal.
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        void Log(string level, object data, bool error) => (error ? Console.Error : Console.Out).WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log("Error", data, true);
        public void LogWarning(object data) => Log("Warning", data, true);
        public void LogInfo(object data) => Log("Info", data, false);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        static bool hostLoaded;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        // Assemblies whose plug-ins (the R2API and Risk of Options stand-ins) are loaded before the first driver load.
        static readonly string[] hostPluginAssemblies = { "R2API", "RiskOfOptions" };
        public static GameObject ManagerObject { get; private set; }

        internal static BepInPlugin GetMetadata(Type type) => type.GetCustomAttribute<BepInPlugin>(false);
        internal static BepInDependency[] GetDependencies(Type type) => type.GetCustomAttributes<BepInDependency>(true).ToArray();

        // Driver API: loads every plug-in class of the assembly, dependencies first; the plug-in DLL is taken to sit in pluginFolder.
        public static List<PluginInfo> LoadPlugin(Assembly assembly, string pluginFolder)
        {
            EnsureHostPlugins();
            Type[] types;
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var pending = types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && GetMetadata(t) != null).ToList();
            var loaded = new List<PluginInfo>();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(t => GetDependencies(t).All(d => !pending.Any(p => GetMetadata(p).GUID == d.DependencyGUID))) ?? pending[0];
                pending.Remove(next);
                var info = Load(next, pluginFolder);
                if (info != null) loaded.Add(info);
            }
            return loaded;
        }

        // Driver API: loads one plug-in class; returns null when BepInEx would skip it (missing hard dependency, duplicate GUID).
        public static PluginInfo LoadPlugin(Type pluginType, string pluginFolder)
        {
            EnsureHostPlugins();
            return Load(pluginType, pluginFolder);
        }

        static void EnsureHostPlugins()
        {
            if (hostLoaded) return;
            hostLoaded = true;
            foreach (var name in hostPluginAssemblies)
            {
                Assembly assembly;
                try { assembly = Assembly.Load(new AssemblyName(name)); }
                catch (Exception e) when (e is FileNotFoundException || e is FileLoadException) { log.LogWarning($"Host plug-in assembly {name} not found"); continue; }
                LoadPlugin(assembly, Path.GetDirectoryName(assembly.Location));
            }
        }

        static PluginInfo Load(Type type, string pluginFolder)
        {
            var metadata = GetMetadata(type);
            if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("Not a BepInEx plug-in class: " + type);
            if (PluginInfos.ContainsKey(metadata.GUID)) { log.LogWarning($"{metadata.GUID} is already loaded"); return null; }
            var dependencies = GetDependencies(type);
            var missing = dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToArray();
            if (missing.Length > 0) { log.LogError($"{metadata.Name} not loaded: missing {string.Join(", ", missing)}"); return null; }
            var file = Path.GetFileName(type.Assembly.Location);
            var info = new PluginInfo { Metadata = metadata, Dependencies = dependencies, Location = Path.Combine(pluginFolder ?? "", string.IsNullOrEmpty(file) ? type.Assembly.GetName().Name + ".dll" : file) };
            PluginInfos[metadata.GUID] = info;
            log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type); }
            catch (Exception e) { PluginInfos.Remove(metadata.GUID); log.LogError($"Error loading [{metadata.Name}]: {e}"); return null; }
            return info;
        }
    }
}
