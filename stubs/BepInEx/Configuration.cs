// Stand-in for the mod loader's configuration (BepInEx.Configuration): a real, plain .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Section and key go unchecked here, while BepInEx's ConfigDefinition throws on a null or
        /// blank name, surrounding whitespace, or characters such as = and [ ] that the file cannot
        /// hold.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = def;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal static string Write(object v)
        {
            return v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v is bool b ? (b ? "true" : "false") : v?.ToString() ?? "";
        }

        // A value that does not parse as the setting's type leaves the current one.
        internal void Read(string text)
        {
            Type t = DefaultValue.GetType();
            // A value that does not parse is dropped silently here, while BepInEx logs a warning
            // naming the setting and the text.
            try
            {
                BoxedValue = t.IsEnum ? Enum.Parse(t, text.Trim(), true)
                    : t == typeof(string) ? text
                    : Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, string description)
            : base(file, def, defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                // Every set saves while SaveOnConfigSet is on, even when the value is unchanged.
                // BepInEx returns early on an equal value, and otherwise raises SettingChanged,
                // which this stub does not have.
                _value = value;
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file that no Bind has claimed yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } =
            new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase known))
            {
                return (ConfigEntry<T>)known;
            }
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            _order.Add(def);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (OrphanedEntries.TryGetValue(def, out string text))
            {
                entry.Read(text);
                OrphanedEntries.Remove(def);
            }
            SaveOnConfigSet = save;
            if (save)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, the rest stay orphaned.</summary>
        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            // OrphanedEntries is not cleared first, so keys removed from the file stay orphaned
            // and Save writes them back. BepInEx clears them at the start of Reload.
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out ConfigEntryBase entry))
                {
                    entry.Read(value);
                }
                else
                {
                    OrphanedEntries[def] = value;
                }
            }
            SaveOnConfigSet = save;
        }

        public void Save()
        {
            // Sections follow the order of first binding, then orphaned ones, while BepInEx sorts
            // sections by name and also writes a "# Setting type" line for each entry.
            var sections = new List<string>();
            foreach (ConfigDefinition d in _order)
            {
                if (!sections.Contains(d.Section)) sections.Add(d.Section);
            }
            foreach (ConfigDefinition d in OrphanedEntries.Keys)
            {
                if (!sections.Contains(d.Section)) sections.Add(d.Section);
            }
            var sb = new StringBuilder();
            foreach (string s in sections)
            {
                sb.Append('[').Append(s).Append("]\n\n");
                foreach (ConfigDefinition d in _order)
                {
                    if (d.Section != s) continue;
                    ConfigEntryBase e = _entries[d];
                    foreach (string l in (e.Description ?? "").Split('\n'))
                    {
                        sb.Append("## ").Append(l).Append('\n');
                    }
                    if (e.DefaultValue.GetType().IsEnum)
                    {
                        sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.DefaultValue.GetType()))).Append('\n');
                    }
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    sb.Append(d.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append("\n\n");
                }
                foreach (KeyValuePair<ConfigDefinition, string> o in OrphanedEntries)
                {
                    if (o.Key.Section == s) sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
