// Stand-in for BepInEx (the Unity mod loader), not the real one: just enough for PortalSelector
// to run here. Plugins get a logger and a config file; the chainloader loads a plugin folder.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The path is resolved against the working directory, whereas real BepInEx keeps
            // plugin configs in its own config folder under the game.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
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
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property: setting Value raises no SettingChanged event and saves nothing, unlike
        /// real BepInEx.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>A cfg file: `[Section]`, then `Key = Value`; `#` lines are comments.
    /// Bind takes the file's value over the default and writes every entry back.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            string section = "";
            foreach (string raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Each call adds a new entry even for a section and key already bound, where real BepInEx
        /// returns the existing entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (_read.TryGetValue((section, key), out string text))
            {
                try { entry.BoxedValue = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase e in section)
                {
                    w.WriteLine();
                    w.WriteLine("## " + e.Description);
                    w.WriteLine($"# Setting type: {e.DefaultValue.GetType().Name}");
                    w.WriteLine($"# Default value: {Text(e.DefaultValue)}");
                    if (e.DefaultValue is Enum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.DefaultValue.GetType())));
                    w.WriteLine($"{e.Key} = {Text(e.BoxedValue)}");
                }
                w.WriteLine();
            }
        }

        private static string Text(object value) => value is bool b ? (b ? "true" : "false") : value.ToString();
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loads every assembly of the plugin folder and adds each BepInPlugin type to a
        /// new GameObject that survives scene loads.</summary>
        public static void Start(string pluginPath)
        {
            foreach (string file in Directory.GetFiles(pluginPath, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes().Where(typeof(BaseUnityPlugin).IsAssignableFrom))
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    // One GameObject per plugin, named by its GUID; the real BepInEx 5 chainloader
                    // adds every plugin to a single manager object, ordered by dependencies.
                    var manager = new GameObject(info.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(manager);
                    manager.AddComponent(type);
                }
            }
        }
    }
}
