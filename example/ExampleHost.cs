// The example host's boot and commands: a game folder with the plug-in, PEAKLib and the sample mods
// installed, the chainloader, the menus, and one command a line driven through UnityEngine.Host.
using System.Globalization;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace ModConfigEnhance.Example;

/// <summary>
/// Boot sets up the process-wide state (game root, Application paths, the game log, the
/// chainloader) and returns an instance that only carries GameDir, Quit and the log sources that
/// Run's "log" command creates.
/// </summary>
public sealed class ExampleHost
{
    /// <summary>
    /// Static so the single logMessageReceived handler writes to whichever writer OpenGameLog
    /// opened last.
    /// </summary>
    private static StreamWriter? _gameLog;
    /// <summary>
    /// One ManualLogSource per source name, created on first use; the ordinal comparer keeps "Foo"
    /// and "foo" as two separate sources.
    /// </summary>
    private readonly Dictionary<string, ManualLogSource> _sources = new(StringComparer.Ordinal);

    private ExampleHost(string gameDir) => GameDir = gameDir;

    /// <summary>The game folder (holds BepInEx/ and Player.log).</summary>
    public string GameDir { get; }

    /// <summary>True once "quit" has run.</summary>
    public bool Quit { get; private set; }

    /// <summary>
    /// Makes the game folder (gameDir, or a new temporary one), installs the plug-in, the PEAKLib
    /// stand-in and the sample mods (with the In-Game Mod Manager sample when withManager), runs the
    /// chainloader and shows the main menu. What it did goes to output.
    /// </summary>
    public static ExampleHost Boot(string? gameDir = null, bool withManager = false, TextWriter? output = null)
    {
        output ??= TextWriter.Null;
        // Without --game the folder is the temp folder plus "mce-game-" and the first 8 characters
        // of a hyphen-free GUID. GetFullPath resolves a relative --game against the current
        // directory.
        gameDir = Path.GetFullPath(gameDir ?? Path.Combine(Path.GetTempPath(), "mce-game-" + Guid.NewGuid().ToString("N")[..8]));
        // CreateDirectory leaves an existing folder as it is, so booting again into the same game
        // folder keeps its config.
        foreach (var area in new[] { "config", "plugins", "core", "patchers" })
            Directory.CreateDirectory(Path.Combine(gameDir, "BepInEx", area));
        output.WriteLine("Game folder: " + gameDir);

        // Must come before Install, which places every package under Paths.BepInExRootPath.
        Paths.SetGameRoot(gameDir);
        Application.dataPath = Path.Combine(gameDir, "PEAK_Data");
        Application.consoleLogPath = Path.Combine(gameDir, "Player.log");
        // Opened before the chainloader starts, so messages the engine reports while plug-ins load
        // are written to Player.log.
        OpenGameLog(Application.consoleLogPath);
        Install(withManager, output);

        Host.Start();
        Chainloader.Start();
        output.WriteLine("Plug-ins loaded: " + string.Join(", ", Chainloader.PluginInfos.Values.Select(p => p.Metadata.Name)));
        GameHost.ShowMainMenu();
        Host.Frames(2);
        output.WriteLine("Main menu shown.");
        return new ExampleHost(gameDir);
    }

