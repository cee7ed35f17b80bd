// Stand-in for the mod loader (BepInEx): the plugin attribute, the plugin base class, settings and
// logging, written from the mod's calls. Settings are kept in memory; no file is written.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes one line a call to the console, with its level and source.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        /// <summary>
        /// An unknown section and key makes the indexer over these entries return null in this
        /// stub. In BepInEx the same indexer throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();

        /// <summary>The entry of that section and key, or null; as a settings manager finds it.</summary>
        public ConfigEntryBase this[string section, string key] =>
            entries.TryGetValue(section + "." + key, out var entry) ? entry : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string id = section + "." + key;
            if (entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(configDescription, defaultValue);
            entries.Add(id, entry);
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>Sets the value from its text form, as a settings manager does.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigDescription description;
        private T value;

        internal ConfigEntry(ConfigDescription description, T defaultValue)
        {
            this.description = description;
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Clamped by the description's acceptable range; a change raises SettingChanged.</summary>
        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// In this stub, text that does not convert throws from here. BepInEx parses through its
        /// own TOML converters, and on failure it logs a warning and leaves the value as it was.
        /// </summary>
        public override void SetSerializedValue(string text) =>
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        private T Clamp(T candidate) =>
            description?.AcceptableValues != null ? (T)description.AcceptableValues.Clamp(candidate) : candidate;
    }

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
    }
}
