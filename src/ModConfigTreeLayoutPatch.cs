using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ModConfigEnhance.Overview;
using PEAKLib.ModConfig;
using PEAKLib.ModConfig.Components;
using PEAKLib.ModConfig.SettingOptions.SettingUI;
using PEAKLib.UI;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Settings;

namespace ModConfigEnhance;

/// <summary>
/// The "Tree sidebar" option. It rearranges what ModConfig built: the mod tabs become a vertical
/// list on the left (own row on top, then pinned rows, then the rest in the chosen sort order), the
/// selected mod's section tabs move beneath its row, and the options fill the right. Each settings
/// cell gets the cell extras, the slider look and a Default (and for keys a Clear) button.
/// </summary>
internal static class ModConfigTreeLayoutPatch
{
    internal static string State { get; private set; } = "not installed";

    /// <summary>Mod-row name → the section last opened in that mod.</summary>
    internal static readonly Dictionary<string, string> SectionMemory = new(StringComparer.Ordinal);

    // Page coordinates (from the page's top-left) of the sidebar column and the options column.
    private const float SidebarX = 60f, SidebarWidth = 400f, SidebarTop = 170f, ListBottom = 960f;
    private const float OptionsX = 480f, OptionsTop = 180f, ModRow = 56f, SectionRow = 44f, SectionIndent = 30f;

    internal static void TryApply(Harmony harmony)
    {
        try
        {
            Type menu = typeof(ModSettingsMenu), self = typeof(ModConfigTreeLayoutPatch);
            harmony.Patch(AccessTools.Method(menu, nameof(ModSettingsMenu.RefreshSettings)),
                prefix: new HarmonyMethod(self, nameof(BeforeRefresh)), postfix: new HarmonyMethod(self, nameof(AfterRefresh)));
            harmony.Patch(AccessTools.Method(menu, nameof(ModSettingsMenu.BuildSectionTabs)),
                prefix: new HarmonyMethod(self, nameof(BeforeSections)), postfix: new HarmonyMethod(self, nameof(AfterSections)));
            harmony.Patch(AccessTools.Method(menu, nameof(ModSettingsMenu.ShowSettings)), postfix: new HarmonyMethod(self, nameof(AfterCells)));
            harmony.Patch(AccessTools.Method(typeof(InputBindingSettingUI), nameof(InputBindingSettingUI.RecomputeDuplicates)), postfix: new HarmonyMethod(self, nameof(AfterDuplicates)));
            harmony.Patch(AccessTools.Method(typeof(SettingCellExtras.CellExtras), nameof(SettingCellExtras.CellExtras.JumpToConflict)),
                prefix: new HarmonyMethod(self, nameof(BeforeJump)), finalizer: new HarmonyMethod(self, nameof(AfterJump)));
            ModConfigCompactDropdown.Install(harmony);
            State = "installed";
        }
        catch (Exception e)
        {
            State = "failed: " + e.Message;
            Plugin.Log.LogWarning("[树形侧栏] 补丁挂载失败：" + e.Message);
        }
    }

    /// <summary>
    /// Row order: own row, pinned rows, then the rest; pinned and unpinned rows each follow the
    /// sort mode (Default keeps ModConfig's order, LoadReversed reverses it, Name / NameDesc sort
    /// by name).
    /// </summary>
    internal static List<string> Order(IList<string> rows, string self, string pinned, Plugin.SidebarSortMode mode)
    {
        var pins = new HashSet<string>(Names(pinned), StringComparer.Ordinal);
        IEnumerable<string> sorted = mode switch
        {
            Plugin.SidebarSortMode.LoadReversed => rows.Reverse(),
            Plugin.SidebarSortMode.Name => rows.OrderBy(r => r, StringComparer.CurrentCultureIgnoreCase),
            Plugin.SidebarSortMode.NameDesc => rows.OrderByDescending(r => r, StringComparer.CurrentCultureIgnoreCase),
            _ => rows,
        };
        return sorted.OrderBy(r => r == self ? 0 : pins.Contains(r) ? 1 : 2).ToList();
    }

    /// <summary>The names of a "|"-separated list option (PinnedMods, ExportExcludedMods), trimmed, blanks dropped.</summary>
    internal static List<string> Names(string? value) => (value ?? "").Split('|').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

