// Stands in for BepInEx's plug-in attributes and Paths.
using System;
using System.IO;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    /// <summary>
    /// Version stays a plain string here, unlike BepInEx, which parses it into a semantic version.
    /// </summary>
    public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public enum DependencyFlags { HardDependency = 1 }

    public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; Flags = flags; }
    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}

public static class Paths
{
    public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
    public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
}
