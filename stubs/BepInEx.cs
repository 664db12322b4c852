/*
 * Stand-in for the BepInEx loader's API: the plug-in base class and attribute, the config folder,
 * a config file that reads and writes its .cfg, and a log source that prints. The host (example/)
 * does the loader's part of setting Paths.ConfigPath and adding the plug-in component.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = "config";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new Logging.ManualLogSource(info.Name);
        }

        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigFile File;

        public T Value
        {
            get { return value; }
            set { this.value = value; File.Save(); }
        }

        internal void Load(T loaded) { value = loaded; }
        internal override object BoxedValue { get { return value; } }
    }

    /// <summary>
    /// Keeps "[Section]" / "Key = value" lines. Bind reads a value already in the file, otherwise
    /// takes the default, and writes the whole file back with each entry's description and default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, File = this };
            T value = defaultValue;
            if (stored.TryGetValue(section + "." + key, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { value = defaultValue; }
            }
            entry.Load(value);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase e in entries)
            {
                if (e.Section != section) { section = e.Section; sb.AppendLine("[" + section + "]").AppendLine(); }
                sb.AppendLine("## " + e.Description);
                sb.AppendLine("# Setting type: " + e.BoxedValue.GetType().Name);
                sb.AppendLine("# Default value: " + Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                sb.AppendLine(e.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            System.IO.File.WriteAllText(path, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }
        private void Write(string level, object data) { Console.WriteLine("[" + level + ":" + sourceName + "] " + data); }
    }
}
