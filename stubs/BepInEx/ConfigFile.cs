// Stand-in for the mod loader's config (BepInEx.Configuration): [Section] and Key = value lines, descriptions as ## comments.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// A value already in the file wins over the default; one that does not parse is replaced
        /// by the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out string text))
            {
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, value);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes every bound entry, and keeps the file's values that nothing has bound.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            var keys = entries.Select(e => (e.Section, e.Key)).ToHashSet();
            foreach (string section in entries.Select(e => e.Section).Concat(stored.Keys.Select(k => k.Item1)).Distinct())
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in entries.Where(e => e.Section == section))
                {
                    // Each entry gets only its description, default value and key lines, with no
                    // file header; BepInEx also writes a "# Setting type:" line for each entry.
                    text.Append("## ").AppendLine(entry.Description);
                    text.Append("# Default value: ").AppendLine(ConfigEntryBase.Write(entry.DefaultValue));
                    text.Append(entry.Key).Append(" = ").AppendLine(ConfigEntryBase.Write(entry.BoxedValue)).AppendLine();
                }
                foreach (var orphan in stored.Where(s => s.Key.Item1 == section && !keys.Contains(s.Key)))
                    text.Append(orphan.Key.Item2).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal static string Write(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description, T value)
            : base(file, section, key, defaultValue, description)
        {
            this.value = value;
        }

        /// <summary>
        /// Setting a new value saves the file.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                // Unlike BepInEx, no SettingChanged event is raised here, and the file is saved on
                // every change rather than only when SaveOnConfigSet is on.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue => value;
    }
}
