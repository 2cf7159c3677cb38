// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin with its Logger and
// Config, Paths, a .cfg-backed ConfigFile (Bind reads the file, Save writes it, SettingChanged fires on a
// changed Value) and a log source that prints and keeps its lines.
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
        /// <summary>
        /// The Version argument is dropped and no Version property is kept, while BepInEx's
        /// attribute parses the version and exposes it as Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored here, so no dependency is recorded or checked, unlike
        /// BepInEx, which keeps the GUID and flags and uses them when loading plug-ins.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        static Paths() => SetRoot(Path.Combine(Environment.CurrentDirectory, "BepInEx"));
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }

        /// <summary>Host part: where BepInEx's folder is.</summary>
        public static void SetRoot(string root)
        {
            ConfigPath = Path.Combine(root, "config");
            CachePath = Path.Combine(root, "cache");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>Every line logged, as "[Level] message".</summary>
        public readonly List<string> Lines = new();

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// Each line goes straight to the console and into Lines; BepInEx instead raises a log
        /// event that its registered listeners write out.
        /// </summary>
        private void Log(string level, object data)
        {
            Lines.Add($"[{level}] {data}");
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fromFile = new();
        private readonly List<ConfigEntryBase> entries = new();
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            foreach (string raw in File.Exists(configPath) ? File.ReadAllLines(configPath) : Array.Empty<string>())
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (eq > 0 && !line.StartsWith('#')) fromFile[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            if (saveOnInit) Save();
        }

        /// <summary>
        /// A second Bind of the same section and key adds another entry here, where BepInEx hands
        /// back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            // Nothing is saved by Bind or by a later Value change; BepInEx writes the file after
            // both while SaveOnConfigSet is on, as it is by default.
            if (fromFile.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            // Only bound entries are written, so keys read from the file but never bound are lost;
            // BepInEx keeps such entries and writes them back.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section))
            {
                writer.WriteLine($"[{section.Key}]\n");
                foreach (ConfigEntryBase e in section)
                    writer.WriteLine($"## {e.Description?.Description}\n# Default value: {e.Serialize(e.DefaultValue)}\n{e.Definition.Key} = {e.Serialize(e.BoxedValue)}\n");
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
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
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, defaultValue, description) => value = defaultValue;

        /// <summary>Kept within its acceptable values; a change fires the file's SettingChanged.</summary>
        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamped(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        private T Clamped(T read) => Description?.AcceptableValues is { } range ? (T)range.Clamp(read) : read;

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void SetSerializedValue(string text)
        {
            // Only FormatException is caught, so text such as an out-of-range number throws out of
            // Bind; BepInEx catches any conversion failure, logs a warning and keeps the value.
            try { value = Clamped((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { } // an unreadable value keeps the default
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }
}
