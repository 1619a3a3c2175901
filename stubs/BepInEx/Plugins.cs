// Stand-in for the plug-in loader (BepInEx): the plug-in attribute, the plug-in base class with its
// config file, and the loader's entry that starts each plug-in of an assembly on its own object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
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

    public static class Paths
    {
        /// <summary>Where the plug-ins' config files live.</summary>
        public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }

    public static class PluginLoader
    {
        /// <summary>Starts each [BepInPlugin] class of the assembly on a new object, as the loader does.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var host = new GameObject(info.Name);
                plugins.Add((BaseUnityPlugin)host.AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        public T Value { get; set; }
    }

    /// <summary>
    /// A file of "[Section]" headers and "Key = value" lines, the description as a comment. A value
    /// already in the file wins over the default; a missing one is written with its default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string section, string key), string> m_values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string section, string key), string> m_descriptions = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    m_values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (m_values.TryGetValue((section, key), out string text))
                value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            m_values[(section, key)] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            m_descriptions[(section, key)] = description;
            Save();
            return new ConfigEntry<T>(value);
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (string section in m_values.Keys.Select(k => k.section).Distinct())
            {
                lines.Add("[" + section + "]");
                foreach ((string s, string key) in m_values.Keys.Where(k => k.section == section))
                {
                    if (m_descriptions.TryGetValue((s, key), out string description)) lines.Add("## " + description);
                    lines.Add(key + " = " + m_values[(s, key)]);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllLines(m_path, lines);
        }
    }
}
