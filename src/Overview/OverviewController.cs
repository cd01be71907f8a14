/*
 * Adds a "Mod overview" button to the main-menu and pause-menu settings pages, and opens a full
 * overview page from it. The button sits just below the native mod settings button. Opening is
 * spread across frames. A sibling OverviewPage is created, and then its build, bind and enter
 * enumerators are pumped in short time slices before the page handler switches to it. The entry's
 * own Update runs these stages. When the settings page is hidden, an OpenDriver placed on the
 * calling page runs them instead. A failure at any stage goes through FailOpen, which returns to
 * the settings page and destroys the partly built page.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using PEAKLib.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.UI;
using Color = UnityEngine.Color;

namespace ModConfigEnhance.Overview;

internal static class OverviewController
{
    /// <summary>
    /// The delegate is cached so that every Register call passes the same instance to MenuAPI.
    /// </summary>
    private static MenuAPI.BuilderDelegate _settingsBuilder;
    private static bool _running;

    internal static void Register(Harmony harmony)
    {
        // BuildSettings does nothing until this flag is set, so entries appear only after Register
        // has run.
        _running = true;
        _settingsBuilder ??= BuildSettings;
        MenuAPI.AddToSettingsMenus(_settingsBuilder);
        TypingGuard.TryApply(harmony);
        GamepadSupport.EnsureInputTracking(harmony);
        OverviewSettingsNavigator.Register(harmony);
        Application.quitting += OverviewSettingsNavigator.Dispose;
    }

    /// <summary>
    /// Holds one entry per settings page built. OpenHotkeys searches this list to find the entry
    /// that belongs to the caller's menu.
    /// </summary>
    private static readonly List<OverviewEntry> Entries = new();

    private static void BuildSettings(Transform parent)
    {
        // The builder runs for any settings menu. Only these two page types get an entry, and any
        // other parent is skipped.
        UIPage page = parent.GetComponent<MainMenuSettingsPage>();
        if (page == null) page = parent.GetComponent<PauseMenuSettingsMenuPage>();
        // The named child marks a parent that already has an entry, so rebuilding the same menu
        // never adds a second button.
        if (!_running || page == null || parent.Find("MCE_OverviewSettingsEntry") != null) return;
        try
        {
            // Unity's overloaded null check removes entries whose objects have been destroyed,
            // which stops the list from growing as menus are rebuilt.
            Entries.RemoveAll(entry => entry == null);
            ModConfigPaperStyle.Resolve(parent);
            var holder = OverviewUi.Rect("MCE_OverviewSettingsEntry", parent);
            // With ignoreLayout set, the settings page's layout group leaves the holder alone, and
            // PositionSettingsEntry places it by hand.
            holder.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var entry = holder.gameObject.AddComponent<OverviewEntry>();
            entry.Initialize(page);
            Entries.Add(entry);
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError("[模组概览] 创建设置入口失败：" + error);
        }
    }

    /// <summary>
    /// Opens the overview on its hotkeys tab. The request goes to the first live entry whose
    /// settings page shares a UIPageHandler with the calling page, so the page that opens is in the
    /// same menu.
    /// </summary>
    internal static void OpenHotkeys(UIPage from)
    {
        if (from == null) return;
        var handler = from.GetComponentInParent<UIPageHandler>(true);
        foreach (var entry in Entries)
            if (entry != null && entry.BelongsTo(handler))
            {
                entry.OpenOnHotkeys(from);
                return;
            }
        Plugin.Log.LogWarning("[模组概览] 跳转快捷键设置页：找不到当前菜单的概览入口。");
    }
}

/// <summary>
/// A single settings-menu button that owns its OverviewPage and the staged, resumable process that
/// opens it. _stage records how far the open has got: 0 is the shell, 1 is bind, 2 is enter, 3 is
/// done.
/// </summary>
internal sealed class OverviewEntry : MonoBehaviour
{
    internal static readonly Color EntryRibbon = new Color32(0x2A, 0x80, 0x6E, 0xFF);

    private UIPage _parent;
    private OverviewPage _page;
    private System.Collections.IEnumerator _shell;
    private bool _opening;
    private int _stage;
    private Button _button;
    private RectTransform _settingsReference;
    private TextMeshProUGUI _settingsReferenceText;
    private TextMeshProUGUI _settingsCaption;
    private float _settingsReferenceRetryAt;
    private SettingsEntryLayout? _settingsLayout;
    private bool _openHotkeys;
    private bool _jumpAdded;
    private float _jumpRetryAt;
    private bool _driven;
    private UIPage _returnFrom;
    /// <summary>
    /// Starts at -1 so the first build always records the current ModConfigLook.Epoch.
    /// </summary>
    private int _builtEpoch = -1;
    /// <summary>
    /// This is static, so the catalogue prefetch runs once for the whole process, not once per
    /// entry.
    /// </summary>
    private static bool _metadataWarmed;

    private void EnsureShell()
    {
        // A page built under an older look epoch is thrown away and rebuilt. This happens only
        // when no open is in progress and the page is hidden, so a page on screen is never
        // destroyed.
        if (_page != null && !_opening && _builtEpoch != ModConfigLook.Epoch && !_page.gameObject.activeSelf)
        {
            (_shell as System.IDisposable)?.Dispose();
            _shell = null;
            _page.DisposeResources();
            Destroy(_page.gameObject);
            _page = null;
        }
        if (_page != null || _parent == null) return;
        _builtEpoch = ModConfigLook.Epoch;
        // The host is created under the settings page's parent, which makes it a sibling the page
        // handler can switch to. It starts inactive until FinishOpen.
        var host = OverviewUi.Rect("MCE_OverviewPage", _parent.transform.parent);
        OverviewUi.Fill(host, 0);
        host.gameObject.SetActive(false);
        _page = host.gameObject.AddComponent<OverviewPage>();
        _shell = _page.BuildShell(_parent);
    }

    /// <summary>
    /// Advances the current enumerator by at most 8 steps, and also stops once 4 ms have passed. It
    /// returns true while work remains. An exception goes to FailOpen and returns false, so callers
    /// must also check _opening.
    /// </summary>
    private bool PumpShell()
    {
        try
        {
            if (_shell == null) return false;
            var begin = System.Diagnostics.Stopwatch.GetTimestamp();
            for (var i = 0; i < 8 && _shell != null; i++)
            {
                if (!_shell.MoveNext())
                {
                    (_shell as System.IDisposable)?.Dispose();
                    _shell = null;
                    break;
                }
                // Converts elapsed ticks to milliseconds. For example, with a Frequency of
                // 10,000,000, a difference of 40,000 ticks gives 4.0 ms and the loop stops.
                if ((System.Diagnostics.Stopwatch.GetTimestamp() - begin) * 1000.0 / System.Diagnostics.Stopwatch.Frequency >= 4.0) break;
            }
        }
        catch (System.Exception error)
        {
            FailOpen(error);
            return false;
        }
        return _shell != null;
    }

    private void FailOpen(System.Exception error)
    {
        Plugin.Log.LogError("[概览] 页面准备失败：" + error);
        (_shell as System.IDisposable)?.Dispose();
        _shell = null;
        if (_page != null)
        {
            try
            {
                var handler = _parent != null ? _parent.GetComponentInParent<UIPageHandler>(true) : null;
                // Moves back to the settings page only if the broken overview page is already the
                // current page. Otherwise the handler is left alone.
                if (handler != null && _parent != null && handler.currentPage == _page)
                    handler.TransistionToPage(_parent, new SetActivePageTransistion());
            }
            catch (System.Exception restore)
            {
                Plugin.Log.LogError("[概览] 打开失败后退回设置页也失败：" + restore);
            }
            _page.DisposeResources();
            Destroy(_page.gameObject);
            _page = null;
        }
        _opening = false;
        _driven = false;
        _openHotkeys = false;
        // Clearing ReturnFocus undoes what Open set, just as CancelOpen does.
        EntryNavLink.ReturnFocus = false;
    }

    /// <summary>
    /// Unlike FailOpen, this keeps the page and any unfinished enumerator. A later Open goes
    /// through EnsureShell and restarts from stage 0.
    /// </summary>
    private void CancelOpen()
    {
        _opening = false;
        _driven = false;
        _openHotkeys = false;
        EntryNavLink.ReturnFocus = false;
    }

    internal void Initialize(UIPage parent)
    {
        _parent = parent;
        _button = OverviewUi.Button(transform, Caption, OpenFromEntry, 180, 43, UiActionRole.Overview);
        var text = _button.GetComponentInChildren<TextMeshProUGUI>(true);
        _settingsCaption = text;
        MatchNativeRibbon(_button, text);
        _button.gameObject.AddComponent<EntryNavLink>();
        // Auto-sizing here uses a range of 13 to 18. PositionSettingsEntry later changes the
        // maximum to match the reference button.
        GamepadSupport.MarkSelectable(_button.gameObject, null, null, true);
        text.enableAutoSizing = true;
        text.fontSizeMin = 13f;
        text.fontSizeMax = 18f;
        PositionSettingsEntry();
    }

    private static string Caption => Loc.T("Mod overview", "模组概览", "模組概覽");

    /// <summary>
    /// Removes the style and text-weight components that would otherwise restyle the button. It
    /// then copies the font, material, style, spacing, colour and shadow on/off states from
    /// PEAKLib's button template text, so the caption looks like native buttons.
    /// </summary>
    private static void MatchNativeRibbon(Button button, TextMeshProUGUI caption)
    {
        var oldStyle = button.GetComponent<UiActionStyle>();
        if (oldStyle != null) DestroyImmediate(oldStyle);
        var peak = button.GetComponent<PEAKLib.UI.Elements.PeakMenuButton>();
        if (peak != null) peak.SetColor(EntryRibbon, true);
        var weight = caption.GetComponent<MceTextWeightBinding>();
        if (weight != null) DestroyImmediate(weight);
        var template = PEAKLib.UI.Elements.Templates.ButtonTemplate;
        var reference = template != null ? template.transform.Find("Text")?.GetComponent<TextMeshProUGUI>() : null;
        if (reference == null) return;
        caption.font = reference.font;
        caption.fontSharedMaterial = reference.fontSharedMaterial;
        caption.fontStyle = reference.fontStyle;
        caption.fontWeight = reference.fontWeight;
        caption.characterSpacing = reference.characterSpacing;
        caption.color = reference.color;
        var sourceShadows = caption.GetComponents<Shadow>();
        var referenceShadows = reference.GetComponents<Shadow>();
        // Shadows are paired by index, up to the shorter of the two arrays. Extra shadows on
        // either side are left as they are.
        for (var i = 0; i < sourceShadows.Length && i < referenceShadows.Length; i++)
            sourceShadows[i].enabled = referenceShadows[i].enabled;
    }

    internal bool BelongsTo(UIPageHandler handler)
    {
        return _parent != null && handler != null && _parent.GetComponentInParent<UIPageHandler>(true) == handler;
    }

    /// <summary>
    /// Remembers to show the hotkeys tab and which page to return to. These values are set even if
    /// an open is already running.
    /// </summary>
    internal void OpenOnHotkeys(UIPage from)
    {
        _openHotkeys = true;
        _returnFrom = from;
        Open();
        // When the open did not finish in this call and the settings page is inactive, this
        // entry's Update cannot step the open. An OpenDriver on the calling page pumps it instead,
        // and _driven stops Update from cancelling it.
        if (_opening && (_parent == null || !_parent.gameObject.activeInHierarchy))
        {
            _driven = true;
            var driver = from.gameObject.GetComponent<OpenDriver>();
            if (driver == null) driver = from.gameObject.AddComponent<OpenDriver>();
            driver.Entry = this;
        }
    }

    internal bool Opening => _opening;

    internal void PumpOpen()
    {
        if (_opening) StepOpen();
    }

    private void OpenFromEntry()
    {
        // A press on the entry clears any return page left over, but only when no open is in
        // progress.
        if (!_opening) _returnFrom = null;
        Open();
    }

    private void Open()
    {
        if (_parent == null) return;
        if (_opening) return;
        // Set before building. FailOpen or CancelOpen resets it if the open does not complete.
        EntryNavLink.ReturnFocus = true;
        try { EnsureShell(); } catch (System.Exception error) { FailOpen(error); return; }
        _opening = true;
        _stage = 0;
        StepOpen();
    }

    private void StepOpen()
    {
        if (_parent == null || _page == null) { CancelOpen(); return; }
        if (_stage == 0)
        {
            // PumpShell returns false both when the enumerator has finished and after a failure.
            // The _opening check stops the stage from advancing once FailOpen has run.
            if (PumpShell() || !_opening) return;
            _stage = 1;
        }
        if (_stage == 1)
        {
            if (!_page.IsBound)
            {
                // The ??= keeps the same enumerator running across frames and does not create a
                // new one on each call. A page that is already bound skips this stage.
                _shell ??= _page.BindSteps();
                if (PumpShell() || !_opening) return;
            }
            _stage = 2;
        }
        if (_stage == 2)
        {
            _shell ??= _page.EnterSteps();
            if (PumpShell() || !_opening) return;
            _stage = 3;
        }
        FinishOpen();
    }

    private void FinishOpen()
    {
        if (_parent == null || _page == null) { CancelOpen(); return; }
        // The flags are read before they are reset. The return page is used only on the hotkeys
        // path, so an open from the entry passes null to SetReturnPage.
        var hotkeys = _openHotkeys;
        var returnFrom = hotkeys ? _returnFrom : null;
        _openHotkeys = false;
        _opening = false;
        _driven = false;
        _returnFrom = null;
        try
        {
            _page.SetReturnPage(returnFrom);
            var handler = _parent.GetComponentInParent<UIPageHandler>(true);
            if (handler != null) handler.TransistionToPage(_page, new SetActivePageTransistion());
            if (hotkeys) _page.ShowHotkeysTab();
        }
        catch (System.Exception error) { FailOpen(error); }
    }

    private void Update()
    {
        if (_opening)
        {
            // Cancels if the settings page is destroyed, or if it is hidden and no OpenDriver is
            // pumping the open.
            if (_parent == null || (!_parent.gameObject.activeInHierarchy && !_driven)) { CancelOpen(); return; }
            if (_parent.gameObject.activeInHierarchy) StepOpen();
        }
        else
        {
            if (!_metadataWarmed) { _metadataWarmed = true; OverviewCatalogue.Prefetch(); }
            PositionSettingsEntry();
            // The ModConfig page may be built after this entry; its jump button is added once it exists.
            if (!_jumpAdded && Time.unscaledTime >= _jumpRetryAt)
            { _jumpRetryAt = Time.unscaledTime + 0.5f; _jumpAdded = OverviewSettingsNavigator.AddJumpHotkeys(_parent); }
        }
    }

    private void PositionSettingsEntry()
    {
        if (_parent == null || _button == null) return;
        // The reference is looked up again when it is missing or has been moved under another
        // parent. Lookups are limited to one every 0.25 s by unscaled time.
        if (_settingsReference == null || _settingsReference.parent != _parent.transform)
        {
            _settingsReference = null;
            _settingsReferenceText = null;
            _settingsLayout = null;
            if (Time.unscaledTime >= _settingsReferenceRetryAt)
            {
                _settingsReferenceRetryAt = Time.unscaledTime + 0.25f;
                _settingsReference = _parent.transform.Find("UI_MainMenuButton_MOD SETTINGS") as RectTransform;
                if (_settingsReference != null)
                    _settingsReferenceText = _settingsReference.GetComponentInChildren<TextMeshProUGUI>(true);
            }
        }
        var reference = _settingsReference;
        var visible = reference != null;
        // The entry stays hidden until the native mod settings button is found.
        if (_button.gameObject.activeSelf != visible) _button.gameObject.SetActive(visible);
        if (reference == null || _settingsCaption == null) return;
        // Uses 22 when no reference text exists. Otherwise it takes the reference's auto-size
        // maximum or its fixed size, capped at 30. For example, an auto-sized reference with a
        // maximum of 36 gives 30.
        var referenceSize = _settingsReferenceText == null ? 22f
            : Mathf.Min(30f, _settingsReferenceText.enableAutoSizing
                ? _settingsReferenceText.fontSizeMax
                : _settingsReferenceText.fontSize);
        var layout = new SettingsEntryLayout(reference, referenceSize, Loc.TranslationRevision);
        // Border lines are synced on every call, before the unchanged-layout early return.
        MatchReferenceStitches(reference);
        if (_settingsLayout.HasValue && _settingsLayout.Value.Equals(layout)) return;
        _settingsLayout = layout;
        var self = (RectTransform)transform;
        self.anchorMin = layout.AnchorMin;
        self.anchorMax = layout.AnchorMax;
        self.pivot = layout.Pivot;
        self.sizeDelta = layout.Size;
        // Sits one reference height plus 10 below the reference. For example, a height of 43 moves
        // the entry down by 53.
        self.anchoredPosition = layout.Position - new Vector2(0, layout.Height + 10f);
        OverviewUi.Fill((RectTransform)_button.transform, 0);
        _settingsCaption.fontSizeMax = referenceSize;
        _settingsCaption.fontSizeMin = Mathf.Min(13f, referenceSize);
        _settingsCaption.text = Caption;
    }

    /// <summary>
    /// Copies the reference button's top and bottom border geometry onto this button.
    /// PeakMenuButton borders are used when present. Otherwise the child named "Border" is the top
    /// line and its next sibling is the bottom line.
    /// </summary>
    private void MatchReferenceStitches(RectTransform reference)
    {
        if (_button == null) return;
        var peak = _button.GetComponent<PEAKLib.UI.Elements.PeakMenuButton>();
        if (peak == null) return;
        RectTransform topSource = null, bottomSource = null;
        var referencePeak = reference.GetComponent<PEAKLib.UI.Elements.PeakMenuButton>();
        if (referencePeak != null && referencePeak.BorderTop != null && referencePeak.BorderBottom != null)
        {
            topSource = referencePeak.BorderTop.rectTransform;
            bottomSource = referencePeak.BorderBottom.rectTransform;
        }
        else
        {
            var border = reference.Find("Border");
            if (border != null && border.GetSiblingIndex() + 1 < reference.childCount)
            {
                topSource = border as RectTransform;
                bottomSource = reference.GetChild(border.GetSiblingIndex() + 1) as RectTransform;
            }
        }
        if (topSource == null || bottomSource == null) return;
        if (peak.BorderTop != null) CopyLine(topSource, peak.BorderTop.rectTransform);
        if (peak.BorderBottom != null) CopyLine(bottomSource, peak.BorderBottom.rectTransform);
    }

    /// <summary>
    /// Each property is written only when it differs, so calling this every frame leaves unchanged
    /// values untouched.
    /// </summary>
    internal static void CopyLine(RectTransform from, RectTransform to)
    {
        if (to.anchorMin != from.anchorMin) to.anchorMin = from.anchorMin;
        if (to.anchorMax != from.anchorMax) to.anchorMax = from.anchorMax;
        if (to.pivot != from.pivot) to.pivot = from.pivot;
        if (to.sizeDelta != from.sizeDelta) to.sizeDelta = from.sizeDelta;
        if (to.anchoredPosition != from.anchoredPosition) to.anchoredPosition = from.anchoredPosition;
    }

    private void OnDestroy()
    {
        (_shell as System.IDisposable)?.Dispose();
        _shell = null;
        if (_page != null)
        {
            _page.DisposeResources();
            Destroy(_page.gameObject);
        }
    }

    /// <summary>
    /// Lives on the page that requested a hotkeys open and pumps the entry each frame. It removes
    /// itself once the open ends.
    /// </summary>
    internal sealed class OpenDriver : MonoBehaviour
    {
        internal OverviewEntry Entry;

        private void Update()
        {
            if (Entry == null || !Entry.Opening)
            {
                if (Entry != null) Entry._driven = false;
                Destroy(this);
                return;
            }
            Entry.PumpOpen();
        }

        /// <summary>
        /// If the calling page is disabled in the middle of an open, the open is cancelled and not
        /// left to stall.
        /// </summary>
        private void OnDisable()
        {
            if (Entry != null && Entry.Opening) Entry.CancelOpen();
            Entry = null;
            Destroy(this);
        }
    }
}
