// Stands in for BepInEx's chainloader: finds the plug-ins in a folder's dlls and loads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource Log = new("BepInEx");

    public static List<BasePlugin> LoadAll(string folder)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        var found = new Dictionary<string, (BepInPlugin Info, Type Type)>();
        // Only the folder's own dlls are read here, unlike BepInEx, which also searches the
        // plug-ins folder's subfolders.
        foreach (var dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
        {
            if (!RefersToBepInEx(dll)) continue;
            Type[] types;
            try { types = Assembly.LoadFrom(dll).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            catch (Exception e) { Log.LogWarning($"Skipping {Path.GetFileName(dll)}: {e.Message}"); continue; }
            foreach (var t in types)
                if (!t.IsAbstract && typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() is { } info)
                    found[info.GUID] = (info, t);
        }

        var loaded = new List<BasePlugin>();
        var done = new Dictionary<string, bool>();
        bool Load(string guid)
        {
            if (done.TryGetValue(guid, out var ok)) return ok;
            done[guid] = false;
            var (info, type) = found[guid];
            foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                if (dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !(found.ContainsKey(dep.DependencyGUID) && Load(dep.DependencyGUID)))
                {
                    Log.LogError($"Could not load [{info.Name} {info.Version}]: it needs {dep.DependencyGUID}");
                    return false;
                }
            Log.LogInfo($"Loading [{info.Name} {info.Version}]");
            try
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Load();
                loaded.Add(plugin);
                return done[guid] = true;
            }
            catch (Exception e)
            {
                Log.LogError($"Error loading [{info.Name} {info.Version}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                return false;
            }
        }
        foreach (var guid in found.Keys.ToList()) Load(guid);
        return loaded;
    }

    private static bool RefersToBepInEx(string dll)
    {
        try
        {
            using var pe = new PEReader(File.OpenRead(dll));
            if (!pe.HasMetadata) return false;
            var md = pe.GetMetadataReader();
            return md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == "BepInEx");
        }
        catch (BadImageFormatException) { return false; }
    }
}
