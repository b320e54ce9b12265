/*
 * Stand-in for the BepInEx 6 IL2CPP loader's plug-in surface: the plug-in attribute and base
 * class, a log source that writes to the console, and a config file read from
 * BepInEx/config/<GUID>.cfg in the working directory. Nothing here loads plug-ins; the host
 * constructs the plug-in and calls Load, as the loader does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute.");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Section, then key, to the text after '='.
        private readonly Dictionary<string, Dictionary<string, string>> _values = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            Dictionary<string, string>? section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    _values[line[1..^1].Trim()] = section = new Dictionary<string, string>();
                else if (section != null && line.IndexOf('=') is int eq and > 0 && !line.StartsWith('#'))
                    section[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call builds a new entry and nothing is written to the file, whereas the real
        /// ConfigFile hands back the existing entry for a key that is already bound and saves the
        /// defaults to disk.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(description.AcceptableValues) { Value = defaultValue };
            if (_values.TryGetValue(definition.Section, out var keys) && keys.TryGetValue(definition.Key, out string? text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) => (Section, Key) = (section, key);
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
            => (Description, AcceptableValues) = (description, acceptableValues);
        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase? _acceptable;
        private T _value = default!;
        internal ConfigEntry(AcceptableValueBase? acceptable) => _acceptable = acceptable;

        // A value outside the acceptable range is brought back into it.
        public T Value
        {
            get => _value;
            set => _value = _acceptable == null ? value : (T)_acceptable.Clamp(value!);
        }
    }
}
