// Stand-in for BepInEx: config files in BepInEx's ini format ([Section], `Key = value`, `## description`).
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
        public abstract Type SettingType { get; }
        internal abstract object Default { get; }
        internal abstract object Current { get; }
        internal abstract void SetFromText(string text);

        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);
        internal override object Default => DefaultValue;
        internal override object Current => _value;

        // Setting a value saves the file, as BepInEx does by default.
        public T Value
        {
            get => _value;
            // Saves on every set. BepInEx saves only while its SaveOnConfigSet switch is on (the
            // default), and it also raises a SettingChanged event, which this stub does not have.
            set
            {
                _value = value;
                ConfigFile.Save();
            }
        }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        internal override void SetFromText(string text) => _value = (T)ConfigFile.FromText(text, typeof(T));
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string section, string key), ConfigEntryBase> _entries = new();
        // Values read from the file; ones not bound (yet) are written back unchanged.
        private readonly Dictionary<(string section, string key), string> _read = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            if (saveOnInit) Save();
        }

        /// <summary>
        /// This stub binds any type and converts it with Convert.ChangeType. BepInEx throws an
        /// ArgumentException for a type its TomlTypeConverter does not support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // A value the user edited applies; one that doesn't parse falls back to the default.
            if (_read.TryGetValue((section, key), out string text))
            {
                try { entry.SetFromText(text); }
                catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException) { }
            }
            _entries[(section, key)] = entry;
            Save();
            return entry;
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
                if (eq <= 0) continue;
                _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
            }
            var keys = _entries.Keys.Union(_read.Keys).ToList();
            foreach (var section in keys.Select(k => k.section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{section}]");
                sb.AppendLine();
                foreach (var k in keys.Where(k => k.section == section).OrderBy(k => k.key, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(k, out var e))
                    {
                        foreach (string line in (e.Description ?? "").Split('\n'))
                            sb.AppendLine("## " + line.TrimEnd('\r'));
                        sb.AppendLine($"# Setting type: {e.SettingType.Name}");
                        sb.AppendLine($"# Default value: {ToText(e.Default)}");
                        sb.AppendLine($"{k.key} = {ToText(e.Current)}");
                    }
                    else
                    {
                        sb.AppendLine($"{k.key} = {_read[k]}");
                    }
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        /// <summary>
        /// Strings are written as they are, so a value with a line break splits across lines in the
        /// file. BepInEx's converter escapes such characters.
        /// </summary>
        internal static string ToText(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