    /// <summary>Runs one command line and returns what it printed (one or more lines).</summary>
    public string Run(string command)
    {
        var line = command.Trim();
        // Blank lines and '#' comments return an empty string, so a script can hold them.
        if (line.Length == 0 || line.StartsWith('#')) return "";
        var space = line.IndexOf(' ');
        // The verb is the text before the first space, lowercased; the rest is trimmed. For
        // example, "Click  Save " gives verb "click" and rest "Save".
        var verb = (space < 0 ? line : line[..space]).ToLowerInvariant();
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        // Any exception a command throws becomes a "VERB failed: Type: message" line, so one bad
        // command does not stop a script.
        try
        {
            // For drag, the text must split on " -> " into exactly two parts. "a -> b -> c" or
            // "a->b" gets the usage message.
            return verb switch
            {
                "menu" => Menu(rest),
                "frames" => Frames(rest),
                "wait" => Wait(rest),
                "key" => Did(Host.Key(rest), "tapped key " + rest, "no key named " + rest),
                "pad" => Did(Host.Pad(rest), "tapped pad button " + rest, "no pad button named " + rest),
                "hold" => Did(Host.Hold(rest), "holding " + rest, "no key or button named " + rest),
                "release" => Did(Host.Release(rest), "released " + rest, "no key or button named " + rest),
                "click" => Did(Host.Click(rest), $"clicked \"{rest}\"", $"nothing matches \"{rest}\""),
                "rclick" => Did(Host.RClick(rest), $"right-clicked \"{rest}\"", $"nothing matches \"{rest}\""),
                "dclick" => Did(Host.DClick(rest), $"double-clicked \"{rest}\"", $"nothing matches \"{rest}\""),
                "hover" => Did(Host.Hover(rest), $"hovering \"{rest}\"", $"nothing matches \"{rest}\""),
                "scroll" => Scroll(rest),
                "drag" => rest.Split(" -> ") is [var from, var to] ? Did(Host.Drag(from.Trim(), to.Trim()), $"dragged \"{from.Trim()}\" to \"{to.Trim()}\"", $"nothing matches \"{from.Trim()}\" or \"{to.Trim()}\"") : "drag needs FROM -> TO",
                "type" => Did(Host.Type(rest), $"typed \"{rest}\"", "no input field is focused"),
                "dump" => Dump(rest),
                "log" => Log(rest),
                "quit" => Exit(),
                _ => "unknown command: " + verb
            };
        }
        catch (Exception e)
        {
            return $"{verb} failed: {e.GetType().Name}: {e.Message}";
        }
    }

    private static string Did(bool done, string yes, string no) => done ? yes : no;

    /// <summary>
    /// Any name other than main or pause returns the usage message before any frames run.
    /// </summary>
    private static string Menu(string which)
    {
        switch (which.ToLowerInvariant())
        {
            case "main": GameHost.ShowMainMenu(); break;
            case "pause": GameHost.ShowPauseMenu(); break;
            default: return "menu needs main or pause";
        }
        Host.Frames(2);
        return which.ToLowerInvariant() + " menu shown";
    }

    private static string Frames(string count)
    {
        // The count must parse as a non-negative int; 0 is accepted and runs no frames.
        if (!int.TryParse(count, out var n) || n < 0) return "frames needs a count";
        Host.Frames(n);
        return $"ran {n} frames";
    }

