// Stands in for BepInEx.Unity.IL2CPP's BasePlugin, the base class of every plug-in.
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>();
        Log = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
    }

    public ManualLogSource Log { get; }
    public ConfigFile Config { get; }

    public abstract void Load();

    public T AddComponent<T>() where T : Component
    {
        var go = new GameObject(typeof(T).FullName);
        Object.DontDestroyOnLoad(go);
        // This stub injects no type into Il2Cpp, unlike BepInEx, which registers T first.
        return go.AddComponent<T>();
    }
}
