// Stand-in for BepInEx, the plug-in loader: the plug-in base class, its attribute, the paths
// and the Chainloader, which creates each plug-in's component (Awake), registers its PluginInfo
// and lets the frame loop call Start on the next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta != null ? meta.GUID : GetType().Name) + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // Set by the host before anything is loaded.
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The object that holds every plug-in component; it survives scene loads.
        public static GameObject ManagerObject { get; private set; }

        public static List<PluginInfo> LoadPlugin(string path)
        {
            return LoadPlugin(Assembly.LoadFrom(path));
        }

        public static List<PluginInfo> LoadPlugin(Assembly assembly)
        {
            List<PluginInfo> loaded = new List<PluginInfo>();
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                if (PluginInfos.ContainsKey(meta.GUID)) continue;
                if (ManagerObject == null)
                {
                    ManagerObject = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                }
                PluginInfo info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                loaded.Add(info);
            }
            return loaded;
        }
    }
}
