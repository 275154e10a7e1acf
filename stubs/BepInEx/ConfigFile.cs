// Stand-in for BepInEx: the plugin's .cfg file, its entries, descriptions and acceptable-value lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file whose setting nobody has bound yet; kept and written back.
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // An existing entry is returned as is; a value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            // A second Bind with another type fails on this cast, as in BepInEx, but nothing
            // checks that the type can be stored as text: an unsupported type only shows up when a
            // value is read back, where the error is logged and the value ignored.
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            if (orphans.TryGetValue((section, key), out string text))
            {
                orphans.Remove((section, key));
                entry.SetSerializedValue(text);
            }
            // This saves on every new binding, while BepInEx saves only when its SaveOnConfigSet
            // switch is on, and this stub has no such switch.
            Save();
            return entry;
        }

        // Reads every "Key = value" line under its [Section]; lines starting with # are comments.
        public void Reload()
        {
            string section = "";
            // Orphans from an earlier read stay in place here, while BepInEx clears its orphaned
            // entries at the start of a reload and then raises a reload event, which this stub
            // lacks.
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                string key = split[0].Trim(), value = split[1].Trim();
                var entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.SetSerializedValue(value);
                else orphans[(section, key)] = value;
            }
        }

        // Rewrites the whole file: header, then each section (sorted) with its settings.
        public void Save()
        {
            var all = entries.Select(e => (section: e.Section, key: e.Key, entry: e, value: e.GetSerializedValue()))
                .Concat(orphans.Select(o => (section: o.Key.Item1, key: o.Key.Item2, entry: (ConfigEntryBase)null, value: o.Value)));
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                sb.AppendLine($"## Plugin GUID: {owner.GUID}");
                sb.AppendLine();
            }
            foreach (var group in all.GroupBy(s => s.section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{group.Key}]");
                foreach (var s in group)
                {
                    sb.AppendLine();
                    s.entry?.WriteDescription(sb);
                    sb.AppendLine($"{s.key} = {s.value}");
                }
                sb.AppendLine();
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => ToText(BoxedValue);

        internal void SetSerializedValue(string text)
        {
            try { BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception e) { Chainloader.Log.LogWarning($"Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ToText(DefaultValue));
            // For an enum marked [Flags], BepInEx also writes a line on how to combine values, and
            // this stub does not.
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }

        // Invariant culture, bools as true/false, floats round-trippable.
        internal static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typed;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            typed = Clamp(defaultValue);
        }

        // Setting a different value saves the file.
        public T Value
        {
            get => typed;
            set
            {
                value = Clamp(value);
                if (Equals(typed, value)) return;
                typed = value;
                // No SettingChanged event is raised, unlike BepInEx, so a change only saves the
                // file.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    // A value not in the list is replaced by the list's first value.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v)) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }
}