    /// <summary>Puts name into the list option, or takes it out.</summary>
    internal static void SetListed(ConfigEntry<string> option, string name, bool listed)
    {
        List<string> names = Names(option.Value).Where(n => n != name).ToList();
        if (listed) names.Add(name);
        option.Value = string.Join("|", names);
    }

    /// <summary>True when the menu is laid out as a tree.</summary>
    internal static bool IsTree(ModSettingsMenu menu) => menu != null && menu.GetComponent<Sidebar>() != null;

    private static void BeforeRefresh(ModSettingsMenu __instance)
    {
        try { if (__instance.GetComponent<Sidebar>() == null) __instance.gameObject.AddComponent<Sidebar>(); }
        catch (Exception e) { SettingCellExtras.WarnOnce("[树形侧栏] 侧栏创建失败：" + e.Message); }
    }

    private static void AfterRefresh(ModSettingsMenu __instance) => __instance.GetComponent<Sidebar>()?.Layout();

    // True while a conflict badge opens the other mod: its option may be in any section.
    private static bool _jumping;
    private static void BeforeJump() => _jumping = true;
    private static void AfterJump() => _jumping = false;

    // A newly chosen mod opens at the section last open in it (not when a conflict jump opens it).
    private static void BeforeSections(ModSettingsMenu __instance)
    {
        Sidebar? sidebar = __instance.GetComponent<Sidebar>();
        if (sidebar != null && !_jumping && sidebar.LastMod != __instance.selectedMod && __instance.selectedSection.Length == 0
            && SectionMemory.TryGetValue(__instance.selectedMod, out var section))
            __instance.selectedSection = section;
        if (sidebar != null) sidebar.LastMod = __instance.selectedMod;
    }

    private static void AfterSections(ModSettingsMenu __instance) => __instance.GetComponent<Sidebar>()?.Layout();

    private static void AfterCells(ModSettingsMenu __instance)
    {
        ModSettingsMenu menu = __instance;
        if (menu.selectedMod.Length > 0)
        {
            if (menu.selectedSection.Length > 0) SectionMemory[menu.selectedMod] = menu.selectedSection;
            else SectionMemory.Remove(menu.selectedMod);
        }
        foreach (SettingsUICell cell in menu.m_spawnedCells)
        {
            if (cell == null) continue;
            try { DressCell(menu, cell); }
            catch (Exception e) { SettingCellExtras.WarnOnce("[树形侧栏] 设置格处理失败：" + e.Message); }
        }
        ModConfigLook.ApplyMain(menu.transform);
        ModConfigLook.ApplyOptions(menu.Content);
    }

    private static void AfterDuplicates(InputBindingSettingUI __instance)
    {
        TextMeshProUGUI warning = __instance.DuplicateWarningText;
        __instance.GetComponentInParent<SettingCellExtras.CellExtras>()?.OnDuplicatesRecomputed(warning != null && warning.gameObject.activeSelf, warning != null ? warning.text : "");
    }

    private static void DressCell(ModSettingsMenu menu, SettingsUICell cell)
    {
        IBepInExProperty? property = SettingCellExtras.Property(cell);
        if (property == null) return;
        SettingCellExtras.Apply(cell);
        foreach (Slider slider in cell.GetComponentsInChildren<Slider>(true))
        {
            SliderLook.Apply(slider);
            // The pad's gate (A engages the slider) and focus frame, scrolling the cell into view.
            GamepadSupport.MarkSelectable(slider.gameObject, cell.GetComponentInParent<ScrollRect>(), cell.transform);
        }
        if (Plugin.EnableDescriptionPanel.Value) ModConfigDescriptionPanel.Attach(cell);

        SettingInputUICell ui = cell.m_settingsContentParent.GetComponentInChildren<SettingInputUICell>(true);
        ConfigEntryBase entry = property.ConfigBase;
        bool key = ui is InputBindingSettingUI;
        // Key rows hold both buttons stacked in the binding row (the key box fits itself to them);
        // other rows get one Default button and their widest control ends left of it.
        Transform host = key ? ui.transform : cell.m_settingsContentParent;
        CellButton(host, "MCE_ResetDefault", Loc.T("Default", "默认", "預設"), SettingCellExtras.Column.Default, key, () =>
        {
            entry.BoxedValue = entry.DefaultValue;
            menu.ShowSettings();
        });
        if (key)
            CellButton(host, "MCE_ClearKey", Loc.T("Clear", "清除", "清除"), SettingCellExtras.Column.Clear, true, () =>
            {
                entry.BoxedValue = entry.SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Empty
                    : entry.SettingType == typeof(KeyCode) ? KeyCode.None : (object)"";
                menu.ShowSettings();
            });
        else
        {
            RectTransform? widest = ui.GetComponentsInChildren<Selectable>(true).Where(s => s.transform.parent == ui.transform)
                .Select(s => (RectTransform)s.transform).OrderByDescending(r => r.offsetMax.x).FirstOrDefault();
            if (widest != null) SettingCellExtras.FitControl(widest);
        }
    }

