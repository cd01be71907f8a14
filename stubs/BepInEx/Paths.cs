// Stand-in for BepInEx's Paths: the loader's folders, all under one game folder set by the host.
using System.IO;

namespace BepInEx;

public static class Paths
{
    public static string GameRootPath { get; private set; } = "";
    public static string BepInExRootPath { get; private set; } = "";
    public static string ConfigPath { get; private set; } = "";
    public static string BepInExConfigPath { get; private set; } = "";
    public static string PluginPath { get; private set; } = "";
    public static string PatcherPluginPath { get; private set; } = "";
    public static string BepInExAssemblyDirectory { get; private set; } = "";
    public static string BepInExAssemblyPath { get; private set; } = "";
    public static string ManagedPath { get; private set; } = "";

    static Paths() => SetGameRoot(Directory.GetCurrentDirectory());

    /// <summary>Host only: points every path at the BepInEx folder inside this game folder.</summary>
    public static void SetGameRoot(string root)
    {
        GameRootPath = Path.GetFullPath(root);
        BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
        PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
        BepInExAssemblyDirectory = Path.Combine(BepInExRootPath, "core");
        BepInExAssemblyPath = Path.Combine(BepInExAssemblyDirectory, "BepInEx.dll");
        ManagedPath = Path.Combine(GameRootPath, "PEAK_Data", "Managed");
    }
}
