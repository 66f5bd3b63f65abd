// Replacement of BepInEx 5's configuration: entries bound to a .cfg file with sections,
// descriptions and defaults. Own code, written from what the plug-in calls.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal abstract void SetSerializedValue(string text);

        public string GetSerializedValue()
        {
            return ConfigFile.Serialize(BoxedValue);
        }

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnEntryChanged();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description)
        {
            m_value = defaultValue;
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue => m_value;

        /// <summary>Setting a new value raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                OnSettingChanged();
            }
        }

        /// <summary>
        /// A value read here from the file, in Bind or Reload, raises no SettingChanged and
        /// triggers no save. Only FormatException is caught, so an ArgumentException from
        /// Enum.Parse or an OverflowException from Convert.ChangeType leaves the method. BepInEx's
        /// SetSerializedValue assigns through BoxedValue, which raises SettingChanged, and logs and
        /// ignores any value it can't convert.
        /// </summary>
        internal override void SetSerializedValue(string text)
        {
            try
            {
                m_value = (T)ConfigFile.Deserialize(text, typeof(T));
            }
            catch (FormatException)
            {
                // An unreadable value in the file keeps the default.
            }
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values read from the file that no entry has been bound to yet; they are kept on save.
        private readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Reload runs even when the file is missing, and then returns at once. A saveOnInit of
        /// true always saves, so an existing file is rewritten here. BepInEx reloads only a file
        /// that exists, and saves on init only when there is none.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Any T is accepted here, and its values are converted with Convert.ChangeType. BepInEx's
        /// Bind throws ArgumentException for a type that its TomlTypeConverter has no converter
        /// for.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase existing in m_entries)
            {
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // A value already in the file wins over the default.
            if (m_orphans.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
                m_orphans.Remove((section, key));
            }
            m_entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            m_orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                ConfigEntryBase entry = m_entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.SetSerializedValue(value);
                else m_orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            if (m_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                text.AppendLine("## Plugin GUID: " + m_owner.GUID);
                text.AppendLine();
            }
            IEnumerable<string> sections = m_entries.Select(e => e.Section).Concat(m_orphans.Keys.Select(k => k.Item1))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (ConfigEntryBase entry in m_entries.Where(e => e.Section == section))
                {
                    foreach (string line in (entry.Description ?? "").Split('\n'))
                        text.AppendLine("## " + line);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Serialize(entry.DefaultValue));
                    text.AppendLine(entry.Key + " = " + entry.GetSerializedValue());
                    text.AppendLine();
                }
                foreach (KeyValuePair<(string, string), string> orphan in m_orphans.Where(o => o.Key.Item1 == section))
                {
                    text.AppendLine(orphan.Key.Item2 + " = " + orphan.Value);
                    text.AppendLine();
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnEntryChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
