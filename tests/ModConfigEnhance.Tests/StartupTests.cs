/*
 * Starts example.dll as its own dotnet process on a game folder and checks the log and config
 * files it leaves behind. The assembly-wide attribute runs test collections one after another
 * instead of in parallel. StartExample writes the commands to script.txt in the game folder and
 * passes "--game <folder>", any extra arguments and then the script's path. It returns standard
 * output followed by standard error.
 */
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModConfigEnhance.Tests;

/// <summary>The start. A fresh example process on its own game folder, as a user starts it.</summary>
public class StartupTests
{
    /// <summary>
    /// Without commands, the process only runs "quit".
    /// </summary>
    internal static string StartExample(string gameDir, params string[] args) => StartExample(gameDir, args, "quit");

    /// <summary>Runs the commands in a fresh example process on that folder; returns what it printed.</summary>
    internal static string StartExample(string gameDir, string[] args, params string[] commands)
    {
        var script = Path.Combine(gameDir, "script.txt");
        // The folder is made first so the script can be written into it.
        Directory.CreateDirectory(gameDir);
        File.WriteAllLines(script, commands);
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--game", gameDir }.Concat(args).Append(script))
            info.ArgumentList.Add(a);
        using var process = Process.Start(info)!;
        // All of standard output is read before standard error, and the two are returned joined.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// Paths are taken relative to the game folder's BepInEx directory.
    /// </summary>
    private static string Read(string gameDir, string relative) => File.ReadAllText(Path.Combine(gameDir, "BepInEx", relative));

    [Fact]
    public void StartBindsTheConfigInstallsItsPartsAndLogsItsStatus()
    {
        using var tree = new TempTree();
        // An old XUnity key and a pin of the plug-in's own row, both dropped at start.
        tree.Write("BepInEx/config/com.ixlavik.modconfigenhance.cfg",
            "[2. Localization]\nDisable XUnity machine translation = true\n\n[3. State]\nPinned mods = Mod Config Enhance|Sample Core\n");
        // The process starts with the old file in place and just quits.
        StartExample(tree.Root);
        var log = Read(tree.Root, "LogOutput.log");
        Assert.Contains("[ModConfig Enhance v1.1.1] 已加载。", log);
        Assert.Contains("[小数显示] installed", log);
        Assert.Contains("树形侧栏: installed", log);
        var cfg = Read(tree.Root, "config/com.ixlavik.modconfigenhance.cfg");
        foreach (var section in new[] { "[1. Layout]", "[2. Localization]", "[3. State]", "[4. Diagnostics]" }) Assert.Contains(section, cfg);
        // The old XUnity key is removed from the file, and the pin of the plug-in's own row is
        // dropped.
        Assert.DoesNotContain("XUnity machine translation =", cfg);
        Assert.Contains("Pinned mods = Sample Core", cfg);
        // The English language file is written at start.
        Assert.True(File.Exists(tree.PathOf("BepInEx/config/ModConfigEnhance/language/en.txt")));
    }

    [Fact]
    public void WithTheInGameModManagerLoadedItOnlyWarns()
    {
        using var tree = new TempTree();
        // "--with-manager" starts the process with the in-game mod manager loaded.
        StartExample(tree.Root, "--with-manager");
        Assert.Contains("In-Game Mod Manager detected", Read(tree.Root, "LogOutput.log"));
        // In this case no config file is written.
        Assert.False(File.Exists(tree.PathOf("BepInEx/config/com.ixlavik.modconfigenhance.cfg")));
    }
}
