// Stand-in for the BepInEx plug-in loader: its plug-in attribute and base class, its settings file and its log,
// and the PatchAll(Type) of its Harmony build. Only the members the plug-in calls. Not the loader's code.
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
    public static class Paths
    {
        public static string GameRootPath { get; set; } = AppContext.BaseDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    // Its Logger and Config come from the plug-in's attribute.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Four plain levels numbered 0 to 3 here; BepInEx's LogLevel is a flags enum that also has
    /// Fatal and Debug.
    /// </summary>
    public enum LogLevel { Error, Warning, Message, Info }

    // Each line goes to standard output and to BepInEx/LogOutput.log.
    public class ManualLogSource
    {
        static StreamWriter s_file;
        static string s_path;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Writes to the console and the file itself; in BepInEx a log source only raises its
        /// LogEvent, and listeners do the writing.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            var path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            if (s_path != path)
            {
                s_file?.Dispose();
                Directory.CreateDirectory(Paths.BepInExRootPath);
                s_file = new StreamWriter(path, false) { AutoFlush = true };
                s_path = path;
            }
            s_file.WriteLine(line);
        }

        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check on the bounds here; BepInEx throws an ArgumentException unless minValue is
        /// lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public object DefaultValue;
        public ConfigDescription Description;
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        public T Value
        {
            get => m_value;
            // Only clamps and stores here; in BepInEx a changed value also raises SettingChanged
            // and, with SaveOnConfigSet on, saves the file.
            set => m_value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // BepInEx/config/<GUID>.cfg: read when the game starts, each value clamped to its range, and written back
    // with every setting bound.
    public class ConfigFile
    {
        readonly string m_path;
        readonly BepInPlugin m_owner;
        readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            m_path = path;
            m_owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var i && i > 0)
                    m_read[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Makes a new entry on every call here, so a key bound twice is saved twice; BepInEx
        /// returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = configDescription, Value = defaultValue };
            if (m_read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Keys read from the file but never bound are left out when it is written here; BepInEx
        /// writes them back.
        /// </summary>
        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            var lines = new List<string> { $"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}", $"## Plugin GUID: {m_owner.GUID}" };
            foreach (var group in m_entries.GroupBy(e => e.Section))
            {
                lines.Add("");
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                {
                    lines.Add("");
                    lines.Add("## " + e.Description?.Description);
                    lines.Add($"# Setting type: {e.BoxedValue.GetType().Name}");
                    lines.Add($"# Default value: {Text(e.DefaultValue)}");
                    if (e.Description?.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.ToDescriptionString());
                    lines.Add($"{e.Key} = {Text(e.BoxedValue)}");
                }
            }
            File.WriteAllLines(m_path, lines);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // The loader's Harmony build patches the one class given.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
