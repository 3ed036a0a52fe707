// Stand-in for BepInEx: the plugin attribute, BaseUnityPlugin with a Logger that prints, and Paths
// with a ConfigPath that the host program points at a folder of its own.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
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
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}
