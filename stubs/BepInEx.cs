// Stand-in for BepInEx, the plugin loader, written for this project only: the plugin attributes,
// BaseUnityPlugin with its Config and Logger, the .cfg file (read at start, written on every bind
// and change), keyboard shortcuts, log sources and the list of loaded plugins. The host program
// takes the loader's part: it sets Paths.ConfigPath, adds the plugin and fills Chainloader.PluginInfos.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Because the plugin's constructor opens its config file at once, the host must set
    /// Paths.ConfigPath before adding the plugin. Bind looks a section and key up in the values
    /// read from the file at that point. It parses and clamps the value it finds, and falls back to
    /// the default when parsing throws.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored here, unlike BepInEx, which keeps it and loads the named plugin
        /// first.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Every line written by any source, in order, for whoever runs the loader.</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>
        /// The new source is not recorded anywhere here, unlike BepInEx, which adds it to
        /// Logger.Sources so that listeners receive its lines.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
            lock (Logger.Lines) Logger.Lines.Add(line);
            System.Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public bool IsDown()
        {
            // This checks only that the modifiers are held; BepInEx also fails the test while
            // other keys are held.
            return Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]).Select(k => k.ToString()).ToArray());
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, whereas BepInEx logs the error and returns an empty
            // shortcut.
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        internal string Serialize()
        {
            object v = BoxedValue;
            return v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal static object Parse(Type type, string text)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, ConfigDescription description)
            : base(file, definition, description)
        {
            this.value = Clamp(value);
        }

        public T Value
        {
            get { return value; }
            set
            {
                // This saves and raises SettingChanged even when the clamped value equals the
                // current one; BepInEx returns early in that case.
                this.value = Clamp(value);
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return value; }
            set { Value = (T)value; }
        }

        private T Clamp(T v)
        {
            AcceptableValueBase range = Description == null ? null : Description.AcceptableValues;
            return range == null ? v : (T)range.Clamp(v);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> saved = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            // Saving at start writes only the entries bound so far, so the file is emptied until
            // Bind runs. Keys read but never bound are dropped from the file, whereas BepInEx
            // keeps such orphaned entries.
            if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // The value saved in the file when there is one (clamped to its range), else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            ConfigEntryBase have;
            if (entries.TryGetValue(def, out have)) return (ConfigEntry<T>)have;
            T value = defaultValue;
            string text;
            if (saved.TryGetValue(def, out text))
            {
                try { value = (T)ConfigEntryBase.Parse(typeof(T), text); }
                catch (Exception) { value = defaultValue; }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, def, value, configDescription);
            entries[def] = entry;
            order.Add(entry);
            Save();
            return entry;
        }

        public bool ContainsKey(ConfigDefinition key) { return entries.ContainsKey(key); }

        public ConfigEntryBase this[ConfigDefinition key] { get { return entries[key]; } }

        // Every bound entry under its [section], its description as a comment.
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            // Sections follow the order of first binding; BepInEx sorts them by name and also
            // writes each setting's type and default as comments.
            foreach (IGrouping<string, ConfigEntryBase> section in order.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in section)
                {
                    if (e.Description != null && !string.IsNullOrEmpty(e.Description.Description))
                        sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.Serialize()).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
