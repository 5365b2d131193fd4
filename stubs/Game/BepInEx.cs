// Stand-in for BepInEx, the plug-in loader: the plug-in base class and attributes, a chainloader
// that loads plug-in types onto new game objects, plain .cfg configuration files, log sources that
// write to the console, and the UnpatchSelf that BepInEx's Harmony has and Lib.Harmony lacks.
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx keeps it as the plug-in's
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored here, so nothing orders plug-ins by dependency or refuses one
        /// whose hard dependency is missing, as the BepInEx chainloader does.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths { public static string ConfigPath = "config"; }

    public sealed class PluginInfo { public BaseUnityPlugin? Instance { get; internal set; } }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Loads every plug-in type of the assembly at path, in the order they are declared.</summary>
        public static void LoadAssembly(string path)
        {
            foreach (var type in Assembly.LoadFrom(path).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null)) Load(type);
        }

        public static BaseUnityPlugin Load(Type type)
        {
            var info = new PluginInfo();
            // A second type with the same GUID replaces the first entry here; BepInEx skips a
            // plug-in whose GUID is already loaded.
            PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = info;
            return info.Instance = (BaseUnityPlugin)new GameObject().AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> { public T Value { get; set; } = default!; }

    /// <summary>[Section] headers and "Key = value" lines; Bind reads a stored value or writes the default.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, Dictionary<string, string>> _sections = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = Section("");
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = Section(line.Substring(1, line.Length - 2));
                else if (line.Contains("=") && !line.StartsWith("#")) section[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// The description is never written to the file here, unlike BepInEx, which writes it as a
        /// comment above the key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var values = Section(section);
            var entry = new ConfigEntry<T>
            {
                Value = values.TryGetValue(key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue
            };
            values[key] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, _sections.Where(s => s.Key != "").SelectMany(s => new[] { "[" + s.Key + "]" }.Concat(s.Value.Select(v => v.Key + " = " + v.Value)).Append("")));
            return entry;
        }

        private Dictionary<string, string> Section(string name) =>
            _sections.TryGetValue(name, out var values) ? values : _sections[name] = new Dictionary<string, string>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{_name}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
