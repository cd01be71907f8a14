// Stand-in for BepInEx's BaseUnityPlugin and PluginInfo: a plug-in's logger, config and metadata.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
    public string Location { get; internal set; } = "";
    public string TypeName { get; internal set; } = "";
    public BaseUnityPlugin Instance { get; internal set; }

    public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        // A class without BepInPlugin fails here with a NullReferenceException in this stub, while
        // BepInEx throws an InvalidOperationException that names the missing attribute.
        var metadata = GetType().GetCustomAttribute<BepInPlugin>();
        if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) && info.TypeName == GetType().FullName)
            info.Instance = this;
        else
            info = new PluginInfo
            {
                Metadata = metadata,
                Dependencies = GetType().GetCustomAttributes<BepInDependency>().ToArray(),
                Location = GetType().Assembly.Location,
                TypeName = GetType().FullName,
                Instance = this
            };
        Info = info;
        Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public PluginInfo Info { get; }
    public ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
