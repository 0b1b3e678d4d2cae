// Stand-in for BepInEx 6, the loader that hosts the plug-in: only the members that the plug-in calls.
using System;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute {
    /// <summary>
    /// The stub drops the GUID and version, which BepInEx's real attribute keeps as properties.
    /// </summary>
    public BepInPlugin(string guid, string name, string version) {
      Name = name;
    }

    public string Name { get; }
  }
}

namespace BepInEx.Logging {
  public class ManualLogSource {
    private readonly string name;

    public ManualLogSource(string name) {
      this.name = name;
    }

    public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");
  }
}

namespace BepInEx.Unity.IL2CPP {
  public abstract class BasePlugin {
    protected BasePlugin() {
      Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
    }

    public ManualLogSource Log { get; }

    public abstract void Load();

    public virtual bool Unload() => false;
  }
}
