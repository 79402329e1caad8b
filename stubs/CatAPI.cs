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
            var key = new ConfigDefinition(SchemaSection, "Version");
            int.TryParse(ConfigFile.Read(config.ConfigFilePath).FirstOrDefault(l => key.Equals(l.definition)).value, out var stored);
            if (stored < options.WipeIfBelow && File.Exists(config.ConfigFilePath))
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
            foreach (var (line, definition, _) in ConfigFile.Read(config.ConfigFilePath))
            {
                if (line.Trim().StartsWith("#"))
                {
                    pending.Add(line);
                    continue;
                }
                if (definition == null || keep.Contains(definition))
                {
                    lines.AddRange(pending);
                    lines.Add(line);
                }
                pending.Clear();
            }
            File.WriteAllLines(config.ConfigFilePath, lines);
            config.Reload();
            config.Save();
        }
    }
}