    private static string Wait(string seconds)
    {
        // Parsed with the invariant culture, so "0.5" means half a second whatever the machine's
        // locale; negative values are rejected.
        if (!double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) || s < 0) return "wait needs seconds";
        Host.Wait(s);
        return $"waited {s.ToString(CultureInfo.InvariantCulture)} s";
    }

    // "scroll DELTA TEXT": a wheel step (positive = up) over the element TEXT finds.
    private static string Scroll(string rest)
    {
        // The first word is the delta and the remainder is the text. "scroll -1 Mods list" gives
        // delta -1 over "Mods list"; a lone number gets the usage message.
        var space = rest.IndexOf(' ');
        if (space < 0 || !float.TryParse(rest[..space], NumberStyles.Float, CultureInfo.InvariantCulture, out var delta))
            return "scroll needs DELTA TEXT";
        var text = rest[(space + 1)..].Trim();
        return Did(Host.Scroll(text, delta), $"scrolled {delta.ToString(CultureInfo.InvariantCulture)} over \"{text}\"", $"nothing matches \"{text}\"");
    }

    private static string Dump(string under)
    {
        // An empty argument dumps everything. An empty result reads "nothing is shown" or "nothing
        // matches" depending on whether a filter was given.
        var text = Host.Dump(under.Length == 0 ? null : under);
        return text.Length > 0 ? text.TrimEnd('\n') : under.Length == 0 ? "nothing is shown" : $"nothing matches \"{under}\"";
    }

    // "log LEVEL SOURCE MESSAGE": one line into BepInEx's log through a source of that name.
    private string Log(string rest)
    {
        // Splitting into at most three parts keeps the message's spaces. "log warning Foo disk is
        // full" gives level Warning (case ignored), source Foo and message "disk is full"; None
        // and All are rejected.
        var parts = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || !Enum.TryParse(parts[0], true, out LogLevel level) || level is LogLevel.None or LogLevel.All)
            return "log needs LEVEL SOURCE MESSAGE (LEVEL: Fatal, Error, Warning, Message, Info, Debug)";
        if (!_sources.TryGetValue(parts[1], out var source)) _sources[parts[1]] = source = BepInEx.Logging.Logger.CreateLogSource(parts[1]);
        source.Log(level, parts[2]);
        return $"logged {level} [{parts[1]}] {parts[2]}";
    }

    private string Exit()
    {
        // Program's read loop checks Quit and stops after this line.
        Quit = true;
        Application.Quit();
        return "quit";
    }

    // The engine writes the game's own log (Player.log) next to BepInEx/.
    private static void OpenGameLog(string path)
    {
        // The handler is added only on the first call, while _gameLog is still null; later calls
        // only swap the writer, so no message is written twice. An exception with a stack gets the
        // stack on the next lines.
        if (_gameLog == null) Application.logMessageReceived += (text, stack, type) =>
        {
            lock (_gameLog!) _gameLog.WriteLine(type is LogType.Exception && stack.Length > 0 ? text + "\n" + stack : text);
        };
        _gameLog?.Dispose();
        // FileMode.Create empties an old Player.log. ReadWrite|Delete sharing lets other code open
        // it while it is being written, the encoding writes no BOM, and AutoFlush puts each line
        // on disk at once.
        _gameLog = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
            new UTF8Encoding(false)) { AutoFlush = true };
    }

    /// <summary>
    /// Area is a path under BepInEx; an empty Name means no manifest and no search for a moved
    /// folder. Files pairs a file name in the output folder with its installed name, which lets
    /// SampleRetired.dll be installed as SampleRetired.dll.old.
    /// </summary>
    private sealed record Package(string Area, string Folder, string Name, string Version, string Description,
        string[] Dependencies, params (string From, string To)[] Files);

    // The runtime's assemblies that the installed DLLs reference (netstandard, and System.* for this
    // host's own builds of Harmony and Json.NET), where the game keeps its own: beside the engine's.
    private static (string, string)[] Managed(IEnumerable<string> installed)
    {
        // The runtime's folder is found from where System.Object's assembly lives.
        var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location)!;
        // Each installed DLL's assembly references are read from its metadata. The ToList runs
        // inside the lambda, before the PEReader and its file are disposed.
        var referenced = installed.Select(f => Path.Combine(AppContext.BaseDirectory, f)).Where(File.Exists).SelectMany(f =>
        {
            using var pe = new PEReader(File.OpenRead(f));
            var metadata = pe.GetMetadataReader();
            return metadata.AssemblyReferences.Select(r => metadata.GetString(metadata.GetAssemblyReference(r).Name) + ".dll").ToList();
        });
        // Only references found in the runtime folder are kept, once each. Their From is an
        // absolute path, which Path.Combine in Install returns unchanged. UnityEngine.dll and
        // Game.dll come from the output folder.
        return referenced.Distinct().Where(n => File.Exists(Path.Combine(runtime, n))).Select(n => (Path.Combine(runtime, n), n))
            .Append(("UnityEngine.dll", "UnityEngine.dll")).Append(("Game.dll", "Game.dll")).ToArray();
    }

    // Each package in its own folder with a manifest.json (one in a category folder, Tools/); the DLLs come from this program's output folder.
    private static void Install(bool withManager, TextWriter output)
    {
        // The core entry has no name, so BepInEx.dll is copied into BepInEx/core without a
        // manifest. SampleSkins has no files and gets only a manifest.
        var packages = new List<Package>
        {
            new("plugins", "ixlavik-ModConfigEnhance", "ModConfigEnhance", "1.1.1", "Reworks the ModConfig settings page and adds a mod overview.",
                new[] { "PEAKModding-PEAKLib-1.0.0" },
                ("ModConfigEnhance.dll", "ModConfigEnhance.dll"), ("0Harmony.dll", "0Harmony.dll"),
                ("Newtonsoft.Json.dll", "Newtonsoft.Json.dll"), ("Mono.Cecil.dll", "Mono.Cecil.dll")),
            new("plugins", "PEAKModding-PEAKLib", "PEAKLib", "1.0.0", "UI and ModConfig libraries (stand-in).", new string[0],
                ("PEAKLib.dll", "PEAKLib.dll")),
            new("plugins", "Example-SampleCore", "SampleCore", "1.2.0", "Sample mod: options of every kind and a hotkey.", new[] { "PEAKModding-PEAKLib-1.0.0" },
                ("SampleCore.dll", "SampleCore.dll")),
            new("plugins", "Tools/Example-SampleAddons", "SampleAddons", "1.0.0", "Sample mods: an addon of Sample Core and a toolbox.",
                new[] { "Example-SampleCore-1.2.0" }, ("SampleAddon.dll", "SampleAddon.dll"), ("SampleTools.dll", "SampleTools.dll")),
            new("plugins", "Example-TimeTheme", "TimeTheme", "1.0.0", "Sample day/night state.", new string[0],
                ("TimeTheme.dll", "TimeTheme.dll")),
            new("plugins", "Example-SampleRetired", "SampleRetired", "0.9.0", "Sample mod, disabled.", new string[0],
                ("SampleRetired.dll", "SampleRetired.dll.old")),
            new("plugins", "Example-SampleSkins", "SampleSkins", "1.0.0", "Sample resource pack: no code.", new string[0]),
            new("patchers", "Example-SamplePatcher", "SamplePatcher", "1.0.0", "Sample preloader patcher.", new string[0],
                ("SamplePatcher.dll", "SamplePatcher.dll")),
            new("core", "", "", "", "", new string[0], ("BepInEx.dll", "BepInEx.dll")),
        };
        // Added before Managed runs, so the manager's references are copied too.
        if (withManager)
            packages.Add(new("plugins", "Example-InGameModManager", "InGameModManager", "1.0.0", "Sample In-Game Mod Manager.", new string[0],
                ("ModManager.dll", "ModManager.dll")));
        // The game's own assemblies: the engine and game stand-ins, and what the installed DLLs take from the runtime.
        packages.Add(new("../PEAK_Data/Managed", "", "", "", "", new string[0], Managed(packages.SelectMany(p => p.Files.Select(f => f.From)))));

        var json = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        foreach (var package in packages)
        {
            var area = Path.Combine(Paths.BepInExRootPath, package.Area);
            // A package the user moved to another folder is updated where it is now.
            var folder = (package.Name.Length == 0 ? null : Directory.EnumerateDirectories(area, Path.GetFileName(package.Folder), SearchOption.AllDirectories).FirstOrDefault())
                ?? Path.Combine(area, package.Folder);
            Directory.CreateDirectory(folder);
            foreach (var (from, to) in package.Files)
            {
                var source = Path.Combine(AppContext.BaseDirectory, from);
                // Overwriting lets a second boot into the same folder refresh the DLLs; a missing
                // DLL is reported, not thrown.
                if (File.Exists(source)) File.Copy(source, Path.Combine(folder, to), true);
                else output.WriteLine("Not installed (missing from the output folder): " + from);
            }
            if (package.Name.Length == 0) continue;
            // website_url is built from the lowercased package name, and dependencies keep the
            // Owner-Name-Version form of the list above.
            File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonSerializer.Serialize(new
            {
                name = package.Name,
                version_number = package.Version,
                website_url = "https://example.com/" + package.Name.ToLowerInvariant(),
                description = package.Description,
                dependencies = package.Dependencies
            }, json));
        }
    }
}
