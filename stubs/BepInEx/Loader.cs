// Stand-in for the mod loader (the BepInEx 5 API): the plugin attribute and base class, the log
// source, the settings file, and the loader's own part that finds the plugin classes and starts them.
// Only the members that the plugin and the host call.
using System;
using System.Collections.Generic;
using System.Globalization;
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // The plugin's info comes from the static Loading that Start sets, so a plugin only
            // gets metadata when built inside Start; BepInEx instead reads the metadata from the
            // plugin class's own attribute.
            Info = Chainloader.Loading;
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static PluginInfo Loading;

        /// <summary>
        /// Loads the plugin assembly and adds each [BepInPlugin] class to a new game object; the
        /// settings files go to the game folder's BepInEx/config.
        /// </summary>
        public static List<BaseUnityPlugin> Start(string pluginPath, string gameFolder)
        {
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            var log = new ManualLogSource("BepInEx");
            var plugins = new List<BaseUnityPlugin>();
            Assembly assembly = Assembly.LoadFrom(pluginPath);
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                Loading = new PluginInfo { Metadata = metadata, Location = pluginPath };
                try { plugins.Add((BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type)); }
                finally { Loading = null; }
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        private void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + source.PadLeft(10) + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are not checked here; BepInEx throws ArgumentException when they hold
        /// characters the file cannot store.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDefinition Definition;
        internal string Description;
        internal object DefaultValue;
        internal abstract object Boxed { get; set; }

        internal static string Write(object value)
        {
            return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>A value that does not parse leaves the entry as it was.</summary>
        internal void Read(string text)
        {
            Type type = DefaultValue.GetType();
            // A value that fails to parse is dropped silently here; BepInEx logs a warning when it
            // ignores an unreadable value.
            try { Boxed = type.IsEnum ? Enum.Parse(type, text.Trim(), true) : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it; in BepInEx the setter also raises SettingChanged and
        /// saves the file when saving on set is on.
        /// </summary>
        public T Value { get; set; }
        internal override object Boxed { get { return Value; } set { Value = (T)value; } }
    }

    /// <summary>
    /// The settings file: [Section] headers, Key = Value lines, # comments. Entries in the file
    /// that nothing binds are kept in OrphanedEntries and written back.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path)) Load();
            if (saveOnInit) Save();
        }

        /// <summary>Takes the value the file holds, or the default, and writes the file with the entry's description.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            var existing = entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { Definition = definition, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            entries.Add(entry);
            string text;
            if (OrphanedEntries.TryGetValue(definition, out text))
            {
                OrphanedEntries.Remove(definition);
                entry.Read(text);
            }
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            var sections = entries.Select(e => e.Definition.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                foreach (ConfigEntryBase entry in entries.Where(e => e.Definition.Section == section))
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add("# Default value: " + ConfigEntryBase.Write(entry.DefaultValue));
                    lines.Add(entry.Definition.Key + " = " + ConfigEntryBase.Write(entry.Boxed));
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    lines.Add("");
                    lines.Add(orphan.Key.Key + " = " + orphan.Value);
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }

        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) OrphanedEntries[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>The loader's name for removing this instance's patches, handed on to UnpatchAll(Id).</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
