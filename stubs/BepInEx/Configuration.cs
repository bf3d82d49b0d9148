// Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg file in BepInEx's plain text
// format ([Section], "Key = value", # comments), read when made and written by Save with each
// entry's description; entries clamp to their acceptable range, and setting a value raises
// SettingChanged and saves (SaveOnConfigSet).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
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

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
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
            $"# Acceptable value range: From {ConfigFile.ToText(MinValue)} to {ConfigFile.ToText(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal abstract object DefaultBoxed { get; }
        internal abstract object Boxed { get; set; }

        internal void SetSerializedValue(string text)
        {
            try { Boxed = ConfigFile.FromText(text, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }

        internal void WriteDescription(TextWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + ConfigFile.ToText(DefaultBoxed));
            if (Description.AcceptableValues != null)
                w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), description)
        {
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;
        public T DefaultValue { get; }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal override object DefaultBoxed => DefaultValue;
        internal override object Boxed { get => _value; set => Value = (T)value; }

        T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new("BepInEx");
        readonly BepInPlugin _owner;
        internal readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        // Values read from the file whose entries are not bound (yet); kept and saved back.
        readonly Dictionary<(string, string), string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries[(section, key)] = entry;
            if (_orphans.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath, false);
            if (_owner != null)
            {
                w.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                w.WriteLine($"## Plugin GUID: {_owner.GUID}");
                w.WriteLine();
            }
            var all = _entries.Select(e => (sk: e.Key, entry: e.Value, text: ToText(e.Value.Boxed)))
                .Concat(_orphans.Select(o => (sk: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
            foreach (var section in all.GroupBy(x => x.sk.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine($"[{section.Key}]");
                foreach (var x in section)
                {
                    w.WriteLine();
                    x.entry?.WriteDescription(w);
                    w.WriteLine($"{x.sk.Item2} = {x.text}");
                }
                w.WriteLine();
            }
        }

        void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                string[] split = line.Split('=', 2);
                if (split.Length != 2) continue;
                _orphans[(section, split[0].Trim())] = split[1].Trim();
            }
        }

        // bool as true/false, numbers in the invariant culture, enums by name (case ignored when read).
        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object FromText(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true)
            : type == typeof(string) ? text
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
