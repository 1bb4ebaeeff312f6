// Stand-in for the BepInEx plug-in loader (namespaces BepInEx, BepInEx.Configuration,
// BepInEx.Logging): the plug-in attributes, a base class that gives each plug-in its config file
// and logger, and config entries read from and written to that file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, unlike BepInEx, whose attribute keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency's GUID is ignored in this stub. BepInEx keeps it, and its loader checks
        /// it.
        /// </summary>
        public BepInDependency(string guid) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{_source}] {data}");
        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plug-in's settings file: values already in it are used on bind, and it is written again
    /// (sections, descriptions, Key = Value) on bind and whenever an entry's value is set.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = Path.GetFullPath(path);
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key again adds a second entry here, which Save then writes
        /// twice. BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            T value = defaultValue;
            if (_stored.TryGetValue(section + "." + key, out var text))
            {
                // A value that does not read as the entry's type leaves the default.
                try { value = (T)ConfigEntryBase.Read(typeof(T), text); }
                catch (FormatException) { }
                catch (ArgumentException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, description, value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only descriptions and Key = Value lines. BepInEx also writes a header and each
        /// setting's type, default value and acceptable range as # comments.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var entry in group)
                {
                    lines.Add("## " + entry.Description.Description);
                    lines.Add($"{entry.Key} = {ConfigEntryBase.Write(entry.BoxedValue)}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public sealed class ConfigDescription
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
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract object BoxedValue { get; }

        internal static string Write(object value) =>
            value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : value.ToString();

        internal static object Read(Type type, string text) =>
            type == typeof(KeyboardShortcut) ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text))
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description, T value)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = Clamp(value);
        }

        internal override object BoxedValue => _value;

        /// <summary>Set values are clamped to the acceptable range and saved to the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                _file.Save();
            }
        }

        private T Clamp(T value)
        {
            var acceptable = Description.AcceptableValues;
            return acceptable == null ? value : (T)acceptable.Clamp(value);
        }
    }

    /// <summary>
    /// This stub holds only a main key. BepInEx shortcuts also hold modifier keys, and IsDown then
    /// requires those to be held.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

        public KeyCode MainKey { get; }

        /// <summary>True in the frame its key went down.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }
}
