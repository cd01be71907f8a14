/*
 * Replaces the visible text of a mod settings menu with translations. Refresh walks each spawned
 * settings cell, finds the BepInEx-backed setting behind its input control, and sets the cell
 * label from the setting's display name. It then retranslates every dropdown in the cell and
 * finally the section tab captions. Dropdown option texts are translated from a per-dropdown
 * snapshot of their first-seen texts, so Refresh can run any number of times without feeding
 * already translated text back into Loc.TranslateExternal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using PEAKLib.ModConfig.Components;
using PEAKLib.UI.Elements;
using UnityEngine;

namespace ModConfigEnhance;

internal static class MceConfigLabels
{
    internal static void Refresh(ModSettingsMenu menu)
    {
        if (menu == null) return;
        foreach (SettingsUICell cell in menu.m_spawnedCells)
        {
            if (cell == null || cell.m_settingsContentParent == null) continue;
            Zorro.Settings.SettingInputUICell input = cell.m_settingsContentParent.GetComponentInChildren<Zorro.Settings.SettingInputUICell>(true);
            // Cells whose input listens to anything other than an IBepInExProperty are left
            // untouched.
            PEAKLib.ModConfig.IBepInExProperty? property = input?._listeningSetting as PEAKLib.ModConfig.IBepInExProperty;
            if (property == null) continue;
            // The cell's own text is the left-hand label: the setting's name.
            string source = property.GetDisplayName() ?? "";
            if (cell.m_text != null) cell.m_text.text = Loc.TranslateExternal(source);
            foreach (TMP_Dropdown dropdown in cell.GetComponentsInChildren<TMP_Dropdown>(true))
                TranslateOptions(dropdown);
        }
        if (menu.SectionTabController == null) return;
        foreach (GameObject tabObject in menu.SectionTabController.Tabs)
        {
            if (tabObject == null) continue;
            ModdedTABSButton tab = tabObject.GetComponent<ModdedTABSButton>();
            TextMeshProUGUI text = tabObject.GetComponentInChildren<TextMeshProUGUI>(true);
            // Tabs without a ModdedTABSButton, a text child or a category keep their current
            // caption.
            if (tab != null && text != null && !string.IsNullOrEmpty(tab.category)) text.text = Loc.TranslateExternal(tab.category);
        }
    }

    private static void TranslateOptions(TMP_Dropdown dropdown)
    {
        // The hidden OriginalOptions component lives on the dropdown itself and holds the
        // untranslated option texts between calls.
        OriginalOptions original = dropdown.GetComponent<OriginalOptions>() ?? dropdown.gameObject.AddComponent<OriginalOptions>();
        // The snapshot is retaken only when the option count changes; otherwise index i of Texts
        // matches option i, which the loop below relies on.
        if (original.Texts.Count != dropdown.options.Count)
        {
            original.Texts.Clear();
            foreach (TMP_Dropdown.OptionData option in dropdown.options) original.Texts.Add(option.text ?? "");
        }
        bool changed = false;
        for (int index = 0; index < dropdown.options.Count; index++)
        {
            string translated = Loc.TranslateExternal(original.Texts[index]);
            if (dropdown.options[index].text != translated) { dropdown.options[index].text = translated; changed = true; }
        }
        // The caption is redrawn only when at least one option text actually changed.
        if (changed) dropdown.RefreshShownValue();
    }

    private sealed class OriginalOptions : MonoBehaviour
    {
        internal readonly List<string> Texts = new();
    }
}
