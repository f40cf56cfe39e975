// Stand-in for BepInEx: ConfigFile and ConfigEntry<T>, settings bound with defaults and descriptions, read back from and saved to a .cfg file; not the real library.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, string description)
        { ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        /// <summary>
        /// Text goes through System.ComponentModel converters here, while BepInEx converts through
        /// its TomlTypeConverter, so the written text can differ.
        /// </summary>
        internal string Text { get => TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(BoxedValue); set => BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), defaultValue, description) { value = defaultValue; }
        public T Value
        {
            get => value;
            // This only saves on a change, while BepInEx also clamps to acceptable values and
            // raises SettingChanged.
            set { if (Equals(this.value, value)) return; this.value = value; ConfigFile.Save(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// Entries are written with their description, type and default; values found in the file win over the defaults when bound.
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> read = new();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var e in entries) if (read.TryGetValue((e.Section, e.Key), out var text)) Load(e, text);
        }

        /// <summary>
        /// An unparsable value resets the entry to its default here, while BepInEx logs a warning
        /// and keeps the current value.
        /// </summary>
        static void Load(ConfigEntryBase e, string text) { try { e.Text = text; } catch (Exception) { e.BoxedValue = e.DefaultValue; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.FirstOrDefault(x => x.Section == section && x.Key == key) is ConfigEntryBase old)
                return old as ConfigEntry<T> ?? throw new ArgumentException($"The setting [{section}] {key} is already bound as {old.SettingType.Name}");
            var e = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(e);
            if (read.TryGetValue((section, key), out var text)) Load(e, text);
            Save();
            return e;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            // Only bound entries are written here, while BepInEx also writes back keys that were
            // read from the file but never bound.
            foreach (var g in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append($"\n[{g.Key}]\n");
                foreach (var e in g)
                {
                    sb.Append('\n');
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                    var conv = TypeDescriptor.GetConverter(e.SettingType);
                    sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {conv.ConvertToInvariantString(e.DefaultValue)}\n{e.Key} = {e.Text}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
