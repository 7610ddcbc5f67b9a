// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap); not the real loader. It loads plug-ins onto a manager object, keeps their
// settings in a cfg file and writes their log lines to the console.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The setter is public here, so a host can move the config folder; BepInEx sets this path
        /// itself at start-up and keeps its setter private.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads the plug-ins of an assembly as the loader does: each BepInPlugin type becomes a
        /// component of the one manager object.
        /// </summary>
        public static void LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
            }

            foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                ManagerObject.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        // Debug lines are left off the console, as the loader's console does by default.
        public void LogDebug(object data)
        {
        }

        private void Write(string level, object data)
        {
            System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check here that the minimum lies below the maximum, unlike BepInEx, which throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var typed = (T)value;
            return typed.CompareTo(MinValue) < 0 ? MinValue : typed.CompareTo(MaxValue) > 0 ? MaxValue : typed;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }

        public string Key { get; }

        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            Value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            // Setting a value raises no SettingChanged event here, unlike BepInEx, which tells
            // subscribers of each change.
            set { _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
        }

        public override string GetSerializedValue()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }

        // A value that can't be read keeps the current one.
        public void SetSerializedValue(string text)
        {
            try
            {
                Value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
            }
        }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;

            if (!File.Exists(path))
            {
                return;
            }

            _stored = new Dictionary<string, string>();
            string section = "";

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _stored[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The setting's value comes from the cfg file when the file exists; otherwise the file is
        /// written with the defaults.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A second Bind of the same section and key adds another entry here, where BepInEx
            // hands back the entry already bound; and the file is written only when it did not
            // exist at load, while BepInEx saves after each Bind by default.
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            _entries.Add(entry);

            if (_stored == null)
            {
                Save();
            }
            else if (_stored.TryGetValue(section + "\n" + key, out string text))
            {
                entry.SetSerializedValue(text);
            }

            return entry;
        }

        private void Save()
        {
            var lines = new List<string>();

            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");

                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("## " + entry.Description?.Description);
                    lines.Add($"{entry.Key} = {entry.GetSerializedValue()}");
                    lines.Add("");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, lines);
        }
    }
}
