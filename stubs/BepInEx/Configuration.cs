// Stand-in for BepInEx's settings: ConfigFile reads BepInEx/config/<GUID>.cfg and writes it when a setting
// the file lacks is bound and when a value changes, entries raise SettingChanged, and KeyboardShortcut is a
// key with its modifiers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, string> saved = new Dictionary<ConfigDefinition, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value saved in the file for this section and key, else the default, and then written to the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var def = new ConfigDefinition(section, key);
            // Each Bind makes a new entry, so binding the same section and key twice keeps both
            // and Save writes the key twice, where BepInEx returns the entry already bound.
            var e = new ConfigEntry<T>(def, defaultValue, description);
            bool held = saved.TryGetValue(def, out string text);
            if (held)
                try { e.Value = (T)Text.Parse(text, typeof(T)); } catch (FormatException) { }
            entries.Add(e);
            e.File = this;
            if (!held) Save();
            return e;
        }

        public void Save()
        {
            var sb = new StringBuilder("## Settings file was created by plugin " + owner.Name + " v" + owner.Version + "\n## Plugin GUID: " + owner.GUID + "\n");
            foreach (var group in entries.GroupBy(e => e.Definition.Section))
            {
                sb.Append("\n[").Append(group.Key).Append("]\n");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description.Description)) sb.Append("\n## ").Append(e.Description.Description).Append('\n');
                    else sb.Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    // No line is written for the description's AcceptableValues, where BepInEx
                    // adds one to the entry's comments.
                    sb.Append("# Default value: ").Append(Text.Format(e.DefaultValue)).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(Text.Format(e.BoxedValue)).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    /// <summary>How each setting type is written in the .cfg file.</summary>
    static class Text
    {
        public static string Format(object v)
            => v is bool b ? (b ? "true" : "false") : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        public static object Parse(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(int)) return int.Parse(s, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return float.Parse(s, CultureInfo.InvariantCulture);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(s);
            throw new FormatException("no text form for " + t.Name);
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase { }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        public abstract object DefaultValue { get; }
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description) { Definition = definition; Description = description; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        readonly T defaultValue;
        internal ConfigFile File;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(definition, description)
        {
            value = this.defaultValue = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                // The value is stored as given, where BepInEx first clamps it to the description's
                // AcceptableValues range or list.
                if (Equals(this.value, value)) return;
                this.value = value;
                File?.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue => value;
        public override object DefaultValue => defaultValue;
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => mods ?? new KeyCode[0];
        readonly KeyCode[] mods;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; mods = modifiers; }

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>"F8", or the modifiers first: "LeftControl + F7". The same text is saved in the file.</summary>
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }));

        internal static KeyboardShortcut Parse(string s)
        {
            if (s == "Not set") return new KeyboardShortcut(KeyCode.None);
            KeyCode[] keys = s.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }

        public override bool Equals(object o) => o is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
