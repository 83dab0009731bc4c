// Stand-in for BepInEx's config file and entries (the real loader cannot be had here): a plain
// [Section] / "Key = value" text file under the game folder, rewritten after each Bind so it holds
// every bound setting with its description, type and default; values read from disk win, and
// unknown keys found in the file are kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object _sync = new object();
        private readonly BepInPlugin _owner;
        private readonly List<IConfigEntry> _entries = new List<IConfigEntry>();
        /// <summary>Values read from disk that no Bind has claimed yet, in file order.</summary>
        private readonly List<(string Section, string Key, string Value)> _orphans = new List<(string, string, string)>();

        /// <summary>Full path of the file; a relative path is taken from the current directory (the game folder).</summary>
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        /// <summary>Returns the setting under section and key, taking its value from the file when it parses, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (_sync)
            {
                var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (existing != null)
                    return existing as ConfigEntry<T> ?? throw new ArgumentException("Setting [" + section + "] " + key + " is already bound as " + existing.TypeName);

                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                var i = _orphans.FindIndex(o => o.Section == section && o.Key == key);
                if (i >= 0)
                {
                    var text = _orphans[i].Value;
                    _orphans.RemoveAt(i);
                    if (TomlConvert.TryParse(text, out T parsed)) entry.SetSilently(parsed);
                    else Log.LogWarning("Config value of setting [" + section + "] " + key + " could not be parsed and will be ignored: " + text);
                }
                _entries.Add(entry);
                // This stub rewrites the file on every Bind. BepInEx saves there only while its
                // SaveOnConfigSet property is true, and this stub has no such property.
                Save();
                return entry;
            }
        }

        private void Load()
        {
            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) _orphans.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
        }

        /// <summary>Writes every bound setting and every unknown key kept from the file.</summary>
        public void Save()
        {
            lock (_sync)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                    sb.AppendLine();
                }
                var sections = _entries.Select(e => e.Section).Concat(_orphans.Select(o => o.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.AppendLine("[" + section + "]");
                    sb.AppendLine();
                    foreach (var e in _entries.Where(e => e.Section == section))
                    {
                        if (!string.IsNullOrEmpty(e.Description))
                            foreach (var d in e.Description.Split('\n'))
                                sb.AppendLine("## " + d.TrimEnd('\r'));
                        sb.AppendLine("# Setting type: " + e.TypeName);
                        sb.AppendLine("# Default value: " + e.DefaultText);
                        sb.AppendLine(e.Key + " = " + e.ValueText);
                        sb.AppendLine();
                    }
                    foreach (var o in _orphans.Where(o => o.Section == section))
                    {
                        sb.AppendLine(o.Key + " = " + o.Value);
                        sb.AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }

    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        string TypeName { get; }
        string DefaultText { get; }
        string ValueText { get; }
    }

    /// <summary>One bound setting; setting Value saves the file.</summary>
    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile _file;
        private T _value;

        public T DefaultValue { get; }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                // Each set saves, even when the value is unchanged, and raises no SettingChanged
                // event. BepInEx raises SettingChanged on a change and saves only while
                // SaveOnConfigSet is true.
                _file.Save();
            }
        }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            _value = defaultValue;
            Description = description;
        }

        internal void SetSilently(T value) => _value = value;
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        string IConfigEntry.TypeName => typeof(T).Name;
        string IConfigEntry.DefaultText => TomlConvert.ToText(DefaultValue);
        string IConfigEntry.ValueText => TomlConvert.ToText(_value);
    }

    /// <summary>Text form of the setting types the stand-in supports: bool, int, float and string (invariant culture, strings as written).</summary>
    internal static class TomlConvert
    {
        public static string ToText<T>(T value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            null => string.Empty,
            _ => value.ToString(),
        };

        /// <summary>
        /// Only string, bool, int and float are handled; any other type throws
        /// NotSupportedException in this stub. BepInEx's type converters also cover types such as
        /// enums and double.
        /// </summary>
        public static bool TryParse<T>(string text, out T value)
        {
            object parsed;
            if (typeof(T) == typeof(string)) parsed = text;
            else if (typeof(T) == typeof(bool)) parsed = bool.TryParse(text, out var b) ? b : null;
            else if (typeof(T) == typeof(int)) parsed = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
            else if (typeof(T) == typeof(float)) parsed = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : null;
            else throw new NotSupportedException("Setting type " + typeof(T).Name + " is not supported by the stand-in");
            value = parsed == null ? default : (T)parsed;
            return parsed != null;
        }
    }
}
