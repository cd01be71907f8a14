// Stand-in for BepInEx's Chainloader: finds, orders and starts the plug-ins under BepInEx/plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static DiskLogListener _diskLog;

    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    public static GameObject ManagerObject { get; private set; }

    /// <summary>
    /// Host only: opens BepInEx/LogOutput.log and BepInEx.cfg, then loads every plug-in class found
    /// in the *.dll files under BepInEx/plugins, dependencies first, each added to ManagerObject.
    /// </summary>
    public static void Start()
    {
        PluginInfos.Clear();
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        if (_diskLog != null) { Logger.Listeners.Remove(_diskLog); _diskLog.Dispose(); }
        _diskLog = new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        Logger.Listeners.Add(_diskLog);

        ConfigFile.CoreConfig = new ConfigFile(Paths.BepInExConfigPath, true);
        ConsoleManager.ConfigConsoleEnabled = ConfigFile.CoreConfig.Bind("Logging.Console", "Enabled", false,
            "Enables showing a console for log output.");
        if (ConsoleManager.ConfigConsoleEnabled.Value)
        {
            ConsoleManager.CreateConsole();
            if (!Logger.Listeners.OfType<ConsoleLogListener>().Any()) Logger.Listeners.Add(new ConsoleLogListener());
        }

        // The engine's own log lines also go to LogOutput.log, under the source "Unity Log".
        Application.logMessageReceived -= UnityLog;
        Application.logMessageReceived += UnityLog;

        var log = Logger.LoaderSource;
        log.LogMessage("Chainloader started");
        if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
        ManagerObject = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

        var found = new Dictionary<string, (PluginInfo Info, Type Type)>();
        // This stub loads each assembly through reflection to find plug-in classes, while BepInEx
        // reads their attributes with Mono.Cecil first and loads only the assemblies of plug-ins
        // it starts.
        foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal))
            foreach (var type in PluginTypes(file, log))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                var info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                    Location = Path.GetFullPath(file),
                    TypeName = type.FullName
                };
                // When two plug-ins share a GUID, this stub keeps the first in ordinal path order
                // whatever its version, while BepInEx keeps the one with the highest version.
                if (found.ContainsKey(metadata.GUID)) log.LogWarning($"Skipping [{info}] because a plugin with the same GUID is already loaded");
                else found[metadata.GUID] = (info, type);
            }
        log.LogInfo($"{found.Count} plugins to load");

        var failed = new HashSet<string>();
        foreach (var guid in Order(found))
        {
            var (info, type) = found[guid];
            // Only hard dependencies and minimum versions are checked here, while BepInEx also
            // skips plug-ins named by BepInIncompatibility or limited by BepInProcess to other
            // executables.
            var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                && (!PluginInfos.TryGetValue(d.DependencyGUID, out var dep) || failed.Contains(d.DependencyGUID)
                    || d.MinimumVersion != null && dep.Metadata.Version < d.MinimumVersion)).ToList();
            if (missing.Count > 0)
            {
                failed.Add(guid);
                log.LogError($"Could not load [{info}] because it has missing dependencies: "
                    + string.Join(", ", missing.Select(d => d.DependencyGUID + (d.MinimumVersion != null ? " (v" + d.MinimumVersion + " or newer)" : ""))));
                continue;
            }
            log.LogInfo($"Loading [{info}]");
            PluginInfos[guid] = info;
            try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type); }
            catch (Exception e)
            {
                failed.Add(guid);
                PluginInfos.Remove(guid);
                log.LogError($"Error loading [{info}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
            }
        }
        log.LogMessage("Chainloader startup complete");
    }

    private static ManualLogSource _unityLog;

    private static void UnityLog(string condition, string stackTrace, LogType type)
    {
        var level = type switch
        {
            LogType.Error or LogType.Assert or LogType.Exception => LogLevel.Error,
            LogType.Warning => LogLevel.Warning,
            _ => LogLevel.Info
        };
        (_unityLog ??= Logger.CreateLogSource("Unity Log")).Log(level,
            type == LogType.Exception && stackTrace.Length > 0 ? condition + "\n" + stackTrace : condition);
    }

    // Plug-in classes of one file; an assembly already loaded under the same name is used as it is.
    private static Type[] PluginTypes(string file, ManualLogSource log)
    {
        Type[] types;
        try
        {
            var name = AssemblyName.GetAssemblyName(file).Name;
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? LoadByName(name) ?? Assembly.LoadFrom(file);
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        }
        catch (BadImageFormatException) { return new Type[0]; }
        catch (Exception e) { log.LogWarning($"Skipping {Path.GetFileName(file)}: {e.Message}"); return new Type[0]; }
        return types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToArray();
    }

    // The host's own copy (one the process can load by name) is preferred, so a type is never loaded twice.
    private static Assembly LoadByName(string name)
    {
        try { return Assembly.Load(new AssemblyName(name)); }
        catch (Exception) { return null; }
    }

    // Dependencies (hard and soft) before their dependents; otherwise by GUID.
    private static List<string> Order(Dictionary<string, (PluginInfo Info, Type Type)> found)
    {
        var order = new List<string>();
        var visiting = new HashSet<string>();
        void Visit(string guid)
        {
            if (order.Contains(guid) || !found.ContainsKey(guid) || !visiting.Add(guid)) return;
            foreach (var dependency in found[guid].Info.Dependencies) Visit(dependency.DependencyGUID);
            order.Add(guid);
        }
        foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);
        return order;
    }
}
