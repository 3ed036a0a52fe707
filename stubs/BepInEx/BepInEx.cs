// Stand-in for BepInEx: the plugin attribute, BaseUnityPlugin with a Logger that prints, and Paths
// with a ConfigPath that the host program points at a folder of its own.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info?.Name ?? GetType().Name);
        }
        public Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line any source writes, for the host program to show or keep.</summary>
        public static event Action<string> Logged;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}
