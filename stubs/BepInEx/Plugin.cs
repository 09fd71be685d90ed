// Stand-in for BepInEx (BepInEx.dll): the plug-in base class and attribute, paths, logging and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) {
      this.GUID = GUID; this.Name = Name;
      this.Version = System.Version.TryParse(Version, out var v) ? v : null;
    }
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
  }

  public class PluginInfo {
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
    public string Location { get; internal set; }
  }

  // As in BepInEx, the constructor reads the subclass's [BepInPlugin] and makes Info, Logger and Config.
  public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() {
      var meta = GetType().GetCustomAttribute<BepInPlugin>()
        ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");
      if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
        info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
      info.Instance = this;
      Info = info;
      Logger = new ManualLogSource(meta.Name);
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
    }
    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
  }

  // SetRoot is the stand-in's own (BepInEx takes its folder from the game's): it points every path at a BepInEx folder.
  public static class Paths {
    static Paths() => SetRoot(Path.Combine(Path.GetTempPath(), "fortress-standin", "BepInEx"));
    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }

    public static void SetRoot(string bepInExFolder) {
      BepInExRootPath = Path.GetFullPath(bepInExFolder);
      ConfigPath = Path.Combine(BepInExRootPath, "config");
      Directory.CreateDirectory(ConfigPath);
    }
  }
}

namespace BepInEx.Logging {
  [Flags]
  public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

  // Prints "[Level  :Source] text" to the console. Errors counts the errors (and fatals) logged, for tests.
  public class ManualLogSource {
    public static int Errors;
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public string SourceName { get; }

    public void Log(LogLevel level, object data) {
      if ((level & (LogLevel.Error | LogLevel.Fatal)) != 0) Errors++;
      Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
  }
}

namespace BepInEx.Bootstrap {
  public static class Chainloader {
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    static GameObject _manager;

    // The stand-in's own: what the chainloader does for one plug-in type. The manager object lives across scene
    // loads; the plug-in becomes its component (its constructor, then Awake, run in AddComponent).
    public static BaseUnityPlugin Load(Type pluginType) {
      Host.OnReset -= Reset; Host.OnReset += Reset;
      var meta = pluginType.GetCustomAttribute<BepInPlugin>()
        ?? throw new ArgumentException($"{pluginType.FullName} has no [BepInPlugin] attribute.");
      if (!_manager) {
        _manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(_manager);
      }
      var info = new PluginInfo { Metadata = meta, Location = pluginType.Assembly.Location };
      PluginInfos[meta.GUID] = info;
      var plugin = (BaseUnityPlugin)_manager.AddComponent(pluginType);
      info.Instance = plugin;
      return plugin;
    }

    static void Reset() { PluginInfos.Clear(); _manager = null; }
  }
}