    private static void CellButton(Transform host, string name, string label, SettingCellExtras.Column column, bool stacked, Action action)
    {
        PeakMenuButton button = MenuAPI.CreateMenuButton(label).ParentTo(host);
        button.name = name;
        button.Text.fontSize = stacked ? 12f : 15f;
        button.Button.onClick.AddListener(() => action());
        SettingCellExtras.PlaceButton(button.RectTransform, column, stacked);
        ModConfigSidebarWidgets.FitBorders(button);
    }

    /// <summary>The tree layout of one menu: sort dropdown, pins, rows and sections, the options column.</summary>
    internal sealed class Sidebar : MonoBehaviour
    {
        internal string? LastMod;
        private ModSettingsMenu _menu = null!;
        private TMP_Dropdown? _sort;
        private int _epoch = -1, _translationRevision = -1;
        private float _rowsHeight = -1f;

        private void Awake()
        {
            _menu = GetComponent<ModSettingsMenu>();
            gameObject.AddComponent<GamepadSupport.PanelFocus>().Options = _menu.Content;
            RectTransform page = (RectTransform)transform;
            // The section bar's buttons move into the list, so the bar goes and the options take its place.
            _menu.SectionTabs.gameObject.SetActive(false);
            if (_menu.Content.parent is RectTransform viewport) OverviewUi.Place(viewport, OptionsX, OptionsTop, 1380f, ListBottom - OptionsTop);
            if (Plugin.EnableDescriptionPanel.Value) ModConfigDescriptionPanel.Create(page);

            TMP_Dropdown filter = _menu.FilterDropdown.Dropdown;
            _sort = Instantiate(filter.gameObject, page).GetComponent<TMP_Dropdown>();
            _sort.name = "MCE_SortDropdown";
            _sort.onValueChanged = new TMP_Dropdown.DropdownEvent();
            _sort.ClearOptions();
            _sort.AddOptions(SortLabels());
            _sort.SetValueWithoutNotify((int)Plugin.SidebarSort.Value);
            _sort.onValueChanged.AddListener(value => { Plugin.SidebarSort.Value = (Plugin.SidebarSortMode)value; Layout(); });
        }

        private void LateUpdate()
        {
            // A theme change (or TimeTheme's day/night) recolours the page; the localization rows
            // showing or hiding moves the list; a language switch relabels the sort dropdown.
            if (_epoch != ModConfigLook.Epoch) { _epoch = ModConfigLook.Epoch; ModConfigLook.ApplyMain(transform); ModConfigLook.ApplyOptions(_menu.Content); }
            if (_rowsHeight != ModConfigLocalizationPatch.RowsHeight(_menu) || _translationRevision != Loc.TranslationRevision) Layout();
        }

