// Stand-in for BepInEx, the game's plugin loader: BaseUnityPlugin with its config file and logger,
// the plugin attributes, the chainloader's plugin registry and a call that loads an assembly's
// plugins as the chainloader does, a ConfigFile on a real .cfg file, and a console log source.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The Version argument is dropped; BepInEx's attribute keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Paths
    {
        public static string ConfigPath = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>Registers and starts each plugin class of the assembly; one whose dependency is missing is skipped.</summary>
        public static void Load(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (type.GetCustomAttributes<BepInDependency>().Any(d => !PluginInfos.ContainsKey(d.DependencyGUID))) continue;
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, unlike BepInEx, which passes log events to its
        /// registered listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine($"[Info   : {SourceName}] {data}"); }
        public void LogError(object data) { Console.WriteLine($"[Error  : {SourceName}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public string Description { get; protected set; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
        {
            this.file = file;
            Definition = definition;
            Description = description;
            value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            // Every set rewrites the whole file, even when the value is unchanged, and no
            // SettingChanged event exists. BepInEx's entry returns early on an equal value and
            // raises that event.
            set { this.value = value; file.Save(); }
        }

        public override string GetSerializedValue()
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public override void SetSerializedValue(string text)
        {
            // Only a FormatException is caught, so an out-of-range number throws OverflowException
            // here. BepInEx catches any parse failure, logs a warning and keeps the old value.
            try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    /// <summary>A .cfg file: [Section], "## description" lines, "Key = value". Values in the file that
    /// nothing has bound are kept and written back.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (orphans.TryGetValue(definition, out var text))
            {
                entry.SetSerializedValue(text);
                orphans.Remove(definition);
            }
            entries[definition] = entry;
            Save();
            return entry;
        }

        public void Reload()
        {
            orphans.Clear();
            foreach (var (_, definition, value) in Read(ConfigFilePath))
            {
                if (definition == null) continue;
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else orphans[definition] = value;
            }
        }

        /// <summary>Each line of a .cfg file, with the entry it holds and its value (null on headers,
        /// descriptions and blank lines).</summary>
        internal static IEnumerable<(string line, ConfigDefinition definition, string value)> Read(string path)
        {
            if (!File.Exists(path)) yield break;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                var at = line.StartsWith("#") ? -1 : line.IndexOf('=');
                yield return at < 0 ? (raw, null, null)
                    : (raw, new ConfigDefinition(section, line.Substring(0, at).Trim()), line.Substring(at + 1).Trim());
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            var all = entries.Keys.Concat(orphans.Keys).OrderBy(d => d.Section, StringComparer.Ordinal);
            string section = null;
            foreach (var definition in all)
            {
                if (definition.Section != section)
                {
                    section = definition.Section;
                    lines.Add("[" + section + "]");
                    lines.Add("");
                }
                if (entries.TryGetValue(definition, out var entry))
                {
                    // Only the "## " description lines precede each key. BepInEx also writes a
                    // file header and "# Setting type:" and "# Default value:" lines.
                    lines.AddRange(entry.Description.Split('\n').Select(d => "## " + d));
                    lines.Add(definition.Key + " = " + entry.GetSerializedValue());
                }
                else lines.Add(definition.Key + " = " + orphans[definition]);
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
