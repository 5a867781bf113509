/*
 * Stand-in for BepInEx, which cannot be had here: the plug-in attribute and base class, an
 * in-memory config (Bind returns the one entry a section and key share), a log source that prints
 * each line with its level and source, and Chainloader.Load, which adds each plug-in class of an
 * assembly to a manager object, as BepInEx does at the game's start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; } public string Name { get; } public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() => Logger = new(GetType().GetCustomAttribute<BepInPlugin>().Name);
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new();
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        static readonly GameObject manager = new("BepInEx_Manager");
        public static BaseUnityPlugin[] Load(Assembly assembly) => assembly.GetTypes()
            .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
            .Select(type => {
                var info = type.GetCustomAttribute<BepInPlugin>();
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                return (BaseUnityPlugin)manager.AddComponent(type);
            }).ToArray();
    }
}

namespace BepInEx.Configuration {
    public sealed class ConfigFile {
        readonly Dictionary<(string, string), object> entries = new();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            (ConfigEntry<T>)(entries.TryGetValue((section, key), out var entry) ? entry : entries[(section, key)] = new ConfigEntry<T> { Value = defaultValue });
    }

    public sealed class ConfigEntry<T> { public T Value { get; set; } }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
    }
}
