// Stand-in for CatAPI, the maker's helper library: the Guard attribute that marks patch methods,
// two-language text, and the config schema and key pruning helpers, which work on the real .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace CatAPI
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class GuardAttribute : Attribute
    {
        public GuardAttribute(string id) { }
    }

    /// <summary>English and Chinese text; the conversion to string picks the game's language.</summary>
    public sealed class Lang
    {
        private readonly string en, zh;
        private Lang(string en, string zh) { this.en = en; this.zh = zh; }
        public static Lang En(string en) { return new Lang(en, en); }
        public Lang ZhCN(string zh) { return new Lang(en, zh); }
        public static explicit operator string(Lang lang) { return Localization.isZHCN ? lang.zh : lang.en; }
    }

    public sealed class ConfigSchemaOptions
    {
        public int WipeIfBelow;
    }

    public static class Harness
    {
        private const string SchemaSection = "_ConfigSchema";

        /// <summary>A file whose stored version (missing: 0) is below WipeIfBelow loses every entry;
        /// then the current version is recorded.</summary>
        public static void ApplyConfigSchema(ConfigFile config, int version, ConfigSchemaOptions options)
        {
            var stored = Entries(config).FirstOrDefault(e => e.Key.Section == SchemaSection && e.Key.Key == "Version");
            int.TryParse(stored.Value, out var storedVersion);
            if (storedVersion < options.WipeIfBelow && File.Exists(config.ConfigFilePath))
            {
                File.WriteAllText(config.ConfigFilePath, "");
                config.Reload();
            }
            config.Bind(SchemaSection, "Version", version, "Config schema version.").Value = version;
        }

        /// <summary>Drops from the file every entry not in keep, with its description, and saves.</summary>
        public static void PruneConfigKeys(ConfigFile config, params ConfigDefinition[] keep)
        {
            var lines = new List<string>();
            var pending = new List<string>();
            var section = "";
            foreach (var raw in File.ReadAllLines(config.ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) { pending.Add(raw); continue; }
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Contains("=") && !keep.Contains(new ConfigDefinition(section, line.Substring(0, line.IndexOf('=')).Trim())))
                {
                    pending.Clear();
                    continue;
                }
                lines.AddRange(pending);
                pending.Clear();
                lines.Add(raw);
            }
            File.WriteAllLines(config.ConfigFilePath, lines);
            config.Reload();
            config.Save();
        }

        private static IEnumerable<KeyValuePair<ConfigDefinition, string>> Entries(ConfigFile config)
        {
            if (!File.Exists(config.ConfigFilePath)) yield break;
            var section = "";
            foreach (var raw in File.ReadAllLines(config.ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    yield return new KeyValuePair<ConfigDefinition, string>(
                        new ConfigDefinition(section, line.Substring(0, line.IndexOf('=')).Trim()),
                        line.Substring(line.IndexOf('=') + 1).Trim());
            }
        }
    }
}
