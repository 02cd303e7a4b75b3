// STAND-IN for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap). The loader cannot be had here, so this file holds a plain replacement
// written from the members the plug-in calls: the plug-in attribute and base class, console
// logging, a .cfg settings file, and a Chainloader that loads an assembly's plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    /// <summary>The loader's folders, under BepInEx/ in the current directory.</summary>
    public static class Paths
    {
        private static string Root => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string PluginPath => Path.Combine(Root, "plugins");
        public static string ConfigPath => Path.Combine(Root, "config");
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
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        public ConfigFile ConfigFile { get; internal set; }
        internal abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        internal override object BoxedValue => Value;
    }

    /// <summary>A .cfg file: [Section], "## description" and "Key = value" lines, invariant culture.</summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            m_path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    m_fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>The file's value for the section and key where it has one that parses, else the
        /// default; a new entry is written to the file at once.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = m_entries.Find(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, ConfigFile = this, Value = defaultValue };
            if (m_fileValues.TryGetValue((section, key), out var fromFile))
            {
                try { entry.Value = (T)Convert.ChangeType(fromFile, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every entry back.</summary>
        public void Save()
        {
            var sections = new List<string>();
            foreach (var e in m_entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);

            var sb = new StringBuilder();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var e in m_entries.FindAll(e => e.Section == section))
                {
                    string value = e.BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture);
                    sb.Append("## ").AppendLine(e.Description).Append(e.Key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, sb.ToString());
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The one GameObject that holds every loaded plug-in.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads the BepInPlugin classes of an assembly: Harmony, which the loader ships, is
        /// loaded first, then each plug-in is added to the manager object, which runs its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            Assembly.Load(new AssemblyName("0Harmony"));
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.IsDefined(typeof(BepInPlugin), false))
                    plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            return plugins;
        }
    }
}
