// Stand-in for the mod loader: the plugin attribute, the plugin base class that the loader sets up
// (config file and log), the config file with its bound entries, and a log that writes to the console.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, unlike BepInEx, which keeps it on the
        /// attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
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
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        /// <summary>
        /// Writes straight to the console in this stub, unlike BepInEx, which passes messages to
        /// its log listeners.
        /// </summary>
        public void LogInfo(object message) => Console.WriteLine($"[Info   :{source}] {message}");
        public void LogError(object message) => Console.WriteLine($"[Error  :{source}] {message}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        /// <summary>
        /// Setting Value only stores it in this stub, unlike BepInEx, which also raises
        /// SettingChanged and saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> saved = new();
        readonly List<(string Section, string Key, string Description, Func<object> Value)> entries = new();

        // Reads the values that an admin left in the file: "[Section]" lines, then "Key = value" lines.
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                    saved[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = saved.TryGetValue((section, key), out var text) ? (T)Convert.ChangeType(text, typeof(T)) : defaultValue;
            var entry = new ConfigEntry<T>(value);
            entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(section =>
                new[] { $"[{section.Key}]", "" }.Concat(section.SelectMany(e => new[] { $"## {e.Description}", $"{e.Key} = {e.Value()}", "" }))));
        }
    }
}
