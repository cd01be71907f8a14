/*
 * Swaps the game's dropdown popup for an in-page list on the main mod settings page. A Harmony
 * prefix on TMP_Dropdown.Show checks that the dropdown is simple and sits on that page, then asks
 * a per-page ModConfigDropdownHost to draw the list and skips the native popup when it succeeds. A
 * second prefix on the page's back navigation closes an open list instead of leaving the page. Any
 * failure falls back to the native dropdown.
 */
using System.Linq;
using Zorro.UI;
using HarmonyLib;
using PEAKLib.ModConfig.Components;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance;

/// <summary>Runs a simple settings dropdown inside the menu instead of creating a game-global overlay.</summary>
internal static class ModConfigCompactDropdown
{
    internal const int MaximumOptions = 12;

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(TMP_Dropdown), "Show"), prefix: new(typeof(ModConfigCompactDropdown), nameof(ShowPrefix)));
        // Priority 800 makes this prefix run ahead of default-priority prefixes, so back closes
        // the list before other handlers can act.
        harmony.Patch(AccessTools.Method(typeof(PeakChildPage), nameof(PeakChildPage.GetParentPage), System.Type.EmptyTypes), prefix: new(typeof(ModConfigCompactDropdown), nameof(BackPrefix)) { priority = 800 });
    }

    internal static bool IsSimple(TMP_Dropdown dropdown)
    {
        // Rejects multi-select, empty or over-long lists (more than 12), and any option with an
        // image or blank text.
        if (dropdown.MultiSelect || dropdown.options.Count < 1 || dropdown.options.Count > MaximumOptions || dropdown.options.Any(option => option.image != null || string.IsNullOrWhiteSpace(option.text))) return false;
        if (dropdown.GetComponentInChildren<TMP_InputField>(true) != null || dropdown.GetComponentInChildren<InputField>(true) != null) return false;
        RectTransform template = dropdown.template;
        if (template == null || template.GetComponentsInChildren<Toggle>(true).Length != 1) return false;
        // The template may hold exactly one Toggle and no selectable other than toggles and
        // scrollbars.
        return template.GetComponentsInChildren<Selectable>(true).All(control => control is Toggle || control is Scrollbar);
    }

    private static bool ShowPrefix(TMP_Dropdown __instance)
    {
        TMP_Dropdown dropdown = __instance;
        // Returning true lets the native Show run; any of these conditions keeps the original
        // behaviour.
        if (!dropdown.IsActive() || !dropdown.IsInteractable() || dropdown.IsExpanded || !IsSimple(dropdown)) return true;
        PeakChildPage page = dropdown.GetComponentInParent<PeakChildPage>();
        if (page == null) return true;
        ModSettingsMenu menu = page.GetComponentInChildren<ModSettingsMenu>(true);
        // Only the menu's main page qualifies; the filter dropdown and a second list while one is
        // already open also go native.
        if (menu == null || menu.MainPage == null || menu.MainPage.transform != page.transform || dropdown == menu.FilterDropdown?.Dropdown || ModConfigDropdownHost.AnyOpen) return true;
        ModConfigDropdownHost host = page.GetComponent<ModConfigDropdownHost>() ?? page.gameObject.AddComponent<ModConfigDropdownHost>();
        // A successful Open returns true, so the prefix returns false and the native popup is
        // skipped; on an exception the partial list is closed and the native popup runs.
        try { return !host.Open(dropdown); }
        catch (System.Exception e) { host.Close(); Plugin.Log.LogWarning("[设置下拉] 紧凑菜单不可用，保留原生下拉：" + e.Message); return true; }
    }

    private static bool BackPrefix(PeakChildPage __instance, ref (UIPage, PageTransistion) __result)
    {
        ModConfigDropdownHost host = __instance.GetComponent<ModConfigDropdownHost>();
        if (host == null || !host.IsOpen) return true;
        host.Close();
        // Returning the same page with a no-op transition keeps the user on the page while the
        // back press only dismisses the list.
        __result = (__instance, GamepadSupport.NoopTransistion.Shared);
        return false;
    }
}
