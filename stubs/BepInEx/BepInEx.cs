// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): plugin attribute and
// base class, paths set by the host, settings held in memory, log sources that print. Not
// BepInEx: only what DeepTip and the host example call.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>Set by the host.</summary>
    public static class Paths
    {
        public static string PluginPath { get; set; } = "";
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// This ConfigFile has no file behind it. BepInEx gives each plugin one stored under the
        /// config path by its GUID and loads saved values from it, so settings here start at their
        /// defaults on every run.
        /// </summary>
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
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

    public readonly struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    /// <summary>Setting Value clamps it to its range and raises SettingChanged when it changes.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(T value) => this.value = value;

        public T Value
        {
            get => value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Settings in memory; binding a section and key again gives the same entry.</summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public IEnumerable<ConfigEntryBase> Entries => entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(defaultValue) { Section = section, Key = key, Description = configDescription };
            entries.Add(entry);
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    /// <summary>Prints level, source and message.</summary>
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
