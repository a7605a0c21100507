// Stand-in for the BepInEx mod loader, which can't be had here: the plug-in attributes, BaseUnityPlugin with its
// Logger and Config, the log source and the settings file. Only the members that the plug-in and the other
// stand-ins call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The log is named after the plug-in; the settings are BepInEx/config/&lt;GUID&gt;.cfg under the working
        /// folder.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console with its level and source.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads the file's "[Section]" and "Key = Value" lines; Bind takes the value from there if it is there, else the
    /// default. The same section and key give the same entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0 && !line.StartsWith("#"))
                {
                    _values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\n" + key;
            if (_entries.TryGetValue(id, out object bound)) return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(defaultValue, configDescription?.AcceptableValues);
            if (_values.TryGetValue(id, out string text))
            {
                try
                {
                    entry.Value = typeof(T) == typeof(KeyboardShortcut)
                        ? (T)(object)new KeyboardShortcut(Enum.Parse<KeyCode>(text, true))
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException)
                {
                    Console.WriteLine($"[Warning:BepInEx] [{section}] {key} = {text} can't be read; using {defaultValue}.");
                }
            }
            _entries[id] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase _acceptableValues;
        private T _value;

        internal ConfigEntry(T defaultValue, AcceptableValueBase acceptableValues)
        {
            _acceptableValues = acceptableValues;
            Value = defaultValue;
        }

        /// <summary>Kept within the entry's acceptable values.</summary>
        public T Value
        {
            get => _value;
            set => _value = _acceptableValues == null ? value : (T)_acceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }

    /// <summary>A main key alone; KeyCode.None is never pressed.</summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }

        /// <summary>The main key is held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey);

        /// <summary>The main key was pressed this frame.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
    }
}
