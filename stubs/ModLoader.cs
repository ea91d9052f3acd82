/*
 * Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the config file
 * with Bind, a log source, and the loader step that starts a plug-in from its assembly.
 */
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }
    public sealed class PluginInfo { public BepInPlugin Metadata { get; internal set; } public string Location { get; internal set; } }
    public static class Paths { public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config"); }
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        internal static PluginInfo pending;
        ConfigFile config;
        protected BaseUnityPlugin() { Info = pending; Logger = new ManualLogSource(Info?.Metadata.Name ?? GetType().Name); }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
    }
    /// <summary>The loader step: finds the plug-in class in the assembly and adds it to the manager object.</summary>
    public static class Chainloader
    {
        public static BaseUnityPlugin Load(Assembly assembly, UnityEngine.GameObject host)
        {
            var type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            BaseUnityPlugin.pending = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = assembly.Location };
            return (BaseUnityPlugin)host.AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file; T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal string Text => Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant() is var s && typeof(T) == typeof(bool) ? s : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
    /// <summary>A settings file in the loader's plain format: [Section], comments, Key = value.</summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = new();
        readonly List<(string section, string key, string description, Func<string> text, string type, string def)> entries = new();
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('=')) { int eq = line.IndexOf('='); read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim(); }
            }
        }
        /// <summary>
        /// Binding a key that is already bound adds a second entry, so Save writes that key twice.
        /// BepInEx instead returns the entry already bound for that section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (read.TryGetValue((section, key), out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            var entry = new ConfigEntry<T>(this, value);
            entries.Add((section, key, description, () => entry.Text, typeof(T).Name, new ConfigEntry<T>(this, defaultValue).Text));
            Save();
            return entry;
        }
        /// <summary>
        /// Only bound entries are written, so keys read from the file but never bound are dropped
        /// on save. BepInEx keeps such orphaned entries in the file.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                lines.Add("[" + group.Key + "]"); lines.Add("");
                foreach (var e in group) { lines.Add("## " + e.description); lines.Add("# Setting type: " + e.type); lines.Add("# Default value: " + e.def); lines.Add(e.key + " = " + e.text()); lines.Add(""); }
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// Writes straight to standard error, where BepInEx hands each message to its log
        /// listeners.
        /// </summary>
        public void LogInfo(object message) => Console.Error.WriteLine("[Info   :" + source + "] " + message);
        public void LogWarning(object message) => Console.Error.WriteLine("[Warning:" + source + "] " + message);
        public void LogError(object message) => Console.Error.WriteLine("[Error  :" + source + "] " + message);
    }
}
