// Stand-in for BepInEx 5 (namespace BepInEx): the plug-in base class, its attribute and the paths.
// The host picks the BepInEx folder with Paths.SetRoot; nothing is created until a file is saved.
using System;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Logger named after the plug-in, Config at <ConfigPath>/<GUID>.cfg, as BepInEx makes them.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // Host-side: sets the BepInEx folder; the others lie under it.
        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = bepInExRoot;
            ConfigPath = Path.Combine(bepInExRoot, "config");
            CachePath = Path.Combine(bepInExRoot, "cache");
        }

        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }
    }
}
