/*
 * Stand-in for BepInEx 5, the mod loader (host program), which can't be had here: only the members
 * that the plugin, the other stand-ins and the example call. Chainloader adds the plugin types it is
 * given to one manager GameObject, ConfigFile keeps each plugin's settings in
 * <Paths.ConfigPath>/<GUID>.cfg, and ManualLogSource prints to the console as BepInEx does.
 * BepInEx ships HarmonyX, whose UnpatchSelf Lib.Harmony lacks; an extension stands in for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string guid, DependencyFlags flags)
        {
            DependencyGUID = guid;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx/config under the working directory; a test points it elsewhere.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected Logging.ManualLogSource Logger { get; }
        protected Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<Func<string>> _entries = new List<Func<string>>();

        /// <summary>
        /// Reads the values saved in the file, if there is one, as "[Section]" and "Key = value" lines.
        /// </summary>
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var at = line.IndexOf('=');
                    _saved[section + "." + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The saved value wins over the default; the file is then written with every bound entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = _saved.TryGetValue(section + "." + key, out var saved)
                ? (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T>(value);
            _entries.Add(() => $"[{section}]\n## {description}\n{key} = " +
                               Convert.ToString(entry.Value, CultureInfo.InvariantCulture) + "\n");
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, string.Join("\n", _entries.Select(write => write())));
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) { _name = name; }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }

        private void Write(string level, object data) { Console.WriteLine($"[{level}:{_name}] {data}"); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("BepInEx");

        /// <summary>
        /// Adds the plugins, in the order given, to a new manager GameObject, which it returns;
        /// one whose hard dependency is not loaded is skipped with an error line.
        /// </summary>
        public static GameObject Load(params Type[] pluginTypes)
        {
            var manager = new GameObject("BepInEx_Manager");
            var loaded = new HashSet<string>();
            foreach (var type in pluginTypes)
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !loaded.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{info.Name} {info.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                manager.AddComponent(type);
                loaded.Add(info.GUID);
            }
            return manager;
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes only the patches that this Harmony id added.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
