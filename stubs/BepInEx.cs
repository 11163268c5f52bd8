// Stand-in for BepInEx, the mod loader, which no registry serves: the plug-in base class, its
// config file, its log and the table of loaded plug-ins, as far as the plug-in calls them. The
// host fills Paths.ConfigPath and Chainloader.PluginInfos as the loader would. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public readonly string ProcessName;
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        // The plug-in DLL's path.
        public string Location;
    }

    public static class Paths
    {
        public static string ConfigPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // As the loader does: the plug-in's entry in PluginInfos, a config file named after its
        // GUID and a log named after the plug-in.
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[meta.GUID];
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        private void Log(string level, object data) { Console.WriteLine("[" + level + ":" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        // The value kept when value is set; fallback is the setting's default.
        internal abstract object Keep(object value, object fallback);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        internal override object Keep(object value, object fallback)
        {
            T v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;
        public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }
        /// <summary>
        /// When the value is not in the list, this stub keeps the setting's default. BepInEx's
        /// AcceptableValueList falls back to the first acceptable value instead.
        /// </summary>
        internal override object Keep(object value, object fallback) { return _values.Contains((T)value) ? value : fallback; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
        internal abstract void Load(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _default = defaultValue;
            _value = Keep(defaultValue);
        }

        public T Value
        {
            get { return _value; }
            // This stub saves the file and raises SettingChanged on every set, even when the value
            // does not change. BepInEx returns early when the new value equals the current one.
            set
            {
                _value = Keep(value);
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Keep(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Keep(value, _default);
        }

        internal override string Text { get { return Convert.ToString(_value, CultureInfo.InvariantCulture); } }

        internal override void Load(string text)
        {
            object v = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _value = Keep((T)v);
        }
    }

    // "[section]" lines, "# description" lines and "key = value" lines.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#"))
                    _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A value the file holds wins over the default; one that does not parse is dropped.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_stored.TryGetValue(section + "\n" + key, out string text))
                try { entry.Load(text); } catch (Exception) { }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// This stub writes only the description and the key line of bound entries, so values read
        /// from the file for keys that were never bound are lost on the next save. BepInEx also
        /// writes type and default-value comment lines and keeps such orphaned entries.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (StreamWriter w = new StreamWriter(_path))
                foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Section))
                {
                    w.WriteLine("[" + group.Key + "]");
                    foreach (ConfigEntryBase e in group)
                        w.WriteLine("# " + e.Description.Description + "\n" + e.Key + " = " + e.Text);
                    w.WriteLine();
                }
        }
    }
}
