// Stand-in for the BepInEx loader's configuration part (BepInEx.Configuration): ConfigFile reads and writes
// a real .cfg file; entries are clamped by an AcceptableValueRange, raise SettingChanged and save on change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        /// <summary>
        /// Section and key are not checked here, unlike BepInEx, whose ConfigDefinition throws
        /// ArgumentException when either holds characters such as '=', '[', ']' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                value = Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Only the entry's own event is raised and only the file is saved; BepInEx also
                // raises a SettingChanged event on the ConfigFile, which this stub does not have.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue => Value;

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        internal override void SetSerializedValue(string text)
        {
            try
            {
                // Values are parsed with Convert.ChangeType, which fails on enums and on Unity
                // types that BepInEx's TomlTypeConverter handles, and a value that fails is
                // dropped silently here, while BepInEx logs a warning.
                m_value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
            }
        }
    }

    public class ConfigFile
    {
        private readonly object m_lock = new object();
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry;
            lock (m_lock)
            {
                ConfigEntryBase existing = m_entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
                if (existing != null) return (ConfigEntry<T>)existing;
                // Any T is accepted here, whereas BepInEx's Bind throws ArgumentException for a
                // type its TomlTypeConverter cannot convert.
                entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
                if (m_unbound.TryGetValue((section, key), out string text))
                {
                    entry.SetSerializedValue(text);
                    m_unbound.Remove((section, key));
                }
                m_entries.Add(entry);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            lock (m_lock)
            {
                var sb = new StringBuilder();
                if (m_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version).AppendLine();
                    sb.Append("## Plugin GUID: ").AppendLine(m_owner.GUID);
                }
                IEnumerable<string> sections = m_entries.Select(e => e.Definition.Section).Concat(m_unbound.Keys.Select(k => k.Item1))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.AppendLine().Append('[').Append(section).AppendLine("]");
                    foreach (ConfigEntryBase e in m_entries.Where(e => e.Definition.Section == section))
                    {
                        sb.AppendLine();
                        if (e.Description.Description.Length > 0)
                            foreach (string line in e.Description.Description.Split('\n')) sb.Append("## ").AppendLine(line.TrimEnd('\r'));
                        sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                        sb.Append("# Default value: ").AppendLine(Format(e.DefaultValue));
                        if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                        sb.Append(e.Definition.Key).Append(" = ").AppendLine(Format(e.BoxedValue));
                    }
                    foreach (KeyValuePair<(string, string), string> u in m_unbound.Where(u => u.Key.Item1 == section))
                        sb.AppendLine().Append(u.Key.Item2).Append(" = ").AppendLine(u.Value);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        private void Read()
        {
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
                int eq = line.IndexOf('=');
                if (eq > 0) m_unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        internal static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
