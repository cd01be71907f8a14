/*
 * Shared presentation helpers for the overview panels. One builder attaches a vertical bar on the
 * right edge to a ScrollRect. A lazily built system font, with the game's font as fallback,
 * replaces TMP defaults, and a weight pass swaps text materials for cached thinner copies. A
 * per-text binding keeps those copies applied after each mesh rebuild. Mod enablement state
 * becomes tints and a localized tooltip, and mod names are compared and sized for the table
 * column.
 */
using BepInEx.Bootstrap;
using Modding;
using System.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using TMPro;
using Zorro.Core;

namespace ModConfigEnhance.Overview {
internal static class ManagementUi {
    internal static void Scrollbar(RectTransform host, ScrollRect scroll) {
        var track = OverviewUi.Panel("Scrollbar", host,
            ModConfigLook.Surface(new Color(.07f, .07f, .06f, 1f)));
        // The anchors span the full height of the right edge with a top-right pivot, so sizeDelta
        // (10, 0) gives a 10-unit-wide strip flush with the host's right side.
        track.anchorMin = new Vector2(1f, 0f);
        track.anchorMax = Vector2.one;
        track.pivot = Vector2.one;
        track.sizeDelta = new Vector2(10f, 0f);
        track.anchoredPosition = Vector2.zero;
        var handle = OverviewUi.Panel("Handle", track, OverviewUi.Gold);
        OverviewUi.Fill(handle, 0f);
        var bar = track.gameObject.AddComponent<Scrollbar>();
        bar.targetGraphic = handle.GetComponent<Image>();
        bar.handleRect = handle;
        bar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
        // With navigation set to None, controller or keyboard focus never lands on the bar.
        bar.navigation = new Navigation { mode = Navigation.Mode.None };
        scroll.verticalScrollbar = bar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }
}
internal static class MceRegularFont {
    private static TMP_FontAsset _font;
    private static Font _source;
    private static bool _failed;
    internal static TMP_FontAsset Get(TMP_FontAsset fallback = null) {
        // The font is built at most once. A success is cached in _font, and any exception sets
        // _failed, so later calls skip straight to the fallback logic instead of retrying.
        if (_font == null && !_failed) {
            try {
                _source = Font.CreateDynamicFontFromOSFont(
                    new[] { "Arial", "Segoe UI", "Noto Sans" }, 32);
                if (_source == null)
                    throw new InvalidOperationException("No regular system font is available.");
                // The dynamic atlas is sampled at 90 points with 9 padding, uses SDF anti-aliasing
                // and 1024x1024 pages, and has multi-atlas enabled so that new glyphs add pages
                // instead of failing.
                _font = TMP_FontAsset.CreateFontAsset(
                    _source, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024,
                    AtlasPopulationMode.Dynamic, true);
                if (_font == null)
                    throw new InvalidOperationException("Could not create regular text font.");
                _font.name = "MCE Regular Sans";
                _font.normalStyle = 0f;
                _font.boldStyle = .16f;
                _font.isMultiAtlasTexturesEnabled = true;
                _font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                UnityEngine.Object.DontDestroyOnLoad(_source);
                UnityEngine.Object.DontDestroyOnLoad(_font);
            } catch (Exception e) {
                _failed = true;
                Plugin.Log.LogWarning("[MCE font] Regular font unavailable: " + e.Message);
            }
        }
        // The game's main base font is preferred as the single fallback, so glyphs missing from
        // the system font still render. The table is replaced only when its first entry differs,
        // which avoids a new list on every call. When creation failed, the caller's fallback is
        // returned, and that may be null.
        var peakBase = FontFallbackSwapper.instance != null
            ? FontFallbackSwapper.instance.mainBaseFont
            : fallback;
        if (_font != null && peakBase != null && peakBase != _font)
            if (_font.fallbackFontAssetTable.Count == 0 || _font.fallbackFontAssetTable[0] != peakBase)
                _font.fallbackFontAssetTable = new List<TMP_FontAsset> { peakBase };
        return _font ?? fallback;
    }
    internal static void ApplyDefault(TextMeshProUGUI text) {
        var regular = Get(text.font);
        if (regular == null) return;
        text.font = regular;
        // The shared material is switched together with the font so the text samples the new
        // asset's atlas.
        text.fontSharedMaterial = regular.material;
    }
}
internal static class MceTextWeight {
    private const string Suffix = " (MCE balanced)";
    private static readonly Dictionary<Material, Material> Materials = new Dictionary<Material, Material>();
    private static readonly HashSet<Material> Balanced = new HashSet<Material>();

