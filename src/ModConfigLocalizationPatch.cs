/*
 * Adds translated labels and extra rows to the mod settings menu by patching it. After a refresh,
 * a Rows component is added to the menu once and placed. After a refresh, a tab build or a
 * settings show, ModConfig's labels and the rows' labels are set again in the current language.
 * Rows builds a language dropdown, export and tool rows, and an Export tick on each mod row. Place
 * lays these out and Relabel fills in their texts. Export writes the ticked mods' texts to a UTF-8
 * file as original=translation lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using ModConfigEnhance.Overview;
using PEAKLib.ModConfig;
using PEAKLib.ModConfig.Components;
using PEAKLib.UI;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;

namespace ModConfigEnhance;

/// <summary>
/// The "UI localization" option: ModConfig's own labels by the UI language, the mods' setting
/// names, sections and dropdown options through the selected language file; above the mod list
/// the language row (dropdown + Refresh) and, unless "Hide localization buttons" is on, the export
/// row (Export, "Selected only") and the translation-tool row, with an Export tick on each mod row.
/// </summary>
internal static class ModConfigLocalizationPatch
{
    /// <summary>
    /// Becomes "installed" only once all three patches are in place; otherwise it holds "failed: "
    /// and the exception message.
    /// </summary>
    internal static string State { get; private set; } = "not installed";

    /// <summary>
    /// Each row is 40 units tall with a 6-unit gap. RowsHeight gives 46 with the tools hidden and
    /// 138 with all three rows shown.
    /// </summary>
    private const float RowHeight = 46f;

    internal static void TryApply(Harmony harmony)
    {
        try
        {
            Type menu = typeof(ModSettingsMenu), self = typeof(ModConfigLocalizationPatch);
            harmony.Patch(AccessTools.Method(menu, nameof(ModSettingsMenu.RefreshSettings)), postfix: new HarmonyMethod(self, nameof(AfterRefresh)));
            harmony.Patch(AccessTools.Method(menu, nameof(ModSettingsMenu.BuildSectionTabs)), postfix: new HarmonyMethod(self, nameof(Relabel)));
            harmony.Patch(AccessTools.Method(menu, nameof(ModSettingsMenu.ShowSettings)), postfix: new HarmonyMethod(self, nameof(Relabel)));
            State = "installed";
        }
        catch (Exception e)
        {
            State = "failed: " + e.Message;
            Plugin.Log.LogWarning("[界面本地化] 补丁挂载失败：" + e.Message);
        }
        // This runs whether patching succeeded or failed.
        LegacyXUnityMirrors.MoveAway();
    }

    /// <summary>Height the language, export and tool rows take above the mod list (0 without them).</summary>
    internal static float RowsHeight(ModSettingsMenu menu)
        => menu == null || menu.GetComponent<Rows>() == null ? 0f : Plugin.HideLocalizationButtons.Value ? RowHeight : RowHeight * 3f;

    private static void AfterRefresh(ModSettingsMenu __instance)
    {
        // On an active menu, AddComponent runs Awake at once, which builds and places the rows. On
        // later refreshes only Place runs again.
        try { (__instance.GetComponent<Rows>() ?? __instance.gameObject.AddComponent<Rows>()).Place(); }
        catch (Exception e) { SettingCellExtras.WarnOnce("[界面本地化] 语言行创建失败：" + e.Message); }
        Relabel(__instance);
    }

    /// <summary>
    /// Serves as the postfix for both BuildSectionTabs and ShowSettings. A failure is only warned
    /// about once and never reaches the menu.
    /// </summary>
    private static void Relabel(ModSettingsMenu __instance)
    {
        try
        {
            MceConfigLabels.Refresh(__instance);
            __instance.GetComponent<Rows>()?.Relabel();
        }
        catch (Exception e) { SettingCellExtras.WarnOnce("[界面本地化] 标签翻译失败：" + e.Message); }
    }

    /// <summary>The filter's words ("Toggles, Numbers", "All" …) in the UI language.</summary>
    internal static string FilterLabel(string original) => string.Join(", ", original.Split(new[] { ", " }, StringSplitOptions.None).Select(word => word switch
    {
        "All" => Loc.T("All", "全部", "全部"),
        "None" => Loc.T("None", "无", "無"),
        "Toggles" => Loc.T("Toggles", "开关", "開關"),
        "Numbers" => Loc.T("Numbers", "数值", "數值"),
        "Texts" => Loc.T("Texts", "文本", "文字"),
        "Choices" => Loc.T("Choices", "选项", "選項"),
        "Keys" => Loc.T("Keys", "按键", "按鍵"),
        _ => word,
    }));

    /// <summary>
    /// Writes the texts of the ticked mods (only the selected one with "Selected only") as a
    /// language file, key = original text, value = its current translation; returns the path.
    /// </summary>
    internal static string Export(ModSettingsMenu menu, out int count)
    {
        // These mod names have had their Export tick cleared.
        var excluded = ModConfigTreeLayoutPatch.Names(Plugin.ExportExcludedMods.Value);
        var lines = new StringBuilder("# ModConfig Enhance text export: copy lines into a file in the language folder and translate the right side.\n");
        // Trimmed texts are compared ordinally across all mods. A text shared by two mods is
        // written only under the first mod's heading, while texts differing only in case stay
        // separate.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        count = 0;
        foreach (var mod in menu.settings.GroupBy(p => p.GetCategory()))
        {
            // For example, with "Selected only" on and mod A selected, every group except A is
            // skipped.
            if (excluded.Contains(mod.Key) || (Plugin.ExportSelectedOnly.Value && mod.Key != menu.selectedMod)) continue;
            lines.Append("\n# ").Append(mod.Key).Append('\n');
            foreach (IBepInExProperty property in mod)
            {
                var texts = new List<string> { property.GetSection(), property.GetDisplayName(), ModConfigDescriptionPanel.FormatDescription(property.ConfigBase) };
                // Enum setting types add their value names as texts, except KeyCode.
                if (property.ConfigBase.SettingType.IsEnum && property.ConfigBase.SettingType != typeof(KeyCode)) texts.AddRange(Enum.GetNames(property.ConfigBase.SettingType));
                // seen.Add both filters and records the text, so a text repeated within one
                // property is also written once.
                foreach (string text in texts.Where(t => !string.IsNullOrWhiteSpace(t) && seen.Add(t.Trim())))
                {
                    lines.Append(Loc.Escape(text.Trim())).Append('=').Append(Loc.Escape(Loc.TranslateExternal(text.Trim()))).Append('\n');
                    count++;
                }
            }
        }
        Directory.CreateDirectory(Loc.ExportDirectory);
        // With no language group selected, the file name starts with "original".
        string stem = Loc.SelectedLanguageGroup?.Stem ?? "original";
        // The name carries a time stamp to the second. WriteAllText replaces a file of the same
        // name made within that second.
        string path = Path.Combine(Loc.ExportDirectory, $"{stem}_export_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(path, lines.ToString(), new UTF8Encoding(false));
        return path;
    }

    /// <summary>The rows above the mod list and the Export ticks of one menu.</summary>
    internal sealed class Rows : MonoBehaviour
    {
        private ModSettingsMenu _menu = null!;
        private TMP_Dropdown _language = null!;
        private RectTransform _languageRow = null!, _exportRow = null!, _toolRow = null!;
        private TextMeshProUGUI _selectedOnly = null!;
        private List<string> _filterOriginal = new();
        private List<Loc.LanguageFile> _files = new();

        private void Awake()
        {
            _menu = GetComponent<ModSettingsMenu>();
            // The filter's original English texts are kept because Relabel overwrites the options.
            // Each relabel translates from these originals, never from an earlier translation.
            _filterOriginal = _menu.FilterDropdown.Dropdown.options.Select(o => o.text).ToList();
            _languageRow = OverviewUi.Rect("MCE_LanguageRow", transform);
            // The language dropdown is a copy of the filter dropdown. Its event is replaced so
            // that the listeners copied with it do not act on a language choice.
            _language = Instantiate(_menu.FilterDropdown.Dropdown.gameObject, _languageRow).GetComponent<TMP_Dropdown>();
            _language.name = "MCE_LanguageDropdown";
            _language.onValueChanged = new TMP_Dropdown.DropdownEvent();
            OverviewUi.Place((RectTransform)_language.transform, 0f, 0f, 290f, 40f);
            // Index 0 is the "follow" entry and maps to the empty key. Index n maps to _files[n -
            // 1], which relies on Relabel building the options in _files order.
            _language.onValueChanged.AddListener(index => Choose(index == 0 ? "" : _files[index - 1].Key));
            // Refresh clears the cached editing translations, relabels the rows and rebuilds the
            // cells.
            RowButton(_languageRow, "MCE_LanguageRefresh", 300f, 100f, () => { Loc.InvalidateEditingTranslations(); Relabel(); _menu.ShowSettings(); });

            _exportRow = OverviewUi.Rect("MCE_ExportRow", transform);
            RowButton(_exportRow, "MCE_Export", 0f, 200f, () =>
            {
                string path = Export(_menu, out int count);
                Plugin.Log.LogInfo($"[界面本地化] 已导出 {count} 条文本：{path}");
                ModConfigDescriptionPanel.Current?.ShowNotice(Loc.F("Exported {0} texts to {1}", "已导出 {0} 条文本到 {1}", "已匯出 {0} 條文字到 {1}", count, path), false);
            });
            // The tick sits at x 214, just right of the Export button, which spans 0 to 200.
            var selectedOnly = ModConfigSidebarWidgets.MakeCheckBox("MCE_ExportSelectedOnly", _exportRow, new Vector2(214f, -20f), Plugin.ExportSelectedOnly.Value);
            selectedOnly.Changed = on => Plugin.ExportSelectedOnly.Value = on;
            _selectedOnly = OverviewUi.Text(_exportRow, "", 18f);
            OverviewUi.Place(_selectedOnly.rectTransform, 246f, 8f, 150f, 30f);

            _toolRow = OverviewUi.Rect("MCE_ToolRow", transform);
            RowButton(_toolRow, "MCE_OpenLanguageFolder", 0f, 195f, () => OverviewListView.OpenFolder(Loc.LanguageDirectory, Notice));
            RowButton(_toolRow, "MCE_OpenExportFolder", 205f, 195f, () => { Directory.CreateDirectory(Loc.ExportDirectory); OverviewListView.OpenFolder(Loc.ExportDirectory, Notice); });
            Place();
            Relabel();
        }

        /// <summary>
        /// Place runs again only when the hide option no longer matches whether the export row is
        /// shown.
        /// </summary>
        private void LateUpdate()
        {
            bool tools = !Plugin.HideLocalizationButtons.Value;
            if (_exportRow.gameObject.activeSelf != tools) Place();
        }

        /// <summary>Puts the rows above the mod list (moving the list down when there is no tree sidebar) and shows or hides the tool rows.</summary>
        internal void Place()
        {
            // Added while the page is hidden, the rows are built when it shows (Awake places and labels them then).
            if (_exportRow == null) return;
            bool tools = !Plugin.HideLocalizationButtons.Value;
            bool tree = ModConfigTreeLayoutPatch.IsTree(_menu);
            // Without the tree sidebar, rows start 180 units from the top; with it they start at
            // 224.
            float top = tree ? 224f : 180f;
            _exportRow.gameObject.SetActive(tools);
            _toolRow.gameObject.SetActive(tools);
            OverviewUi.Place(_languageRow, 60f, top, 400f, 40f);
            OverviewUi.Place(_exportRow, 60f, top + RowHeight, 400f, 40f);
            OverviewUi.Place(_toolRow, 60f, top + RowHeight * 2f, 400f, 40f);
            // In the page's order the rows come before the sort dropdown (tree) or the mod list.
            Transform next = (tree ? transform.Find("MCE_SortDropdown") : null) ?? _menu.ModTabController.transform;
            // A row placed after next is moved to next's index, which pushes next one place down.
            // The rows thus end up ahead of it in sibling order.
            foreach (RectTransform row in new[] { _languageRow, _exportRow, _toolRow })
                if (row.GetSiblingIndex() > next.GetSiblingIndex()) row.SetSiblingIndex(next.GetSiblingIndex());
            // For example, with no tree and tools shown, the list starts at 180 + 138 = 318 and is
            // 960 - 318 = 642 tall.
            if (!tree) OverviewUi.Place((RectTransform)_menu.ModTabController.transform, 60f, top + RowsHeight(_menu), 400f, 960f - top - RowsHeight(_menu));
            // The Export column: one tick at the right end of each mod row; unticked names are remembered.
            var excluded = ModConfigTreeLayoutPatch.Names(Plugin.ExportExcludedMods.Value);
            // Each tick is found by a name built from its row's name, so it is created only once
            // per row. Clearing a tick adds that name to the excluded list; ticking it removes the
            // name.
            foreach (GameObject row in _menu.ModTabController.Tabs.Where(t => t != null))
            {
                Transform tick = row.transform.Find("MCE_Export_" + row.name);
                if (tick == null)
                {
                    string name = row.name;
                    var box = ModConfigSidebarWidgets.MakeCheckBox("MCE_Export_" + name, row.transform, Vector2.zero, !excluded.Contains(name));
                    var rect = (RectTransform)box.transform;
                    rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 0.5f);
                    rect.anchoredPosition = new Vector2(-8f, 0f);
                    box.Changed = on => ModConfigTreeLayoutPatch.SetListed(Plugin.ExportExcludedMods, name, !on);
                    tick = box.transform;
                }
                // Existing ticks follow the same visibility as the export and tool rows.
                tick.gameObject.SetActive(tools);
            }
        }

        /// <summary>ModConfig's own labels and this plug-in's row labels in the current UI language.</summary>
        internal void Relabel()
        {
            // Like Place, this does nothing until Awake has built the rows.
            if (_exportRow == null) return;
            TMP_Dropdown filter = _menu.FilterDropdown.Dropdown;
            // Bounded by both counts in case the filter's options changed after Awake.
            for (int i = 0; i < filter.options.Count && i < _filterOriginal.Count; i++) filter.options[i].text = FilterLabel(_filterOriginal[i]);
            filter.RefreshShownValue();
            // Only search fields outside the settings content get the placeholder, so the cells'
            // own input fields keep theirs.
            foreach (TMP_InputField field in _menu.GetComponentsInChildren<TMP_InputField>(true))
                if (!field.transform.IsChildOf(_menu.Content) && field.placeholder is TMP_Text placeholder) placeholder.text = Loc.T("Search", "搜索", "搜尋");

            // The language files are scanned on every relabel, so a newly added file shows after
            // Refresh.
            _files = Loc.Scan();
            _language.ClearOptions();
            _language.AddOptions(new[] { Loc.Get("LANG_FOLLOW") }.Concat(_files.Select(f => f.DisplayOrStem)).ToList());
            string current = Plugin.LanguageFile.Value ?? "";
            // An unmatched key gives -1 + 1 = 0, the "follow" entry. For example, a match at index
            // 2 selects option 3.
            _language.SetValueWithoutNotify(Math.Max(0, _files.FindIndex(f => string.Equals(f.Key, current, StringComparison.OrdinalIgnoreCase)) + 1));
            Label(_languageRow, "MCE_LanguageRefresh", Loc.T("Refresh", "刷新", "重新整理"));
            Label(_exportRow, "MCE_Export", Loc.T("Export texts", "导出文本", "匯出文字"));
            _selectedOnly.text = Loc.T("Selected only", "仅当前模组", "僅目前模組");
            Label(_toolRow, "MCE_OpenLanguageFolder", Loc.T("Language folder", "翻译目录", "翻譯資料夾"));
            Label(_toolRow, "MCE_OpenExportFolder", Loc.T("Export folder", "导出目录", "匯出資料夾"));
        }

        /// <summary>
        /// Even when selecting fails, the cells are rebuilt, and the error is shown as a notice.
        /// </summary>
        private void Choose(string key)
        {
            if (!OverviewLanguageBridge.Select(key, out var error)) Notice(error);
            // The cells are built again so every label and button takes the new language.
            _menu.ShowSettings();
            Relabel();
        }

        private static void Notice(string text) => ModConfigDescriptionPanel.Current?.ShowNotice(text, true);

        /// <summary>
        /// Each button is 40 tall, so FitBorders gives borders of round(40 × 0.06) = 2 units.
        /// </summary>
        private static void RowButton(RectTransform row, string name, float x, float width, Action action)
        {
            PeakMenuButton button = MenuAPI.CreateMenuButton(name).ParentTo(row);
            // Label looks buttons up by this name, so it has to match the name passed in.
            button.name = name;
            button.Text.fontSize = 18f;
            button.Button.onClick.AddListener(() => action());
            OverviewUi.Place(button.RectTransform, x, 0f, width, 40f);
            ModConfigSidebarWidgets.FitBorders(button);
        }

        private static void Label(RectTransform row, string name, string text)
        {
            // A button that is not found is skipped without error.
            var button = row.Find(name)?.GetComponent<PeakMenuButton>();
            if (button != null) button.Text.text = text;
        }
    }
}
