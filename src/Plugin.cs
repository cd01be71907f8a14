using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using PEAKLib.ModConfig;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ModConfigEnhance.Overview;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Settings;
using Zorro.Settings.UI;

namespace ModConfigEnhance;

/// <summary>
/// Float settings that come from mods (IBepInExProperty) are formatted with up to three decimals
/// ("0.###"); while the input field is focused and its text matches the value, the typed text is kept.
/// The game's own float settings are left to the original method.
/// </summary>
internal static class ModFloatDisplayPatch
{
    internal static string State { get; private set; } = "not installed";

    internal static void Apply(HarmonyLib.Harmony harmony)
    {
        try
        {
            // FloatSettingUI.GetFormattedString(float) is missing on older game versions - then nothing is patched
            var gfs = AccessTools.Method(typeof(FloatSettingUI), "GetFormattedString", new[] { typeof(float) });
            // On a missing method, State records the reason and nothing is patched; Awake logs
            // State either way.
            if (gfs == null) { State = "GetFormattedString not found (game older than 3.1.0); nothing to fix"; return; }
            harmony.Patch(gfs, prefix: new HarmonyMethod(typeof(ModFloatDisplayPatch), nameof(Prefix)));
            State = "installed";
        }
        catch (Exception e)
        {
            // Any exception leaves the patch unapplied, and the reason is stored in State for the
            // startup log.
            State = "failed: " + e.Message;
            Plugin.Log.LogWarning("[小数显示] 补丁挂载失败：" + e.Message);
        }
    }

    private static bool Prefix(FloatSettingUI __instance, float value, ref string __result)
    {
        // Only settings that implement IBepInExProperty are handled here; returning true lets the
        // original method format the game's own floats.
        if (__instance == null || __instance._listeningSetting is not IBepInExProperty) return true; // game's own config floats unchanged
        var inputField = __instance.inputField;
        // The text is parsed with CurrentCulture, the same culture Format uses. Typing "1.50" for
        // a value of 1.5 therefore stays "1.50" while focused instead of snapping to "1.5". The
        // 0.000001 tolerance absorbs float rounding between the typed text and the stored value.
        if (inputField != null && inputField.isFocused
            && float.TryParse(inputField.text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)
            && Math.Abs(parsed - value) < 0.000001f)
        {
            // Keep the raw typed string while the field is focused and the typed string matches the value
            // (raw text is not passed through when the field is not focused)
            __result = inputField.text;
            return false;
        }
        __result = Format(value);
        // Returning false skips the original method, so every mod float is shown with Format and
        // never with the game's own format.
        return false;
    }