    internal static Material MaterialFor(Material source) {
        // Materials produced here are returned unchanged, so applying twice never makes a copy of
        // a copy. A cached copy that Unity has destroyed compares equal to null and is rebuilt.
        if (Balanced.Contains(source)) return source;
        if (!Materials.TryGetValue(source, out var material) || material == null) {
            material = new Material(source) { name = source.name + Suffix };
            // Properties are set only when the shader has them, so materials without these
            // properties are still copied safely. The values give no extra normal weight, a light
            // bold weight, no outline and a slight negative dilation that thins glyphs.
            void Set(string key, float value) { if (material.HasProperty(key)) material.SetFloat(key, value); }
            Set("_WeightNormal", 0f);
            Set("_WeightBold", .16f);
            Set("_OutlineWidth", 0f);
            Set("_FaceDilate", -.04f);
            material.DisableKeyword("OUTLINE_ON");
            material.DisableKeyword("UNDERLAY_ON");
            material.DisableKeyword("UNDERLAY_INNER");
            UnityEngine.Object.DontDestroyOnLoad(material);
            Materials[source] = material;
            Balanced.Add(material);
        }
        return material;
    }
    internal static void Apply(TextMeshProUGUI text) {
        text.fontWeight = FontWeight.Regular;
        // Shadows are disabled rather than removed. The binding attached below keeps the balanced
        // material in place when TMP later changes materials or adds sub-meshes.
        foreach (var shadow in text.GetComponents<Shadow>()) shadow.enabled = false;
        if (text.fontSharedMaterial != null)
            text.fontSharedMaterial = MaterialFor(text.fontSharedMaterial);
        var binding = text.GetComponent<MceTextWeightBinding>()
            ?? text.gameObject.AddComponent<MceTextWeightBinding>();
        binding.Target = text;
        binding.Refresh();
    }
}
internal sealed class MceTextWeightBinding : MonoBehaviour {
    internal TextMeshProUGUI Target;
    private TMP_FontAsset _font; private Material _base; private TextMeshProUGUI _subscribed;
    /// <summary>
    /// The binding starts dirty so the first LateUpdate applies it. Mesh rebuilds, re-enabling and
    /// child changes, such as TMP adding sub-mesh objects, all mark it dirty again.
    /// </summary>
    private bool _dirty = true;
    private void MeshChanged(TMP_TextInfo _) => _dirty = true;
    private void OnEnable() => _dirty = true;
    private void OnTransformChildrenChanged() => _dirty = true;
    private void OnDisable() {
        // Clearing _subscribed makes the next Refresh after OnEnable subscribe again, so the
        // handler is never attached twice.
        if (_subscribed != null) _subscribed.OnPreRenderText -= MeshChanged;
        _subscribed = null;
    }
    private void LateUpdate() {
        if (!_dirty || Target == null) return;
        Refresh();
    }
    internal void Refresh() {
        var text = Target;
        if (text == null) return;
        if (_subscribed != text) {
            if (_subscribed != null) _subscribed.OnPreRenderText -= MeshChanged;
            _subscribed = text;
            text.OnPreRenderText += MeshChanged;
        }
        _dirty = false;
        var main = text.fontSharedMaterial;
        // The material is swapped only when it or the font differs from what was last applied.
        // _base holds the balanced copy, so an unchanged material skips the lookup, while a font
        // change that brings a new atlas material is caught.
        if (main != null && (_base != main || _font != text.font)) {
            text.fontSharedMaterial = MceTextWeight.MaterialFor(main);
            _base = text.fontSharedMaterial;
            _font = text.font;
        }
        foreach (var sub in text.GetComponentsInChildren<TMP_SubMeshUI>(true)) {
            // Sub-meshes carry fallback-font glyphs with their own materials. Only those whose
            // shader has _WeightNormal are balanced, and assignment is skipped when the material
            // is already the same.
            if (sub.fontAsset == null || sub.sharedMaterial == null ||
                !sub.sharedMaterial.HasProperty("_WeightNormal")) continue;
            var material = MceTextWeight.MaterialFor(sub.sharedMaterial);
            if (sub.sharedMaterial != material) sub.sharedMaterial = material;
        }
    }
}
internal static class ModEnablementPresentation {
    /// <summary>
    /// Resource packs report the target state of their files, while other mods report whether they
    /// actually loaded this session.
    /// </summary>
    internal static bool Active(OverviewMod mod) => mod.ResourcePack ? mod.TargetEnabled : mod.Loaded;
    /// <summary>
    /// A plugin is changing when its files differ from what loaded, and per the tooltip text that
    /// difference holds until restart. Resource packs never count as changing.
    /// </summary>
    internal static bool IsChanging(OverviewMod mod) => !mod.ResourcePack && mod.Loaded != mod.TargetEnabled;
    internal static Color Tint(OverviewMod mod) =>
        IsChanging(mod) ? Changing : Active(mod) ? Enabled : Disabled;
    internal static string Detail(OverviewMod mod) {
        string State(bool value) => value ? Loc.T("Enabled", "启用", "啟用") : Loc.T("Disabled", "禁用", "停用");
        string ColorValue(string text, Color color)
            => "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
        // Each '<' in the name becomes a full-width look-alike so TMP rich text cannot read it as
        // a tag. For example, a plugin that loaded but had its files disabled afterwards shows
        // Current state Enabled in green, Files Disabled in amber and then the restart note.
        var text = mod.Name.Replace("<", "＜") + "\n"
            + Loc.T("Current state: ", "当前状态：", "目前狀態：")
            + ColorValue(State(Active(mod)), Active(mod) ? Enabled : Disabled) + "\n";
        text += Loc.T("Files: ", "文件：", "檔案：") +
            ColorValue(State(mod.TargetEnabled), IsChanging(mod) ? Changing :
                mod.TargetEnabled ? Enabled : Disabled);
        if (!mod.ResourcePack && mod.Loaded && !mod.TargetEnabled)
            text += "\n" + Loc.T("The files were disabled after the game started; the mod stays loaded until restart.", "文件在游戏启动后被停用；重启前本次仍在运行。", "檔案在遊戲啟動後被停用；重新啟動前本次仍在執行。");
        if (!mod.ResourcePack && !mod.Loaded && mod.TargetEnabled)
            text += "\n" + Loc.T("Enabled file did not load; see the game log.", "文件已启用但本次未加载，原因见游戏日志。", "檔案已啟用但本次未載入，原因見遊戲日誌。");
        if (mod.DuplicateCopy) text += "\n" + Loc.T("This plugin is installed in several folders.", "该模组装了多份副本。", "該模組安裝了多份副本。");
        if (!mod.CanToggle && !string.IsNullOrWhiteSpace(mod.ToggleReason)) text += "\n" + mod.ToggleReason;
        return text + "\n" + Loc.T("Read only: ModConfig Enhance never enables or disables mods.", 
            "只读：ModConfig Enhance 不会启停模组。", "唯讀：ModConfig Enhance 不會啟停模組。");
    }
    internal static readonly Color Enabled = new Color(.48f, .78f, .46f, 1f);
    internal static readonly Color Changing = new Color(.95f, .76f, .30f, 1f);
    internal static readonly Color Disabled = new Color(.73f, .73f, .69f, 1f);
}
internal static class ModNameLayout {
    internal static bool Equivalent(string left, string right) => Normalize(left) == Normalize(right);

    /// <summary>
    /// The width is 27% of the table width clamped to 150..370, then scaled by 1.2. A width of 1000
    /// gives 270 and then 324; 400 gives 108, raised to 150 and then 180; 2000 gives 540, capped at
    /// 370 and then 444.
    /// </summary>
    internal static float ColumnWidth(float tableWidth) =>
        Math.Max(150f, Math.Min(370f, tableWidth * .27f)) * 1.2f;

    /// <summary>
    /// The original name is shown beside the primary one only when both widths plus an 8-unit gap
    /// fit.
    /// </summary>
    internal static bool ShowOriginal(float available, float primaryWidth, float originalWidth) =>
        primaryWidth + 8f + originalWidth <= available;
    /// <summary>
    /// Whitespace, underscores, hyphens and dots are dropped and the rest is upper-cased, so
    /// "Cool_Mod.2" and "cool mod 2" both become "COOLMOD2".
    /// </summary>
    internal static string Normalize(string value) => new string(
        value.Where(c => !char.IsWhiteSpace(c) && c != '_' && c != '-' && c != '.').ToArray())
        .ToUpperInvariant();
}
}