        internal void Layout()
        {
            if (_menu == null || _sort == null) return;
            RectTransform page = (RectTransform)transform;
            PlaceFilter(page);
            _rowsHeight = ModConfigLocalizationPatch.RowsHeight(_menu);
            float top = SidebarTop + 54f + _rowsHeight;
            OverviewUi.Place((RectTransform)_sort.transform, SidebarX, top, SidebarWidth, 40f);
            List<string> labels = SortLabels();
            for (int i = 0; i < labels.Count && i < _sort.options.Count; i++) _sort.options[i].text = labels[i];
            _sort.RefreshShownValue();
            _translationRevision = Loc.TranslationRevision;
            RectTransform list = (RectTransform)_menu.ModTabController.transform;
            OverviewUi.Place(list, SidebarX, top + 50f, SidebarWidth, ListBottom - top - 50f);
            if (_sort.transform.GetSiblingIndex() > list.GetSiblingIndex()) _sort.transform.SetSiblingIndex(list.GetSiblingIndex());

            Transform content = _menu.ModTabController.Content;
            var rows = _menu.ModTabController.Tabs.Where(t => t != null).ToDictionary(t => t.name, StringComparer.Ordinal);
            var sections = _menu.SectionTabController.Tabs.Where(t => t != null).ToList();
            float y = 0f;
            int sibling = 0;
            foreach (string name in Order(rows.Keys.ToList(), Plugin.SelfRowName, Plugin.PinnedMods.Value, Plugin.SidebarSort.Value))
            {
                GameObject row = rows[name];
                row.transform.SetSiblingIndex(sibling++);
                OverviewUi.Place((RectTransform)row.transform, 0f, y, SidebarWidth - 20f, ModRow - 6f);
                y += ModRow;
                DressRow(row);
                if (name != _menu.selectedMod) continue;
                foreach (GameObject section in sections)
                {
                    section.transform.SetParent(content, false);
                    section.transform.SetSiblingIndex(sibling++);
                    OverviewUi.Place((RectTransform)section.transform, SectionIndent, y, SidebarWidth - 20f - SectionIndent, SectionRow - 4f);
                    y += SectionRow;
                }
            }
            ((RectTransform)content).sizeDelta = new Vector2(SidebarWidth - 20f, y);
        }

        // The filter dropdown moves into the sidebar under the search field, its right edge on the sidebar's.
        private void PlaceFilter(RectTransform page)
        {
            RectTransform filter = (RectTransform)_menu.FilterDropdown.transform;
            var corners = new Vector3[4];
            filter.GetWorldCorners(corners);
            float right = page.InverseTransformPoint(corners[2]).x - page.rect.xMin;
            float width = page.InverseTransformPoint(corners[2]).x - page.InverseTransformPoint(corners[0]).x;
            var result = FilterDropdownAlignment.Compute(right, width, SidebarX + SidebarWidth, page.rect.width);
            if (result.Kind == FilterDropdownAlignment.Verdict.Rejected) return;
            // Wider than the sidebar: it takes the sidebar's width instead.
            if (width > SidebarWidth) filter.sizeDelta = new Vector2(filter.sizeDelta.x - (width - SidebarWidth), filter.sizeDelta.y);
            filter.anchoredPosition = new Vector2(filter.anchoredPosition.x + result.Shift + Math.Max(0f, width - SidebarWidth), -SidebarTop);
        }

        // The own row is tinted and never pinned; every other row has a Pin tick box at its left.
        private static void DressRow(GameObject row)
        {
            TextMeshProUGUI text = row.GetComponentInChildren<TextMeshProUGUI>(true);
            if (row.name == Plugin.SelfRowName)
            {
                if (text != null && row.GetComponent<ModConfigSidebarWidgets.SelfRowTint>() == null)
                    row.AddComponent<ModConfigSidebarWidgets.SelfRowTint>().Text = text;
                return;
            }
            if (row.transform.Find("MCE_Pin_" + row.name) != null) return;
            bool pinned = Names(Plugin.PinnedMods.Value).Contains(row.name);
            ModConfigSidebarWidgets.CheckBox box = ModConfigSidebarWidgets.MakeCheckBox("MCE_Pin_" + row.name, row.transform, new Vector2(8f, 0f), pinned);
            string name = row.name;
            box.Changed = on =>
            {
                SetListed(Plugin.PinnedMods, name, on);
                row.GetComponentInParent<Sidebar>()?.Layout();
            };
        }

        private static List<string> SortLabels() => new() { Loc.T("Default order", "默认顺序", "預設順序"), Loc.T("Load order", "加载顺序", "載入順序"),
            Loc.T("Name A–Z", "名称 A–Z", "名稱 A–Z"), Loc.T("Name Z–A", "名称 Z–A", "名稱 Z–A") };
    }
}