    /// <summary>
    /// "0.###" gives at most three decimals and drops trailing zeros: 0.12345 gives "0.123", 2
    /// gives "2", and 1.5 gives "1,5" under a comma-decimal culture.
    /// </summary>
    internal static string Format(float value) => value.ToString("0.###", CultureInfo.CurrentCulture);
}

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("com.github.PEAKModding.PEAKLib.ModConfig")]
[BepInDependency("com.github.MiiMii1205.TimeTheme", BepInDependency.DependencyFlags.SoftDependency)]
// In-Game Mod Manager: soft dependency so it loads first; when present this mod does not load
[BepInDependency(InGameModManagerGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.ixlavik.modconfigenhance";
    public const string PluginName = "ModConfig Enhance";
    public const string PluginVersion = "1.1.1";
    public const string DisplayVersion = PluginVersion;      // shown in UI and diagnostics

    // Each option's description is also its tooltip in the settings page
    internal const string DescTreeSidebar        = "A vertical mod list on the left; the selected mod's sections expand beneath it, options on the right. Restart to apply.";
    internal const string DescDescriptionPanel   = "A panel at the top right shows the hovered option's description, default value and allowed range or choices. Requires the tree sidebar. Restart to apply.";
    internal const string DescUiLocalization     = "Localize ModConfig's own UI (Search, Default, Clear, filters …) and this mod's buttons and notices. Texts come from language files in config\\ModConfigEnhance\\language\\, picked in the language row above the mod list. Restart to apply.";
    internal const string DescHideLocalizationButtons = "Above the mod list, hide the export and translation-tool button rows; only the language dropdown + Refresh stay, the list moves up and the Export column hides (ticks remembered). Applies at once.";
    internal const string DescColourTheme        = "Colour theme of the mod settings page. Blue follows the game's settings menu; Purple is the night style; PurpleAtNight switches to purple at night when TimeTheme is installed (only its day/night state is read). Applies at once.";
    internal const string DescLogHotkeyEnabled   = "Quickly press the log window key twice to open the log window in any scene (main menu, airport, in a run); the same gesture closes it. Ignored while typing in a text field or the chat box. Applies at once.";
    internal const string DescLogHotkeyKey       = "Key for the double-tap that opens and closes the log window. Default: ` (backquote, the key left of 1). Can also be changed on the Keybindings tab of the Mod overview.";
    internal const string DescLogHotkeyInterval  = "Longest gap in seconds between the two presses (0.15 to 1). Applies at once.";
    internal const string InGameModManagerGuid = "com.ixlavik.ingamemodmanager";

    /// <summary>
    /// This requires a live Instance, not just an entry in PluginInfos. The soft dependency makes
    /// the manager load first, so its Instance already exists when Awake runs.
    /// </summary>
    internal static bool InGameModManagerLoaded => Chainloader.PluginInfos.TryGetValue(InGameModManagerGuid, out var pi) && pi?.Instance != null;

    internal new static ManualLogSource Log { get; private set; } = null!;

    internal static ConfigEntry<bool> EnableTreeLayout = null!;
    internal static ConfigEntry<bool> EnableDescriptionPanel = null!;
    internal static ConfigEntry<ModConfigLook.ThemeMode> ColourTheme = null!;
    internal static ConfigEntry<bool> EnableLocalization = null!;
    internal static ConfigEntry<bool> HideLocalizationButtons = null!;
    internal static ConfigEntry<string> LanguageFile = null!;
    internal static ConfigEntry<string> PinnedMods = null!;
    internal static ConfigEntry<string> ExportExcludedMods = null!;
    internal static ConfigEntry<bool> ExportSelectedOnly = null!;
    internal static ConfigEntry<SidebarSortMode> SidebarSort = null!; // Hidden field

    // Log window: double tap the key => open, in any scene; the key is rebindable
    // on the Keybindings tab of the Mod overview
    internal static ConfigEntry<bool> LogHotkeyEnabled = null!;
    internal static ConfigEntry<KeyCode> LogHotkeyKey = null!;
    internal static ConfigEntry<float> LogHotkeyInterval = null!; // double tap interval, 0.15..1 s

    // Mod rows show ModConfig's DisplayName; FixNaming is the same CamelCase/acronym repair ModConfig applies,
    // computed here instead of hardcoding it
    internal static readonly string SelfRowName = FixNaming("ModConfig Enhance");

    internal enum SidebarSortMode
    {
        Default,      // ModConfig's default order (reverse load order)
        LoadReversed, // Load order
        Name,         // A-Z
        NameDesc,     // Z-A
    }


    private void Awake()
    {
        // Log is assigned before the co-existence check so the warning below can be written.
        Log = Logger;

        // Co-existence with In-Game Mod Manager: skip loading here so the settings page is not modified twice
        if (InGameModManagerLoaded)
        {
            Log.LogWarning("[共存] 检测到 In-Game Mod Manager（游戏内模组管理器），本模组不加载，避免重复修改设置页。 / In-Game Mod Manager detected: ModConfig Enhance will not load, to avoid modifying the settings page twice.");
            // Returning here skips BindConfig, so every ConfigEntry field stays null and no patch
            // is applied.
            return;
        }

        ModConfigEnhance.Diagnostics.RuntimeLogCapture.Start();

        BindConfig();

        try
        {
            // A failed migration only logs a warning; the rest of Awake still runs.
            foreach (var a in PackRenames.Migrate(Loc.RootDirectory).Actions) Log.LogInfo($"[整合包改名] {a}");
        }
        catch (Exception e) { Log.LogWarning($"[整合包改名] 迁移旧包文件失败，下次启动再试：{e.Message}"); }

        // Language files are installed before the localization patch is applied
        Loc.EnsureBuiltInFiles();
        // This must run after BindConfig, because PinnedMods is null until it is bound.
        NormalizeSelfPin();

        var harmony = new Harmony(PluginGuid);
        ModFloatDisplayPatch.Apply(harmony);
        Log.LogInfo("[小数显示] " + ModFloatDisplayPatch.State);
        SettingsTabActivationPatch.Install(harmony);
        GamepadCombos.Install(harmony);
        AnimatorRestGate.Install(harmony, Config);
        Application.quitting += AnimatorRestGate.Shutdown;

        // Mod overview: a failure here must not take down the other patches
        try { OverviewController.Register(harmony); }
        catch (Exception e) { Log.LogError("[模组概览] 注册入口失败：" + e); }

        // Log window shortcut
        try { LogHotkey.Install(harmony); }
        catch (Exception e) { Log.LogError("[日志快捷键] 安装失败：" + e); }

        // Both patches are applied only here at startup, which is why these options say "Restart
        // to apply".
        if (EnableTreeLayout.Value) ModConfigTreeLayoutPatch.TryApply(harmony);
        if (EnableLocalization.Value) ModConfigLocalizationPatch.TryApply(harmony);

        // Separate statuses: tree layout and localization can be on or off independently
        Log.LogInfo($"[{PluginName} v{DisplayVersion}] 已加载。");
        Log.LogInfo($"  树形侧栏: {(EnableTreeLayout.Value ? ModConfigTreeLayoutPatch.State : "关")} / 界面本地化: {(EnableLocalization.Value ? ModConfigLocalizationPatch.State : "关")} / 说明面板: {(EnableDescriptionPanel.Value ? "开" : "关")} / 工具行: {(HideLocalizationButtons.Value ? "仅语言行" : "全开")} / 语言: {(string.IsNullOrEmpty(LanguageFile.Value) ? "跟随游戏" : LanguageFile.Value)}");
    }

    // Sections use leading digits ("1. Layout", ...) to keep a deliberate top-to-bottom order: both the mod's
    // settings page and BepInEx Config Manager sort sections alphabetically
    private void BindConfig()
    {
        EnableTreeLayout = Config.Bind("1. Layout", "Tree sidebar", true, DescTreeSidebar);
        EnableDescriptionPanel = Config.Bind("1. Layout", "Description panel", true, DescDescriptionPanel);
        ColourTheme = Config.Bind("1. Layout", "Colour theme", ModConfigLook.ThemeMode.Blue, DescColourTheme);
        EnableLocalization = Config.Bind("2. Localization", "UI localization", true, DescUiLocalization);
        HideLocalizationButtons = Config.Bind("2. Localization", "Hide localization buttons", false, DescHideLocalizationButtons);
        RemoveOrphans("2. Localization", "Switch XUnity language with the language file", "Disable XUnity machine translation");

        LogHotkeyEnabled = Config.Bind("4. Diagnostics", "Double-tap to open logs", true, DescLogHotkeyEnabled);
        LogHotkeyKey = Config.Bind("4. Diagnostics", "Log window key", KeyCode.BackQuote, DescLogHotkeyKey);
        // AcceptableValueRange keeps the interval between 0.15 and 1 seconds; values outside the
        // range are clamped when set.
        LogHotkeyInterval = Config.Bind("4. Diagnostics", "Double-tap interval", 0.35f, new ConfigDescription(
            DescLogHotkeyInterval, new AcceptableValueRange<float>(0.15f, 1f)));

        // Hidden state fields (maintained by the UI): selected language, pins, export exclusions, sort mode and selected-only
        LanguageFile = Config.Bind("3. State", "Language file", "", new ConfigDescription(
            "Selected language file name without .txt; empty = follow the game language. Maintained by the UI.",
            null, "Hidden"));
        PinnedMods = Config.Bind("3. State", "Pinned mods", "", new ConfigDescription(
            "Mods ticked in the Pin column (ModConfig's display names, | separated). Maintained by the UI.",
            null, "Hidden"));
        ExportExcludedMods = Config.Bind("3. State", "Excluded from export", "", new ConfigDescription(
            "Mods unticked in the Export column (ModConfig's display names, | separated). Maintained by the UI.",
            null, "Hidden"));
        SidebarSort = Config.Bind("3. State", "Sort mode", SidebarSortMode.Default,
            new ConfigDescription("Sidebar mod-row sort mode, set by the sort dropdown.", null, "Hidden"));
        ExportSelectedOnly = Config.Bind("3. State", "Export selected only", false,
            new ConfigDescription("State of the \"Selected only\" toggle. Maintained by the UI.", null, "Hidden"));
    }

    // Removed XUnity options: orphan entries keep their old lines in the cfg forever,
    // so drop them explicitly
    private void RemoveOrphans(string section, params string[] keys)
    {
        try
        {
            // If the OrphanedEntries property can't be found, entries is null and only bound
            // entries are removed; old lines for unbound keys then stay in the cfg.
            var entries = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            var changed = false;
            foreach (var k in keys)
            {
                var def = new ConfigDefinition(section, k);
                changed |= Config.Remove(def);
                if (entries != null) changed |= entries.Remove(def);
            }
            // The file is saved only when something was removed, so the cfg is not rewritten on
            // every start.
            if (changed) Config.Save();
        }
        catch (Exception e) { Log.LogWarning("[配置] 清理旧的 XUnity 选项失败: " + e.Message); }
    }

    // The self row is always at the top of the sidebar: drop a user-added self-name pin
    private static void NormalizeSelfPin()
    {
        var v = PinnedMods.Value ?? "";
        if (v.Length == 0) return;
        var kept = new List<string>();
        var changed = false;
        foreach (var part in v.Split('|'))
        {
            var t = part.Trim();
            if (t.Length == 0) continue;
            // The comparison is ordinal, so a pin that differs only in case is kept. Empty and
            // blank parts are dropped, but the value is only rewritten when the self name was
            // found. "Mod Config Enhance|Foo" becomes "Foo".
            if (string.Equals(t, SelfRowName, StringComparison.Ordinal)) { changed = true; continue; }
            kept.Add(t);
        }
        if (changed)
        {
            PinnedMods.Value = string.Join("|", kept);
            Log.LogInfo("[ModConfig Enhance] 已从置顶集合移除自身行名（自身行现在固定最顶）。");
        }
    }

    // Same rule as ModConfig's CamelCase fixer: insert a space at camelCase / MixedCaseWords boundaries and
    // keep acronym pairs glued (A. B. -> A.B.)
    internal static string FixNaming(string input)
    {
        input = Regex.Replace(input, "([a-z])([A-Z])", "$1 $2");
        // This splits an acronym from the next word: "PEAKLib" becomes "PEAK Lib". Only the first
        // rule splits at lowercase-to-uppercase boundaries, e.g. "ModConfig" becomes "Mod Config".
        input = Regex.Replace(input, "([A-Z])([A-Z][a-z])", "$1 $2");
        input = Regex.Replace(input, @"\s+", " ");
        // This runs after whitespace is collapsed to single spaces, so "A. B." always has exactly
        // one space to remove and becomes "A.B.".
        input = Regex.Replace(input, "([A-Z]\\.)\\s([A-Z]\\.)", "$1$2");
        return input.Trim();
    }

}
