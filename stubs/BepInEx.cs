// Stand-in for BepInEx: the plug-in attribute, the plug-in base class, its config file and its logger.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>Where config files go: BepInEx/config under the working folder unless the host sets it.</summary>
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        void Log(string level, object data) => Console.WriteLine("[" + level + ":" + source + "] " + data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Plain "[Section]" / "Key = value" text, read when it opens and written by Save.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<(string section, string key)> order = new List<(string, string)>();
        internal readonly Dictionary<(string section, string key), string> values = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) Set(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
        }

        internal void Set(string section, string key, string value)
        {
            if (!values.ContainsKey((section, key))) order.Add((section, key));
            values[(section, key)] = value;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            if (!values.ContainsKey((section, key))) Set(section, key, ConfigEntry<T>.Write(defaultValue));
            return new ConfigEntry<T>(this, section, key);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, order.GroupBy(k => k.section).SelectMany(g =>
                new[] { "[" + g.Key + "]" }.Concat(g.Select(k => k.key + " = " + values[k])).Concat(new[] { "" })));
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly (string, string) key;
        internal ConfigEntry(ConfigFile file, string section, string key) { this.file = file; this.key = (section, key); }
        internal static string Write(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);
        /// <summary>Setting the value writes the file.</summary>
        public T Value
        {
            get => (T)Convert.ChangeType(file.values[key], typeof(T), CultureInfo.InvariantCulture);
            set { file.values[key] = Write(value); file.Save(); }
        }
    }
}
