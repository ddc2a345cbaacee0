// Stand-in for the mod loader (BepInEx): the plugin base class, its attribute, paths and the loader's start.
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

    /// <summary>The loader's folders; the host sets them before it loads a plugin.</summary>
    public static class Paths
    {
        private static string s_configPath;

        public static string BepInExRootPath { get; set; } = "BepInEx";

        public static string ConfigPath
        {
            get { return s_configPath ?? Path.Combine(BepInExRootPath, "config"); }
            set { s_configPath = value; }
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // The loader builds both from the plugin's attribute before Awake runs.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            if (info == null)
            {
                throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            }
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's start: one kept GameObject that every plugin component is added to.</summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        public static T AddPlugin<T>() where T : BaseUnityPlugin
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return ManagerObject.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    public class ManualLogSource
    {
        /// <summary>Where every line goes; the host may point it elsewhere.</summary>
        public static Action<string> Sink = Console.WriteLine;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            Sink("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}
