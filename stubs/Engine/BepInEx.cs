// Stand-in for the BepInEx 5 loader API that the plug-in calls: the plug-in attribute and base
// class, config entries and the log source. Settings come from command-line `Section.Key=value`
// pairs instead of a config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();

        protected BaseUnityPlugin()
        {
            // A class without the BepInPlugin attribute gets a log source named after its type
            // here, whereas BepInEx 5 throws when such a plug-in is constructed.
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>The same section and key give the same entry; a new entry starts at its default,
        /// then takes a `Section.Key=value` command-line argument if one is given.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string name = section + "." + key;
            if (entries.TryGetValue(name, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            // Convert.ChangeType throws InvalidCastException for an enum setting and
            // FormatException for unparsable text, whereas BepInEx's own converters also read
            // enums.
            foreach (var arg in Environment.GetCommandLineArgs())
                if (arg.StartsWith(name + "=", StringComparison.Ordinal))
                    entry.Value = (T)Convert.ChangeType(arg.Substring(name.Length + 1), typeof(T), CultureInfo.InvariantCulture);
            entries[name] = entry;
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        T value;
        public ConfigDescription Description { get; }
        public event EventHandler SettingChanged;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Description = description;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Nothing here checks that MinValue is not above MaxValue, whereas BepInEx throws
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
