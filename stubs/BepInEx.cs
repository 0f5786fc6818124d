// Stand-in for BepInEx 5, the plug-in loader: the plug-in base class with its logger and config.
// The config lives in memory; the log goes to the console.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Unlike the real BepInEx attribute, which also keeps GUID and Version, this stub stores
        /// only Name.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info   :{SourceName}] {data}");
        }

        public void LogError(object data)
        {
            Console.WriteLine($"[Error  :{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string name = section + "." + key;
            if (!entries.TryGetValue(name, out object entry))
            {
                entry = entries[name] = new ConfigEntry<T> { Value = defaultValue };
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
