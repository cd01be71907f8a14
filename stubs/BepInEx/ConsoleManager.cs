// Stand-in for BepInEx's ConsoleManager: the console switch (no real console window here).
using System;
using BepInEx.Configuration;

namespace BepInEx;

public static class ConsoleManager
{
    /// <summary>"Logging.Console" / "Enabled" of BepInEx/config/BepInEx.cfg (bound by the chainloader).</summary>
    public static ConfigEntry<bool> ConfigConsoleEnabled;

    public static bool ConsoleActive { get; private set; }

    public static void CreateConsole()
    {
        if (ConsoleActive) return;
        ConsoleActive = true;
        Console.WriteLine("[console] BepInEx console attached");
    }

    public static void DetachConsole()
    {
        if (!ConsoleActive) return;
        ConsoleActive = false;
        Console.WriteLine("[console] BepInEx console detached");
    }
}
