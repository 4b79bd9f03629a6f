// Stand-in for BepInEx (BepInEx.dll): BaseUnityPlugin, the plugin base class with its Config file and Logger.
// Not the real mod loader.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            if (info == null)
            {
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute.");
            }
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
