using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using ModConfigEnhance.Overview;
using PEAKLib.ModConfig;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance;

/// <summary>
/// The "Description panel" option: a panel at the top right of the mod settings page showing the
/// hovered option's description, default value and allowed range or choices.
/// </summary>
internal static class ModConfigDescriptionPanel
{
    /// <summary>The panel of the open mod settings page, if any.</summary>
    internal static Panel? Current { get; private set; }

    /// <summary>The entry's own description, trimmed ("" when it has none).</summary>
    internal static string FormatDescription(ConfigEntryBase entry)
        => entry?.Description?.Description?.Trim() ?? "";

    /// <summary>Builds the panel at the top right of page (once per page).</summary>
    internal static Panel Create(RectTransform page)
    {
        var existing = page.GetComponentInChildren<Panel>(true);
        if (existing != null) return existing;
        RectTransform rect = OverviewUi.Panel("MCE_DescriptionPanel", page, ModConfigLook.Box);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 1f);
        rect.anchoredPosition = new Vector2(-60f, -20f);
        rect.sizeDelta = new Vector2(840f, 140f);
        rect.GetComponent<Image>().raycastTarget = false;
        Panel panel = rect.gameObject.AddComponent<Panel>();
        panel.Title = Line(rect, 10f, 30f, 22f);
        panel.Body = Line(rect, 42f, 62f, 17f);
        panel.Body.textWrappingMode = TextWrappingModes.Normal;
        panel.Details = Line(rect, 106f, 26f, 16f);
        panel.Clear();
        // A language or theme switch shows the panel's content again in the new texts and colours.
        OverviewMaintenance.RegisterEvent(panel, () => panel.Again?.Invoke());
        return panel;
    }

    /// <summary>Shows the cell's option in the panel when the pointer enters it.</summary>
    internal static void Attach(SettingsUICell cell)
    {
        if (cell != null && cell.GetComponent<CellHover>() == null) cell.gameObject.AddComponent<CellHover>().Cell = cell;
    }

    private static TextMeshProUGUI Line(RectTransform panel, float y, float height, float size)
    {
        TextMeshProUGUI text = OverviewUi.Text(panel, "", size);
        text.overflowMode = TextOverflowModes.Ellipsis;
        OverviewUi.Place(text.rectTransform, 16f, y, 808f, height);
        return text;
    }

    internal sealed class Panel : MonoBehaviour
    {
        internal TextMeshProUGUI Title = null!, Body = null!, Details = null!;
        internal Action? Again;

        private void OnEnable() => Current = this;
        private void OnDisable() { if (Current == this) Current = null; }

        internal void Clear()
        {
            Again = Clear;
            Set(Loc.T("Description", "说明", "說明"), Loc.T("Point at an option to see what it does.", "指向一个选项即可看到它的说明。", "指向一個選項即可看到它的說明。"), "", false);
        }

        /// <summary>Shows a notice (a conflict explanation, a result) in place of the description.</summary>
        internal void ShowNotice(string text, bool attention)
        {
            Again = () => ShowNotice(text, attention);
            Set(attention ? Loc.T("Note", "注意", "注意") : Loc.T("Info", "提示", "提示"), text ?? "", "", attention);
        }

        internal void Show(IBepInExProperty property)
        {
            Again = () => Show(property);
            ConfigEntryBase entry = property.ConfigBase;
            string description = FormatDescription(entry);
            Set(Loc.TranslateExternal(property.GetDisplayName()),
                description.Length > 0 ? Loc.TranslateExternal(description) : Loc.T("(no description)", "（没有说明）", "（沒有說明）"),
                Details(entry), false);
        }

        private void Set(string title, string body, string details, bool attention)
        {
            Title.text = title;
            Title.color = OverviewUi.Ivory;
            Details.color = OverviewUi.Muted;
            Body.text = body;
            Body.color = attention ? new Color(0.95f, 0.62f, 0.3f, 1f) : OverviewUi.Ivory;
            Details.text = details;
        }
    }

    /// <summary>"Default: X · Range: a – b" or "· Choices: a, b, c" for the entry.</summary>
    internal static string Details(ConfigEntryBase entry)
    {
        string text = Loc.Get("META_DEFAULT") + ": " + (SettingCellExtras.DefaultText(entry) ?? "—");
        AcceptableValueBase? acceptable = entry.Description?.AcceptableValues;
        Type? kind = acceptable?.GetType();
        if (kind != null && kind.IsGenericType && kind.GetGenericTypeDefinition() == typeof(AcceptableValueRange<>))
            text += " · " + Loc.T("Range", "范围", "範圍") + ": " + Number(kind.GetProperty("MinValue")!.GetValue(acceptable)) + " – " + Number(kind.GetProperty("MaxValue")!.GetValue(acceptable));
        else if (kind != null && kind.IsGenericType && kind.GetGenericTypeDefinition() == typeof(AcceptableValueList<>))
            text += " · " + Loc.T("Choices", "可选", "可選") + ": " + string.Join(", ", ((Array)kind.GetProperty("AcceptableValues")!.GetValue(acceptable)).Cast<object>().Select(v => Loc.TranslateExternal(Convert.ToString(v, CultureInfo.CurrentCulture) ?? "")));
        else if (entry.SettingType.IsEnum && entry.SettingType != typeof(KeyCode))
            text += " · " + Loc.T("Choices", "可选", "可選") + ": " + string.Join(", ", Enum.GetNames(entry.SettingType).Select(Loc.TranslateExternal));
        return text;
    }

    private static string Number(object value) => value is float f ? ModFloatDisplayPatch.Format(f)
        : value is double d ? d.ToString("0.###", CultureInfo.CurrentCulture) : Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";

    private sealed class CellHover : MonoBehaviour, IPointerEnterHandler
    {
        internal SettingsUICell? Cell;

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The conflict badge inside the cell shows its own notice; the description must not replace it.
            for (Transform? t = eventData.pointerEnter != null ? eventData.pointerEnter.transform : null; t != null && t != transform; t = t.parent)
                if (t.name == "MCE_KeyConflict") return;
            IBepInExProperty? property = Cell != null ? SettingCellExtras.Property(Cell) : null;
            if (property != null) Current?.Show(property);
        }
    }
}
