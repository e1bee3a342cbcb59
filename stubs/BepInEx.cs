/*
 * Stand-in for the BepInEx mod loader's plug-in API: the plug-in attributes, the log source, the IL2CPP plug-in
 * base class, the config file (which really reads and writes its file) and the loader's Harmony.PatchAll(Type).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibilityAttribute : Attribute
    {
        public BepInIncompatibilityAttribute(string IncompatibilityGUID) { }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log source; each message is one console line tagged with its level and the source.</summary>
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>
    /// The loader keeps its interpolated-string log handlers in this namespace. The stand-in's log methods take the
    /// finished text instead, so this marker only makes the namespace exist for the plug-in's using directive.
    /// </summary>
    public static class InterpolatedLogging { }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>
    /// Base of an IL2CPP plug-in. As the loader does, the constructor gives the plug-in a config file at
    /// ./BepInEx/config/GUID.cfg and a log source named after its BepInPlugin attribute; the host then calls Load.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPluginAttribute>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), false);
            Log = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Log { get; }

        public abstract void Load();

        /// <summary>Adds the component to a new game object kept across scenes, so the frame loop runs it.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            var go = new UnityEngine.GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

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
        /// <summary>The nearest acceptable value.</summary>
        public abstract object Clamp(object value);

        /// <summary>The comment line that the config file shows above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue, maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Format(minValue)} to {ConfigFile.Format(maxValue)}";
    }

    /// <summary>A bound setting of any type, as the config file keeps and writes it.</summary>
    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        internal abstract void Write(TextWriter writer);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, description)
        {
            this.file = file;
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }

        /// <summary>Setting a different value clamps it to the range and saves the file while SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(value, this.value)) return;
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        /// <summary>Takes a value read from the file, keeping the current one when the text does not parse.</summary>
        internal void Read(string text)
        {
            try
            {
                var parsed = typeof(T) == typeof(string) ? text
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = Clamp((T)parsed);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException) { }
        }

        private T Clamp(T candidate) =>
            Description.AcceptableValues is { } range ? (T)range.Clamp(candidate) : candidate;

        internal override void Write(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description);
            writer.WriteLine("# Setting type: " + typeof(T).Name);
            writer.WriteLine("# Default value: " + ConfigFile.Format(DefaultValue));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            writer.WriteLine($"{Definition.Key} = {ConfigFile.Format(value)}");
            writer.WriteLine();
        }
    }

    /// <summary>
    /// A settings file of [Section] headers and Key = Value lines. Values read but not yet bound are kept as orphans,
    /// so a later Bind takes them and Save writes them back.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = Path.GetFullPath(configPath);
            if (File.Exists(path))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                    else if (line.IndexOf('=') is var eq and > 0) orphans[new(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
        }

        /// <summary>Whether binding a new entry or changing a value saves the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binding a key again returns the entry it already has; a new entry takes the value read from the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.Find(e => e.Definition == definition) is { } bound) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (orphans.Remove(definition, out var text)) entry.Read(text);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Drops a bound or orphaned setting, so Save no longer writes it.</summary>
        public bool Remove(ConfigDefinition key) => entries.RemoveAll(e => e.Definition == key) > 0 | orphans.Remove(key);

        /// <summary>Writes every bound entry and orphan, grouped by section, creating the directories.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            foreach (var section in entries.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(d => d.Section)).Distinct())
            {
                writer.WriteLine($"[{section}]");
                writer.WriteLine();
                foreach (var entry in entries.Where(e => e.Definition.Section == section)) entry.Write(writer);
                foreach (var orphan in orphans.Where(o => o.Key.Section == section))
                {
                    writer.WriteLine($"{orphan.Key.Key} = {orphan.Value}");
                    writer.WriteLine();
                }
            }
        }

        /// <summary>A value as the file shows it: invariant numbers, true/false, enum names.</summary>
        internal static string Format(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony can patch one class by type; Lib.Harmony offers only the class processor.</summary>
    public static class HarmonyTypeExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
