// Stand-in for PEAKLib.ModConfig: the plug-in that lists every loaded plug-in's config entries as settings on a "MOD SETTINGS" page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PEAKLib.ModConfig.Components;
using PEAKLib.ModConfig.SettingOptions;
using PEAKLib.UI;
using PEAKLib.UI.Elements;
using UnityEngine;
using Zorro.Settings;
using Zorro.UI;

namespace PEAKLib.ModConfig;

[BepInPlugin(Id, "PEAKLib.ModConfig", "1.8.2")]
[BepInDependency(UIPlugin.Id)]
public class ModConfigPlugin : BaseUnityPlugin
{
    public const string Id = "com.github.PEAKModding.PEAKLib.ModConfig";
    private static readonly HashSet<ConfigEntryBase> Known = new();

    private void Awake() => MenuAPI.AddToSettingsMenus(BuildSettingsEntry);

    private void Start() => LoadModSettings();

    // Adds a setting to the game's settings for each config entry not seen yet (entries tagged "Hidden" stay out).
    public static void LoadModSettings()
    {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            if (info?.Instance == null) continue;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in info.Instance.Config.ToList())
            {
                ConfigEntryBase entry = pair.Value;
                if (!Known.Add(entry) || entry.Description?.Tags?.Any(t => t is string s && s == "Hidden") == true) continue;
                Setting setting = BepInExSettings.Create(entry, info);
                if (setting != null) SettingsHandler.Instance.AddSetting(setting);
            }
        }
    }

    // The "MOD SETTINGS" button on a settings page, opening that page's mod settings menu.
    private static void BuildSettingsEntry(Transform parent)
    {
        UIPage page = parent.GetComponent<UIPage>();
        UIPageHandler handler = page != null ? page.GetPageHandler<UIPageHandler>() : null;
        if (handler == null) return;
        ModSettingsMenu menu = ModSettingsMenu.Create(page, handler);
        PeakMenuButton button = MenuAPI.CreateMenuButton("MOD SETTINGS").ParentTo(parent);
        GameUi.Place(button.RectTransform, 1500f, 120f, 340f, 56f);
        button.Button.onClick.AddListener(() => handler.TransistionToPage(menu.MainPage, new SetActivePageTransistion()));
    }

    // Mod names as the mod tabs show them: CamelCase words split, acronym pairs kept together.
    public static string FixNaming(string input)
    {
        input = Regex.Replace(input, "([a-z])([A-Z])", "$1 $2");
        input = Regex.Replace(input, "([A-Z])([A-Z][a-z])", "$1 $2");
        input = Regex.Replace(input, @"\s+", " ");
        input = Regex.Replace(input, "([A-Z]\\.)\\s([A-Z]\\.)", "$1$2");
        return input.Trim();
    }
}

// A mod setting bound to its config entry; its category is the mod's display name.
public interface IBepInExProperty : IExposedSetting
{
    BepInExBinding Binding { get; }
    ConfigEntryBase ConfigBase => Binding.ConfigBase;
    PluginInfo Pluginfo => Binding.Pluginfo;
    string GetSection() => ConfigBase.Definition.Section;
    string IExposedSetting.GetDisplayName() => ConfigBase.Definition.Key;
    string IExposedSetting.GetCategory() => Binding.Category;
    // Takes the entry's current value (changed elsewhere) into the setting.
    void RefreshValueFromConfig();
}

public sealed class BepInExBinding
{
    public ConfigEntryBase ConfigBase;
    public PluginInfo Pluginfo;
    public string Category = "";
}
