/*
 * Builds and runs a scrolling page of keybinding entries taken from Service.Entries. Entries are
 * grouped by user-defined groups and by mod, with columns for the keyboard key, a conflict marker,
 * the controller combo and the mod default. Render destroys every row and rebuilds it from the
 * filter, the search text and the fold state in HotkeyPageState and the group repository. During
 * the rebuild each selectable is registered in _targets by a string id and in _grid by row, and
 * LinkToolbarNavigation and LinkGrid then wire explicit navigation. Tick, driven each frame by the
 * attached pump, re-renders when marked dirty, resized or relocalised, and handles controller
 * gestures, scrolling and combo recording. OnOpened and OnClosed must bracket the page being
 * shown, because Tick and the hints do nothing while _opened is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PEAKLib.UI;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

internal sealed partial class OverviewHotkeyView : IDisposable
{
    /// <summary>
    /// Supplies the current mod list; it is read on Reload and again on every Render to sort mods
    /// by their position in that list.
    /// </summary>
    private readonly Func<IReadOnlyList<OverviewMod>> _mods;
    /// <summary>
    /// Receives the status-line messages for saves, errors and recording prompts.
    /// </summary>
    private readonly Action<string> _status;
    /// <summary>
    /// When null, no gear button is drawn on mod rows; when _canOpenSettings is null, every gear is
    /// treated as usable.
    /// </summary>
    private readonly Action<OverviewMod> _openSettings;
    private readonly Func<OverviewMod, bool> _canOpenSettings;
    /// <summary>
    /// _root hosts everything, _tools is the search and toolbar strip, _header holds the column
    /// titles, _content holds the rebuilt rows inside _viewport, and _hint is the floating tooltip
    /// panel.
    /// </summary>
    private readonly RectTransform _root, _tools, _header, _content, _viewport, _hint;
    private readonly TextMeshProUGUI _hintText;
    private readonly TMP_InputField _search;
    private readonly TextMeshProUGUI _placeholder;
    private readonly ScrollRect _scroll;
    /// <summary>
    /// Its Tick callback drives all per-frame work; Dispose sets it to null so Tick stops being
    /// called.
    /// </summary>
    private readonly OverviewListPump _pump;
    /// <summary>
    /// Keyboard capture component; while IsCapturing is true, popups, gestures and navigation are
    /// suppressed and Esc cancels it through TryCloseLayer.
    /// </summary>
    private readonly OverviewHotkeyCapture _capture;
    /// <summary>
    /// 上下移动时记住起始列的横坐标；用其他方式选中控件时清掉。
    /// </summary>
    private float? _stickyX;
    /// <summary>
    /// Set only while LinkGrid's up/down handler changes the selection, so the Selected callback in
    /// Track keeps _stickyX instead of clearing it.
    /// </summary>
    private bool _gridMoving;
    /// <summary>
    /// Maps ids such as "group:&lt;id&gt;", "mod:&lt;id&gt;", "settings:&lt;id&gt;" and
    /// "&lt;entryId&gt;:current" to their controls. It is rebuilt on every Render and used both to
    /// reselect a remembered id and to map a selected object back to its row.
    /// </summary>
    private readonly Dictionary<string, GameObject> _targets = new(StringComparer.Ordinal);

    /// <summary>
    /// 导航矩阵：每一行是一组可选控件，由 LinkGrid 连成上下左右导航。
    /// </summary>
    private readonly List<List<Selectable>> _grid = [];
    /// <summary>
    /// _selectedId is the id reselected after a rebuild or on reopening; _query is the debounced
    /// search text.
    /// </summary>
    private string _selectedId = "", _query = "";
    /// <summary>
    /// 0 shows all entries, 1 only entries with conflicts, 2 only unbound ones; folding is honoured
    /// only in mode 0 with an empty query.
    /// </summary>
    private int _filter;
    /// <summary>
    /// Root width at the last Render; Tick rebuilds when the live width differs from it by more
    /// than 2 units.
    /// </summary>
    private float _width;
    /// <summary>
    /// Language revision seen by the last Render; starting at -1 guarantees a mismatch with any
    /// real revision.
    /// </summary>
    private int _revision = -1;
    /// <summary>
    /// _rendering blocks re-entrant Render calls and stops EnsureVisible from scrolling
    /// mid-rebuild; _dirty asks the next Tick to rebuild; _loaded turns true after the first
    /// Reload.
    /// </summary>
    private bool _opened, _disposed, _rendering, _dirty, _loaded;
    /// <summary>
    /// 提示是跟随鼠标指针（悬停），还是贴在选中的控件旁（焦点）。
    /// </summary>
    private bool _hintFollowsPointer;
    /// <summary>
    /// The control the hint sits beside when it follows focus rather than the pointer.
    /// </summary>
    private RectTransform _hintAnchor;
    /// <summary>
    /// Optional callback that gives each toolbar control an upward navigation target outside this
    /// view.
    /// </summary>
    internal Func<Selectable, Selectable> ToolbarAbove;
    /// <summary>
    /// Makes a failure to read the group repository log only once per view.
    /// </summary>
    private bool _groupsWarned;
    private bool _comboRecording;
    /// <summary>
    /// Mirrors GamepadSupport.IsGamepad as of the last check; it switches the default column
    /// between keyboard defaults and controller defaults.
    /// </summary>
    private bool _padDefaults;
    /// <summary>
    /// The entry being recorded as a controller combo; null when no combo recording is active.
    /// </summary>
    private OverviewHotkeyEntry _comboEntry;
    /// <summary>
    /// Re-entry guard for ToggleAllFoldsGuarded.
    /// </summary>
    private bool _foldingAll;
    /// <summary>
    /// Static, so code outside this view can tell that a combo recording is running.
    /// </summary>
    internal static bool ComboRecordingActive;
    /// <summary>
    /// Set before a dialog opens; Tick clears it and refocuses the list once no modal or group
    /// editor is open.
    /// </summary>
    private bool _refocusAfterDialog;
    /// <summary>
    /// Frame number of the last ListGestures run, so the gestures run at most once per frame.
    /// </summary>
    private int _gestureFrame = -1;
    /// <summary>
    /// Unscaled time of the last fold-all gesture, used for its 0.3 second cooldown.
    /// </summary>
    private float _lastFoldAllAt = -1f;
    /// <summary>
    /// Unscaled time when B (buttonEast) went down during combo recording, or -1 when no B press is
    /// pending.
    /// </summary>
    private float _bDownAt = -1f;
    /// <summary>
    /// Buttons pressed during combo recording that are still held, in the order they went down.
    /// </summary>
    private readonly List<string> _take = new();
    /// <summary>
    /// Reused each recording frame to receive the drained presses without allocating.
    /// </summary>
    private readonly List<string> _pressBuffer = new();
    /// <summary>
    /// The EventSystem's sendNavigationEvents value saved when combo recording starts and restored
    /// when it ends.
    /// </summary>
    private bool _navigationBefore = true;

    /// <summary>
    /// Text and icon tint for the controller column; PadFace fills the panels of controller-column
    /// buttons.
    /// </summary>
    internal static readonly Color PadAccent = new(0.55f, 0.82f, 0.86f, 1f);
    private static readonly Color PadFace = new(0.13f, 0.27f, 0.33f, 1f);

    public OverviewHotkeyService Service { get; } = new();

    public GameObject Root => _root.gameObject;
    /// <summary>
    /// True during either keyboard capture or controller combo recording.
    /// </summary>
    public bool IsRecording => _capture.IsCapturing || _comboRecording;

    private static HotkeyPageState State => HotkeyPageState.Current;

    /// <summary>
    /// May be null or may throw; in either case Groups returns null and the page is laid out
    /// without groups.
    /// </summary>
    internal Func<OverviewRepository> GroupRepository { get; set; }
    public Action ManageGroups { get; set; }
    public Action<OverviewGroup> EditGroup { get; set; }

    /// <summary>
    /// Used as the text margin inside key buttons, as the indent per group depth, and also as the
    /// font size of group descriptions.
    /// </summary>
    private const float KeyCaptionInset = 14f;

    /// <summary>
    /// Selects which context menu KeyMenu builds: the keyboard column, the controller column, or
    /// the conflict marker (Any).
    /// </summary>
    private enum KeyColumn
    {
        Keyboard,
        Pad,
        Any
    }

    /// <summary>
    /// Builds only the fixed chrome: tools strip, header, scroll area, scrollbar and hint panel.
    /// Rows are created later by Render, which does nothing until Reload has run once.
    /// </summary>
    public OverviewHotkeyView(RectTransform parent, Func<IReadOnlyList<OverviewMod>> mods,
        Action<string> status, Action<OverviewMod> openSettings = null,
        Func<OverviewMod, bool> canOpenSettings = null)
    {
        _mods = mods;
        _status = status;
        _openSettings = openSettings;
        _canOpenSettings = canOpenSettings;
        _root = OverviewUi.Rect("OverviewHotkeys", parent);
        OverviewUi.Fill(_root);
        _tools = OverviewUi.Rect("Tools", _root);
        _header = OverviewUi.Panel("Header", _root, ModConfigLook.Surface(new Color(0.12f, 0.13f, 0.15f, 0.92f)));
        _search = OverviewUi.Input(_tools, "");
        _search.characterLimit = 256;
        _search.textComponent.fontSize = 16;
        _placeholder = OverviewUi.Text(_search.transform, "", 15);
        OverviewUi.Fill(_placeholder.rectTransform, 4);
        _placeholder.color = OverviewUi.Muted;
        _search.placeholder = _placeholder;
        // Each debounced search value replaces _query and triggers a full rebuild.
        SearchDebounce.Attach(_search, value =>
        {
            _query = value;
            Render();
        });

        var scrollHost = OverviewUi.Rect("Scroll", _root);
        OverviewUi.Fill(scrollHost);
        // The 73 units left at the top hold the tools strip (34 high at y 0) and the header (32
        // high at y 37, ending at 69), plus a small gap.
        scrollHost.offsetMax = new Vector2(0, -73);
        _viewport = OverviewUi.Panel("Viewport", scrollHost, Color.clear);
        OverviewUi.Fill(_viewport);
        // Keeps 15 units free on the right for the scrollbar track, which is 12 wide; Render
        // subtracts the same 15 from the usable width.
        _viewport.offsetMax = new Vector2(-15, 0);
        _viewport.gameObject.AddComponent<RectMask2D>();
        _content = OverviewUi.Rect("Rows", _viewport);
        // The content is anchored to the top edge with a top-left pivot, so anchoredPosition.y is
        // the downward scroll offset in pixels; SetPixel, EnsureVisible and PageBy all rely on
        // this.
        _content.anchorMin = new Vector2(0, 1);
        _content.anchorMax = Vector2.one;
        _content.pivot = new Vector2(0, 1);
        _scroll = scrollHost.gameObject.AddComponent<ScrollRect>();
        _scroll.viewport = _viewport;
        _scroll.content = _content;
        _scroll.horizontal = false;
        _scroll.scrollSensitivity = 40;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        var track = OverviewUi.Panel("Scrollbar", scrollHost,
            ModConfigLook.Surface(new Color(0.1f, 0.1f, 0.1f, 0.5f)));
        track.anchorMin = new Vector2(1, 0);
        track.anchorMax = Vector2.one;
        track.offsetMin = new Vector2(-12, 0);
        track.offsetMax = Vector2.zero;
        var handle = OverviewUi.Panel("Handle", track, OverviewUi.Muted);
        OverviewUi.Fill(handle);
        var bar = track.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle;
        bar.targetGraphic = handle.GetComponent<Image>();
        bar.direction = Scrollbar.Direction.BottomToTop;
        _scroll.verticalScrollbar = bar;

        _hint = OverviewUi.Panel("HotkeyHint", _root, ModConfigLook.Surface(new Color(0.08f, 0.08f, 0.1f, 0.98f)));
        // The tooltip does not take raycasts, so it never covers the control under the pointer and
        // cannot trigger that control's hover exit.
        _hint.GetComponent<Image>().raycastTarget = false;
        _hintText = OverviewUi.Text(_hint, "", 17);
        OverviewUi.Fill(_hintText.rectTransform, 10);
        _hintText.textWrappingMode = TextWrappingModes.Normal;
        _hint.gameObject.SetActive(false);

        // A service change only marks the page dirty; the rebuild happens on the next Tick, so
        // several changes in one frame cost one Render.
        Service.Changed += OnChanged;
        _capture = _root.gameObject.AddComponent<OverviewHotkeyCapture>();
        _pump = _root.gameObject.AddComponent<OverviewListPump>();
        _pump.Tick = Tick;
    }

    /// <summary>
    /// Deferred rebuild; see Tick.
    /// </summary>
    private void OnChanged() { _dirty = true; }

    /// <summary>
    /// Reads entries for the current mod list and rebuilds immediately, clearing any pending dirty
    /// flag.
    /// </summary>
    public void Reload()
    {
        Service.Reload(_mods());
        _loaded = true;
        _dirty = false;
        Render();
    }

    /// <summary>
    /// The first open triggers the initial load; later opens rebuild only if something changed
    /// while the page was closed.
    /// </summary>
    public void OnOpened()
    {
        _opened = true;
        if (!_loaded) Reload();
        else if (_dirty) { _dirty = false; Render(); }
        // Restores the selection remembered by OnClosed or by the last rebuild, but only if that
        // control is shown.
        if (_targets.TryGetValue(_selectedId, out var target) && target.activeInHierarchy)
            EventSystem.current?.SetSelectedGameObject(target);
    }

    /// <summary>
    /// Stops combo recording first so the controller lock and navigation events are released before
    /// the page hides.
    /// </summary>
    public void OnClosed()
    {
        if (_comboRecording) EndComboRecording();
        GamepadIntent.Release(_root.gameObject);
        // 记下当前选中的条目，下次打开时选回它
        var go = EventSystem.current?.currentSelectedGameObject;
        if (go != null)
        {
            // FirstOrDefault on the dictionary yields a default pair with a null Key when nothing
            // matches, hence the Key check.
            var kv = _targets.FirstOrDefault(p => p.Value == go);
            if (kv.Key != null) _selectedId = kv.Key;
        }
        _opened = false;
        _capture.CancelCapture();
        ClosePopup();
        _hint.gameObject.SetActive(false);
    }

    /// <summary>
    /// Returns true when the Esc or back press was consumed here. Keyboard capture is cancelled;
    /// combo recording swallows the press and keeps running, since it ends only by holding B.
    /// </summary>
    public bool TryCloseLayer()
    {
        // 键鼠录制中按 Esc 取消录制；手柄录制中不交给上层关闭
        if (_capture.CancelCapture()) { _status(Loc.T("Recording cancelled.", "已取消按键录制。", "已取消按鍵錄製。")); return true; }
        if (_comboRecording) return true;
        return false;
    }

    /// <summary>
    /// Order matters: pointer hint, input-device switch, combo recording, dialog refocus, gestures,
    /// deferred rebuild, then navigation and scrolling that use the rebuilt controls.
    /// </summary>
    private void Tick()
    {
        if (!_opened || _disposed) return;
        if (_hint.gameObject.activeSelf && _hintFollowsPointer) PositionHint();
        // Switching between controller and keyboard redraws the default column. The switch is held
        // back while recording so rows are not destroyed under an active recording.
        if (_padDefaults != GamepadSupport.IsGamepad && !_capture.IsCapturing && !_comboRecording)
        { _padDefaults = GamepadSupport.IsGamepad; _dirty = true; }
        if (_comboRecording)
        {
            try { TickComboRecording(); }
            catch (Exception ex)
            {
                // 出错时结束录制，否则手柄会一直锁在录制模式里
                Plugin.Log.LogError("[快捷键] 手柄录制出错，已停止并解锁：" + ex);
                EndComboRecording();
                _status(Loc.T("Recording stopped because of an error; see the log.", "录制出错，已停止并解锁手柄，详见日志。", "錄製出錯，已停止並解鎖手把，詳見日誌。"));
            }
        }
        // Any open modal, window popover or group editor suspends gestures and list navigation.
        var modal = OverviewUi.HasModal || WindowPopover.AnyOpen || OverviewGroupEditor.AnyOpen;
        if (_refocusAfterDialog && !OverviewUi.HasModal && !OverviewGroupEditor.AnyOpen)
        {
            _refocusAfterDialog = false;
            if (GamepadSupport.IsGamepad) FocusForGamepad();
        }
        if (!_comboRecording && GamepadSupport.IsGamepad && !modal && !_capture.IsCapturing && !_search.isFocused) ListGestures();
        // 宽度或语言一变就重摆一次
        if (!_rendering && (_dirty || Math.Abs(_root.rect.width - _width) > 2f || _revision != OverviewLanguageBridge.Revision)) { _dirty = false; Render(); }
        var nav = !modal && !_capture.IsCapturing && !_comboRecording && !_search.isFocused;
        // Navigation hold is requested only while the list itself owns input.
        GamepadIntent.HoldNavigation(_root.gameObject, nav && GamepadIntent.WantsHold);
        if (nav && GamepadSupport.IsGamepad)
        {
            var pad = Gamepad.current;
            if (pad != null)
            {
                var current = EventSystem.current;
                // With a controller and nothing usable selected, the first d-pad, A or direction
                // press gives focus to the list instead of being lost.
                if (current != null && (current.currentSelectedGameObject == null || !current.currentSelectedGameObject.activeInHierarchy)
                    && (pad.dpad.up.wasPressedThisFrame || pad.dpad.down.wasPressedThisFrame
                        || pad.buttonSouth.wasPressedThisFrame
                        || GamepadIntent.PressedDirection() != MoveDirection.None))
                    FocusForGamepad();
            }
        }
        // 按 RS 把焦点移到搜索框
        if (nav && GamepadSupport.IsGamepad && (Gamepad.current?.rightStickButton.wasPressedThisFrame ?? false)
            && _search.gameObject.activeInHierarchy)
            EventSystem.current?.SetSelectedGameObject(_search.gameObject);
        // 手柄滚动
        if (nav && GamepadIntent.ScrollY != 0f)
        {
            _scroll.StopMovement();
            // Subtracting moves the content toward the top for positive ScrollY; ScrollSpeed(600f)
            // gives units per second and unscaled delta time keeps speed independent of game time
            // scale.
            SetPixel(_content.anchoredPosition.y - GamepadIntent.ScrollY * GamepadIntent.ScrollSpeed(600f) * Time.unscaledDeltaTime);
        }
    }

    /// <summary>
    /// Clamps the offset to 0 through content height minus viewport height. With content 1000 high
    /// and a 400 viewport the range is 0–600; with content shorter than the viewport the offset is
    /// pinned to 0.
    /// </summary>
    private void SetPixel(float value)
    {
        _content.anchoredPosition = new Vector2(0,
            Mathf.Clamp(value, 0f, Mathf.Max(0f, _content.rect.height - _viewport.rect.height)));
    }

    /// <summary>
    /// 先停用再销毁：Destroy 要到帧末才生效，停用让旧控件立即退出布局与导航。
    /// </summary>
    private static void Clear(Transform parent)
    {
        // Walks children from the last index down so removals never shift the indices still to be
        // visited.
        for (var i = parent.childCount - 1; i >= 0; i--)
        {
            var child = parent.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
    }

    /// <summary>
    /// 整表重建。
    /// </summary>
    private void Render()
    {
        // Needs loaded data; the _rendering check keeps callbacks fired during a rebuild from
        // starting another one.
        if (!_loaded || _disposed || _rendering) return;
        _rendering = true;
        try
        {
            var selected = EventSystem.current?.currentSelectedGameObject;
            // 重建会销毁被选中的控件：先记下它对应的条目，重建完再选回去
            var reselect = selected != null && selected.transform.IsChildOf(_content);
            if (reselect)
            {
                var id = _targets.FirstOrDefault(p => p.Value == selected).Key;
                if (id != null) _selectedId = id;
                // Clears the selection before its object is destroyed, so the EventSystem does not
                // keep pointing at a dead control.
                EventSystem.current?.SetSelectedGameObject(null);
            }

            // Saves the scroll offset so SetPixel can restore it after the content height changes.
            var keep = Math.Max(0f, _content.anchoredPosition.y);
            _scroll.StopMovement();
            _hint.gameObject.SetActive(false);
            ClosePopup();
            Clear(_content);
            Clear(_header);
            // Every toolbar child except the search field is destroyed, so the search keeps its
            // text and focus across rebuilds.
            for (var i = _tools.childCount - 1; i >= 0; i--)
                if (_tools.GetChild(i) != _search.transform)
                {
                    var go = _tools.GetChild(i).gameObject;
                    go.SetActive(false);
                    UnityEngine.Object.Destroy(go);
                }
            _targets.Clear();
            _grid.Clear();
            _width = _root.rect.width;
            // Usable width excludes the 15-unit scrollbar gutter and is at least 1.
            var width = Mathf.Max(1, _width - 15);
            _revision = OverviewLanguageBridge.Revision;
            OverviewUi.Place(_tools, 0, 0f, width, 34);
            OverviewUi.Place(_header, 0, 37f, width, 32);
            // The search box takes 32% of the width within 220–420: width 1000 gives 320, 500
            // gives 220, 2000 gives 420.
            var searchWidth = Mathf.Clamp(width * 0.32f, 220f, 420f);
            OverviewUi.Place(_search.transform as RectTransform, 0, 0f, searchWidth, 32);
            GamepadSupport.MarkSelectable(_search.gameObject, null, null, true);
            _placeholder.text = Loc.T("Search name, mod, description or key", "搜索名称、模组、说明或按键", "搜尋名稱、模組、說明或按鍵");
            // Declared before assignment so the click lambda can capture the button as the popup
            // anchor.
            Button filter = null;
            filter = OverviewUi.Button(_tools, FilterLabel(), () => Popup(filter.transform as RectTransform,
                new (string, Action, bool)[]
                {
                    (Loc.T("All", "全部", "全部"), () => SetFilter(0), true),
                    (Loc.T("Conflicts", "重复", "重複"), () => SetFilter(1), true),
                    (Loc.T("Unbound", "未绑定", "未綁定"), () => SetFilter(2), true)
                }), 96f, 30f, UiActionRole.Edit);
            OverviewUi.Place(filter.transform as RectTransform, searchWidth + 6f, 1f, 96, 30);
            // The next toolbar item starts after the search, a 6-unit gap, the 96-wide filter
            // button and another 6-unit gap.
            var toolsX = searchWidth + 108f;
            Button more = null;
            more = OverviewUi.Button(_tools, Loc.T("More", "更多", "更多"), () => Popup(more.transform as RectTransform,
                new (string, Action, bool)[]
                {
                    (Loc.T("Restore all duplicate warnings", "恢复全部冲突提醒", "恢復全部衝突提醒"),
                        () => { if (Service.ClearIgnored(out var message)) { _status(Loc.T("All duplicate warnings restored.", "已恢复全部冲突提醒。", "已恢復全部衝突提醒。")); Render(); } else _status(message); },
                        State.ignoredHotkeyConflicts.Count > 0),
                    (Loc.T("Reload keybindings", "重新读取快捷键", "重新讀取快捷鍵"),
                        () => { Reload(); _status(Loc.T("Keybindings reloaded.", "已重新读取快捷键。", "已重新讀取快捷鍵。")); },
                        true)
                }), 76f, 30f, UiActionRole.Neutral);
            OverviewUi.Place(more.transform as RectTransform, toolsX, 1f, 76, 30);
            toolsX += 82f;
            var groupRepo = Groups();
            var tree = new GroupTree(groupRepo?.State.groups ?? new List<OverviewGroup>());
            // Grouped layout is used only when a repository is available and it defines at least
            // one group.
            bool groupedMode = groupRepo != null && tree.Flat.Count > 0;
            // 文案反映当前状态：任何一项被收起就显示“展开全部”
            bool allCollapsed = Service.Entries.Select(e => e.Mod.Id).Distinct().Any(m => State.collapsedHotkeyMods.Contains(m))
                || groupedMode && groupRepo.State.groups.Any(g => groupRepo.State.collapsedGroups.Contains(g.id));
            var toggleLabel = allCollapsed ? Loc.T("Expand all", "展开全部", "展開全部") : Loc.T("Collapse all", "收起全部", "收起全部");
            // The toggle fits its label plus 28 units of padding, and is never narrower than 76.
            var toggleWidth = Mathf.Max(76f, Measure(toggleLabel, 15) + 28f);
            var toggle = OverviewUi.Button(_tools, toggleLabel, () => ToggleAllFolds(), toggleWidth, 30f, UiActionRole.Neutral);
            OverviewUi.Place(toggle.transform as RectTransform, toolsX, 1f, toggleWidth, 30);
            toolsX += toggleWidth + 6f;
            Hint(toggle.gameObject, (groupedMode
                ? allCollapsed ? Loc.T("Expand all groups and mods", "展开全部分组与模组", "展開全部分組與模組") : Loc.T("Collapse all groups and mods", "收起全部分组与模组", "收起全部分組與模組")
                : allCollapsed ? Loc.T("Expand all mods", "展开全部模组", "展開全部模組") : Loc.T("Collapse all mods", "收起全部模组", "收起全部模組"))
                + "\n" + Loc.T("Controller: hold RT and press L3.", "手柄：按住 RT 再按 L3。", "手把：按住 RT 再按 L3。"));
            // Left gutter before the name column; entry rows start at x 28, so names sit 20 units
            // inside their row.
            const float strip = 48f;
            // The conflict column is 8% of the width within 32–80; width 600 gives 48.
            var conflictWidth = Mathf.Clamp(width * 0.08f, 32f, 80f);
            // The name column fits the widest entry name or the header, plus the caption inset,
            // clamped to 120 through the larger of 120 and 30% of the width.
            var nameWidth = Mathf.Clamp(Service.Entries.Select(e => Measure(e.Name, 16) + KeyCaptionInset).DefaultIfEmpty(0f)
                    .Append(Measure(Loc.T("Setting", "配置项名", "設定項名"), 16) + KeyCaptionInset).Max(),
                120f, Mathf.Max(120f, width * 0.3f));
            // 三列按键宽度：均分剩余空间，但至少放得下最长的按键文字与列标题
            var keyWidth = Mathf.Min(
                Mathf.Max(52f, Mathf.Min(150f, (width - strip - nameWidth - conflictWidth - Mathf.Min(140f, width * 0.2f)) / 3f)),
                Mathf.Max(74f, Mathf.Max(
                    KeyWidth(Service.Entries.Select(e => e.CurrentLabel).Concat(Service.Entries.Select(e => e.DefaultLabel))),
                    new[]
                    {
                        Loc.T("Keyboard", "键盘按键", "鍵盤按鍵"),
                        Loc.T("Controller", "手柄按键", "手把按鍵"),
                        Loc.T("Mod default", "模组默认", "模組預設")
                    }.Max(s => Measure(s, 16)) + 12f)));
            // Key columns are right-aligned in the order keyboard, conflict, pad, default. With
            // width 1000, keys 100 and conflict 80: keyboard 620, conflict 720, pad 800, default
            // 900, ending exactly at 1000.
            var descriptionX = strip + nameWidth;
            var keyboardX = width - keyWidth * 3 - conflictWidth;
            var conflictX = keyboardX + keyWidth;
            var padX = conflictX + conflictWidth;
            var originalX = padX + keyWidth;
            Label(_header, Loc.T("Setting", "配置项名", "設定項名"), strip, 1, descriptionX - strip - 6f, 30, size: 16);
            Label(_header, Loc.T("Description", "短说明", "短說明"), descriptionX, 1, keyboardX - descriptionX - 6f, 30, size: 16);
            var keyboardHeader = Label(_header, Loc.T("Keyboard", "键盘按键", "鍵盤按鍵"), keyboardX, 1, keyWidth - 4f, 30, size: 16);
            keyboardHeader.alignment = TextAlignmentOptions.Midline;
            var padHeader = Label(_header, Loc.T("Controller", "手柄按键", "手把按鍵"), padX, 1, keyWidth - 4f, 30, PadAccent, 16);
            padHeader.alignment = TextAlignmentOptions.Midline;
            var conflictHeader = Label(_header, Loc.T("Conflict", "冲突", "衝突"), conflictX, 1, conflictWidth - 2f, 30, size: 16);
            conflictHeader.alignment = TextAlignmentOptions.Midline;
            var originalHeader = Label(_header, Loc.T("Mod default", "模组默认", "模組預設"), originalX, 1, keyWidth - 4f, 30, OverviewUi.Green, 16);
            originalHeader.alignment = TextAlignmentOptions.Midline;
            // Column titles shrink between 12 and 16 to fit narrow columns, and show their full
            // text as a hint.
            foreach (var header in new[] { keyboardHeader, padHeader, conflictHeader, originalHeader })
            {
                header.enableAutoSizing = true;
                header.fontSizeMin = 12;
                header.fontSizeMax = 16;
                Hint(header.gameObject, header.text);
            }
            Hint(conflictHeader.gameObject, conflictHeader.text + "\n" + Loc.T("The same key is also used by another mod or the game. The arrow points at the clashing column; click for details.",
                "同一个键也被别的模组或游戏占用。箭头指向冲突的那一栏，点击查看详情。",
                "同一個鍵也被別的模組或遊戲佔用。箭頭指向衝突的那一欄，點擊查看詳情。"));
            Hint(padHeader.gameObject, padHeader.text + "\n" + Loc.T("Controller keys for mods that only read the keyboard are pressed by this mod while you play (not in menus).",
                "只认键盘的模组，局内由本模组替它按下键盘键（菜单里不生效）。",
                "只認鍵盤的模組，局內由本模組替它按下鍵盤鍵（選單裡不生效）。"));
            // Mod Ids must be unique here, since ToDictionary throws on a duplicate key.
            var order = _mods().Select((m, i) => (m.Id, i)).ToDictionary(p => p.Id, p => p.i);
            // Sort order is group row key, then the mod's position in the mod list (unknown mods
            // last), then section, then key.
            var visible = Service.Entries.Where(Matches)
                .OrderBy(e => tree.RowKey(GroupKey(e.Mod)))
                .ThenBy(e => order.TryGetValue(e.Mod.Id, out var row) ? row : int.MaxValue)
                .ThenBy(e => e.Section)
                .ThenBy(e => e.Key)
                .ToList();
            // Folding only hides rows in the unfiltered, unsearched view, so matches inside
            // collapsed mods or groups still show up.
            var foldApplies = _filter == 0 && string.IsNullOrWhiteSpace(_query);
            float y = 0f;
            // Group ids whose header has already been drawn during this rebuild.
            var emitted = new HashSet<string>(StringComparer.Ordinal);

            // 行所属的分组：不分组或分组已不存在时为空
            string GroupKey(OverviewMod mod)
            {
                if (!groupedMode) return "";
                var key = groupRepo.GroupOf(mod.Id);
                return tree.Contains(key) ? key : "";
            }

            // 分组标题，每个分组只摆一次
            void GroupHeader(string id)
            {
                if (!emitted.Add(id)) return;
                var group = tree.Get(id);
                // A missing or unparsable group colour falls back to the muted colour.
                var accent = UnityEngine.ColorUtility.TryParseHtmlString(group?.color ?? "", out var parsed) ? parsed : OverviewUi.Muted;
                var depth = Math.Max(1, tree.Depth(id));
                // Depth 1 has no indent, depth 3 is indented 28 units.
                var inset = (depth - 1) * KeyCaptionInset;
                var collapsed = foldApplies && groupRepo.State.collapsedGroups.Contains(id);
                // 顶层标题比子组厚一些
                var barHeight = depth <= 1 ? 34f : 30f;
                var title = OverviewUi.Panel("Group_" + id, _content, Color.Lerp(
                    ModConfigLook.Surface(new Color(0.10f, 0.11f, 0.12f, 0.95f)),
                    new Color(accent.r, accent.g, accent.b, 0.95f), depth <= 1 ? 0.14f : 0.09f));
                OverviewUi.Place(title, 0f, y, width, barHeight);
                // 每个祖先一根彩条
                float rail = 0;
                int railIndex = 0;
                // Draws one rail per group in the chain, each offset by another inset step; the
                // ungrouped header draws none.
                foreach (var g in group == null ? new List<OverviewGroup>() : tree.Chain(id))
                {
                    var color = UnityEngine.ColorUtility.TryParseHtmlString(g.color, out var c) ? c : OverviewUi.Muted;
                    var bar = OverviewUi.Rail("GroupRail", title, color);
                    var railWidth = GroupRailShape.Width(3f, railIndex);
                    var (rtop, rheight) = GroupRailShape.Vertical(0f, barHeight, railIndex);
                    OverviewUi.Place(bar, rail, rtop, railWidth, rheight);
                    railIndex++;
                    rail = railIndex * KeyCaptionInset;
                }
                Button arrow = null;
                // Opens a new navigation row before the arrow is tracked, so Track places the
                // arrow in it.
                _grid.Add([]);
                arrow = OverviewUi.IconButton(title, collapsed ? "triangle-right" : "triangle-down",
                    () => ToggleGroup(id), width: 22f, height: 26f);
                OverviewUi.Place(arrow.transform as RectTransform, 6f + inset, depth <= 1 ? 3f : 2f, 22f, 26f);
                Track(arrow, "group:" + id);
                arrow.gameObject.AddComponent<OverviewHotkeyTextAction>().ContextRequested = () => GroupMenu(group, arrow.transform as RectTransform);
                var name = group?.name ?? Loc.T("Ungrouped", "未分组", "未分組");
                var nameSize = depth <= 1 ? 20f : depth == 2 ? 18f : 17f;
                var titleWidth = Mathf.Min(width * 0.42f, Measure(name, nameSize) + 10f);
                var barTitle = Label(title, name, 32f + inset, 0, titleWidth, depth <= 1 ? 32 : 28, accent, size: nameSize);
                OverviewUi.ReadableName(barTitle, titleWidth);
                barTitle.richText = false;
                Hint(barTitle.gameObject, (group == null ? name : tree.Path(id, " › "))
                    + "\n" + Loc.T("Click the arrow to fold. Double-click, right-click or Y: group menu.", "点箭头折叠；双击、右键或按 Y：分组菜单。", "點箭頭折疊；雙擊、右鍵或按 Y：分組選單。"));
                barTitle.raycastTarget = true;
                var titleAction = barTitle.gameObject.AddComponent<OverviewHotkeyTextAction>();
                // Double-clicking a real group edits it; double-clicking the ungrouped header
                // opens group management.
                titleAction.DoubleClicked = () => { if (group != null) OpenGroupEditor(group, false); else OpenGroupEditor(null, true); };
                titleAction.ContextRequested = () => GroupMenu(group, arrow.transform as RectTransform);
                // The description fills the width left after the indent, the title and a 42-unit
                // margin, never below zero.
                Label(title, group?.description ?? "", 36f + inset + titleWidth, 0, Math.Max(0, width - titleWidth - inset - 42f),
                    depth <= 1 ? 32 : 28, OverviewUi.Muted, size: KeyCaptionInset);
                // Advances by the bar height plus a 2-unit gap: 36 for top-level headers, 32 for
                // nested ones.
                y += depth <= 1 ? 36f : 32f;
            }

            // GroupBy keeps first-occurrence order, so buckets come out in the sorted order built
            // above.
            foreach (var group in visible.GroupBy(e => GroupKey(e.Mod)))
            {
                var rowGroup = group.Key;
                var inset = 0f;
                Color? rail = null;
                if (groupedMode)
                {
                    // A bucket whose header is hidden by a collapsed group in the tree is skipped
                    // entirely, header and rows.
                    if (foldApplies && rowGroup.Length > 0 && tree.HeaderHidden(rowGroup, groupRepo.State.collapsedGroups)) continue;
                    // 先摆祖先标题再摆本组标题
                    foreach (var parent in tree.Ancestors(rowGroup)) GroupHeader(parent.id);
                    GroupHeader(rowGroup);
                    // A collapsed group still shows its header but none of its mods.
                    if (foldApplies && groupRepo.State.collapsedGroups.Contains(rowGroup)) continue;
                    rail = UnityEngine.ColorUtility.TryParseHtmlString(tree.Get(rowGroup)?.color ?? "", out var railColor) ? railColor : OverviewUi.Muted;
                    // Rows sit one step deeper than their group header: depth 1 gives 14, depth 2
                    // gives 28.
                    inset = KeyCaptionInset + (Math.Max(1, tree.Depth(rowGroup)) - 1) * KeyCaptionInset;
                }
                var innerWidth = width - inset;
                // Entries inside a bucket are already sorted by mod order, so this yields the mods
                // in that same order.
                var modGroups = group.GroupBy(e => e.Mod.Id);
                foreach (var items in modGroups)
                {
                    var mod = items.First().Mod;
                    var folded = foldApplies && State.collapsedHotkeyMods.Contains(mod.Id);
                    var modRow = OverviewUi.Panel("Mod_" + mod.Id, _content, ModConfigLook.Surface(new Color(0.11f, 0.13f, 0.15f, 0.75f)));
                    OverviewUi.Place(modRow, inset, y, innerWidth, 32f);
                    // Each mod header is its own navigation row, holding the fold arrow and, when
                    // tracked, the gear.
                    _grid.Add([]);
                    var arrow = OverviewUi.IconButton(modRow, folded ? "triangle-right" : "triangle-down", () => ToggleMod(mod.Id),
                        width: 20f, height: 24f);
                    OverviewUi.Place(arrow.transform as RectTransform, 4f, 4f, 20f, 24f);
                    Track(arrow, "mod:" + mod.Id);
                    if (rail.HasValue) OverviewUi.Place(OverviewUi.Rail("GroupRail", modRow, rail.Value), 0f, 0f, 2f, 32f);
                    var title = Label(modRow, OverviewLanguageBridge.DisplayNameWithOriginal(mod), 28f,
                        0, innerWidth - 64f, 30, OverviewUi.Ivory, 18);
                    title.richText = true;
                    OverviewUi.ReadableName(title, innerWidth - 64f);
                    Hint(title.gameObject, mod.RawName + (mod.PluginVersion.Length > 0 ? "  v" + mod.PluginVersion : "")
                        + "\n" + mod.Guid);
                    if (_openSettings != null)
                    {
                        // With no _canOpenSettings callback every mod is treated as having
                        // settings.
                        var canSettings = _canOpenSettings?.Invoke(mod) ?? true;
                        var settings = OverviewUi.IconButton(modRow, "gear",
                            () => _openSettings(mod), width: 28f, height: 28f);
                        OverviewUi.Place(settings.transform as RectTransform, innerWidth - 34f, 2f, 28, 28);
                        settings.interactable = canSettings;
                        // An unusable gear is greyed out and left untracked, so it never joins
                        // keyboard or controller navigation.
                        if (canSettings) Track(settings, "settings:" + mod.Id);
                        else foreach (var icon in settings.GetComponentsInChildren<OverviewIconGraphic>()) icon.color = OverviewUi.Muted;
                        var reason = canSettings ? "" : OverviewSettingsNavigator.Unavailable;
                        Hint(settings.gameObject, canSettings ? Loc.T("Open mod settings", "打开模组设置", "開啟模組設定") : reason.Length > 0 ? reason : Loc.T("No ModConfig settings.", "没有 ModConfig 设置项。", "沒有 ModConfig 設定項。"));
                    }
                    y += 34f;
                    // A folded mod keeps its header row but emits no entry rows.
                    if (folded) continue;

                    foreach (var entry in items)
                    {
                        // Every entry row is one navigation row; LinkGrid orders its cells by
                        // screen x, not by the order they were tracked.
                        _grid.Add([]);
                        var row = OverviewUi.Panel("Key_" + entry.Id, _content, ModConfigLook.Surface(new Color(0.1f, 0.11f, 0.13f, 0.45f)));
                        // Entry rows always start at x 28 whatever the group indent, so their
                        // cells line up under the header columns; cell x values subtract the same
                        // 28.
                        OverviewUi.Place(row, 28f, y, width - 28f, 34);
                        var name = Label(row, entry.Name, strip - 28f, 2, descriptionX - strip - 6f, 30, OverviewUi.Ivory, 16);
                        Hint(name.gameObject, entry.Section + " → " + entry.Key);
                        // A single click edits only when a controller is active (the A press);
                        // with a mouse, editing needs the double-click below.
                        var description = TextButton(row, entry.ShortDescription,
                            () => { if (GamepadSupport.IsGamepad) EditDescription(entry); }, descriptionX - 28f, 2, keyboardX - descriptionX - 6f, 30, OverviewUi.Muted);
                        Track(description, entry.Id + ":description");
                        Hint(description.gameObject, entry.ShortDescription + "\n"
                            + Loc.T("Double-click (controller: A) to write a short description in the current language.",
                                "双击（手柄按 A）可为当前语言写一句短说明。", "雙擊（手把按 A）可為目前語言寫一句短說明。"));
                        description.gameObject.AddComponent<OverviewHotkeyTextAction>().DoubleClicked =
                            () => EditDescription(entry);
                        // For a native entry the setting is itself a controller binding, so the
                        // keyboard cell is blank and the pad cell shows the raw value.
                        var native = GamepadCombos.NativeGamepad(entry.Config);
                        var current = KeyButton(row, native ? "" : entry.CurrentLabel, () => Record(entry), keyboardX - 28f, 3,
                            keyWidth - 4f, OverviewUi.Ivory);
                        KeyChipsOn(current, native ? "" : RawKey(entry));
                        Track(current, entry.Id + ":current");
                        Hint(current.gameObject, (native ? Loc.T("This setting is a controller binding; see the controller column.", "这是手柄按键设置，见手柄列。", "這是手把按鍵設定，見手把欄。") : entry.CurrentLabel)
                            + "\n" + Loc.T("Click to record a new key with keyboard and mouse; it is written at once. Right-click for more.",
                                "点击用键鼠录制新按键，录完立即写入；右键更多操作。", "點擊用鍵鼠錄製新按鍵，錄完立即寫入；右鍵更多操作。"));

                        // A recorded combo takes precedence over a native value in the controller
                        // cell.
                        var combo = GamepadCombos.For(entry.Id);
                        var pad = KeyButton(row, "", () => RecordCombo(entry), padX - 28f, 3, keyWidth - 4f,
                            OverviewUi.Ivory);
                        StylePad(pad);
                        if (combo != null) KeyChipsOn(pad, combo);
                        else KeyChipsOn(pad, native ? RawKey(entry) : "");
                        Track(pad, entry.Id + ":pad");
                        Hint(pad.gameObject, ComboHint(entry));
                        pad.gameObject.AddComponent<OverviewHotkeyTextAction>().ContextRequested =
                            () => KeyMenu(entry, pad.transform as RectTransform, KeyColumn.Pad);
                        current.gameObject.AddComponent<OverviewHotkeyTextAction>().ContextRequested =
                            () => KeyMenu(entry, current.transform as RectTransform, KeyColumn.Keyboard);
                        // 箭头指向冲突所在的一栏
                        var conflicted = native ? entry.Conflicts.Count > 0 : entry.Conflicts.Any(c => c.Combo);
                        var gamepadConflict = !native && entry.Conflicts.Any(c => !c.Combo);
                        var warningMark = conflicted && gamepadConflict ? Loc.T("← Duplicate →", "← 重复键 →", "← 重複鍵 →")
                            : conflicted ? Loc.T("Duplicate →", "重复键 →", "重複鍵 →") : Loc.T("← Duplicate", "← 重复键", "← 重複鍵");
                        if (entry.Conflicts.Count > 0)
                        {
                            Button warning = null;
                            warning = TextButton(row, warningMark,
                                () => OpenConflicts(entry, warning.transform as RectTransform),
                                conflictX - 28f, 2, conflictWidth - 2f, 30, new Color(0.95f, 0.65f, 0.35f));
                            Track(warning, entry.Id + ":conflict");
                            warning.gameObject.AddComponent<OverviewHotkeyTextAction>().ContextRequested =
                                () => KeyMenu(entry, warning.transform as RectTransform, KeyColumn.Any);
                            Hint(warning.gameObject, string.Join("\n", entry.Conflicts.Select(k => k.IsGame ? Loc.T("Game: ", "游戏：", "遊戲：") + k.Key + " → " + k.Label
                                : OverviewLanguageBridge.GetDisplayName(k.Mod) + " → " + k.Section + " / " + k.Key + " → " + k.Label)));
                        }
                        // 模组默认列：用手柄时显示手柄默认键，点击移除录下的组合键
                        var showPad = _padDefaults;
                        var defaultLabel = native ? Convert.ToString(entry.Config.DefaultValue) ?? "" : "";
                        Button original = null;
                        // In controller mode, clicking the default cell of a non-native entry asks
                        // before removing the recorded combo; otherwise it restores the mod
                        // default and saves it at once.
                        original = KeyButton(row,
                            showPad ? "" : entry.DefaultLabel, () =>
                            {
                                if (showPad && !native)
                                {
                                    if (original != null) ConfirmRemoveCombo(entry, original.transform as RectTransform);
                                    return;
                                }
                                WriteNow(entry, () => Service.RestoreDefault(entry, out var message) ? null : message);
                            }, originalX - 28f, 3f, keyWidth - 4f, OverviewUi.Green);
                        Track(original, entry.Id + ":default");
                        if (showPad)
                        {
                            StylePad(original);
                            KeyChipsOn(original, native && !OverviewHotkeyAdapter.IsNone(defaultLabel) ? defaultLabel : "");
                        }
                        else KeyChipsOn(original, RawOf(entry.Config.DefaultValue));
                        Hint(original.gameObject, showPad && !native
                            ? Loc.T("This mod has no controller default. Click to remove the combo recorded here (asks first).", "该模组没有手柄默认键。点击移除这里录的组合键（会先确认）。", "該模組沒有手把預設鍵。點擊移除這裡錄的組合鍵（會先確認）。")
                            : entry.DefaultLabel + "\n" + Loc.T("Click to restore the mod's own default; it is written at once.",
                                "点击恢复模组自带的默认键，立即写入。", "點擊恢復模組自帶的預設鍵，立即寫入。"));
                        // Advances by the 34-unit row plus a 2-unit gap.
                        y += 36f;
                    }
                }
            }

            // An empty result shows a single message and gives the content a fixed height of 60.
            if (visible.Count == 0)
            {
                Label(_content, Loc.T("No matching keybindings", "没有符合条件的快捷键", "沒有符合條件的快捷鍵"), 20f, 12f, width - 40f, 35, OverviewUi.Muted);
                y = 60f;
            }
            // The content stretches horizontally, so only the y size matters; it sets the
            // scrollable height.
            _content.sizeDelta = new Vector2(0, y);
            // 恢复重建前的滚动位置
            SetPixel(keep);
            if (reselect)
            {
                // If the remembered control no longer exists, falls back to the first registered
                // target so the controller keeps a selection.
                if (_targets.TryGetValue(_selectedId, out var target)) EventSystem.current?.SetSelectedGameObject(target);
                else EventSystem.current?.SetSelectedGameObject(_targets.Values.FirstOrDefault());
            }
            // Both linkers read the freshly filled _targets and _grid, so they must run after all
            // rows exist.
            LinkToolbarNavigation();
            LinkGrid();
            // 选中任一控件时把它滚进可见范围
            foreach (var selectable in _content.GetComponentsInChildren<Selectable>(false))
                if (selectable.GetComponent<ScrollFollow>() == null)
                {
                    var follow = selectable.gameObject.AddComponent<ScrollFollow>();
                    var rect = (RectTransform)selectable.transform;
                    follow.Selected = () => EnsureVisible(rect);
                }
        }
        finally { _rendering = false; }

        // Width needed by the widest key label at size 15 plus 16 of padding, or 74 when there are
        // no labels.
        float KeyWidth(IEnumerable<string> labels)
        {
            return labels.Select(s => Measure(s, 15) + 16).DefaultIfEmpty(74).Max();
        }
    }

    /// <summary>
    /// Filters by mode first; the search then matches one newline-joined string of names, section,
    /// mod names, description, both key labels and any combo label.
    /// </summary>
    private bool Matches(OverviewHotkeyEntry e)
    {
        if (_filter == 1 && e.Conflicts.Count == 0 || _filter == 2 && !e.IsUnbound) return false;
        if (string.IsNullOrWhiteSpace(_query)) return true;
        var combo = GamepadCombos.For(e.Id);
        var text = e.Name + "\n" + e.Key + "\n" + e.Section + "\n" + OverviewLanguageBridge.GetDisplayName(e.Mod) + "\n" + e.Mod.RawName + "\n" + e.ShortDescription + "\n" + e.CurrentLabel + "\n" + e.DefaultLabel + (combo != null ? "\n" + GamepadCombos.Label(combo) : "");
        return OverviewSearchText.MatchesText(_query, text);
    }

    /// <summary>
    /// 按提示层的字体测量文字宽度，再按字号换算。
    /// </summary>
    private float Measure(string s, float size)
    {
        return _hintText.GetPreferredValues(s).x * size / Math.Max(1, _hintText.fontSize);
    }

    private string FilterLabel()
    {
        return _filter switch
        {
            1 => Loc.T("Conflicts", "重复", "重複"),
            2 => Loc.T("Unbound", "未绑定", "未綁定"),
            _ => Loc.T("All", "全部", "全部")
        };
    }

    /// <summary>
    /// Changing the filter always rebuilds; the filter button's caption comes from FilterLabel on
    /// that rebuild.
    /// </summary>
    private void SetFilter(int filter)
    {
        _filter = filter;
        Render();
    }

    /// <summary>
    /// Text shrinks from the requested size down to 40% of the height, kept within 8–12 (height 30
    /// gives 12, height 20 gives 8), before the ellipsis appears.
    /// </summary>
    private TextMeshProUGUI Label(Transform parent, string text, float x, float y,
        float width, float height, Color? color = null, float size = 16)
    {
        var label = OverviewUi.Text(parent, text, size);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.color = color ?? OverviewUi.Ivory;
        // 开启自适应字号：正文先自行缩小，极小时才出现省略号
        label.enableAutoSizing = true;
        label.fontSizeMin = Mathf.Min(size, Mathf.Clamp(height * 0.4f, 8, 12));
        label.fontSizeMax = size;
        label.overflowMode = TextOverflowModes.Ellipsis;
        OverviewUi.Place(label.rectTransform, x, y, Math.Max(1, width), height);
        return label;
    }

    /// <summary>
    /// A transparent Image provides the hit area and target graphic, so the control looks like
    /// plain text but can be clicked and selected.
    /// </summary>
    private Button TextButton(Transform parent, string text, Action action, float x, float y,
        float width, float height, Color color)
    {
        var host = OverviewUi.Rect("TextAction", parent);
        OverviewUi.Place(host, x, y, width, height);
        var target = host.gameObject.AddComponent<Image>();
        target.color = Color.clear;
        var button = host.gameObject.AddComponent<Button>();
        button.targetGraphic = target;
        button.onClick.AddListener(() => action());
        Label(host, text, 0f, 0f, width, height, color);
        return button;
    }

    /// <summary>
    /// Key buttons are at least 20 wide and 28 high. Their text never wraps, shrinks from 15 to 10,
    /// and is inset by the caption inset on both sides.
    /// </summary>
    private Button KeyButton(Transform parent, string label, Action action, float x, float y,
        float width, Color color)
    {
        var button = OverviewUi.Button(parent, label, action, Math.Max(20f, width), 28f, UiActionRole.Neutral);
        OverviewUi.Place(button.transform as RectTransform, x, y, Math.Max(20f, width), 28f);
        foreach (var text in button.GetComponentsInChildren<TMP_Text>())
        {
            text.color = color;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10;
            text.fontSizeMax = 15;
            text.fontSize = 15;
            text.margin = new Vector4(KeyCaptionInset, 0, KeyCaptionInset, 0);
        }
        return button;
    }

    /// <summary>
    /// 工具条按从左到右的顺序互连，向下落到当前选中的条目（或第一个可选格）。
    /// </summary>
    private void LinkToolbarNavigation()
    {
        var tools = _tools.GetComponentsInChildren<Selectable>(false)
            .Where(s => s.transform.parent == _tools && s.IsActive())
            .OrderBy(s => ((RectTransform)s.transform).anchoredPosition.x)
            .ToList();
        var below = _targets.TryGetValue(_selectedId, out var remembered) && remembered != null && remembered.activeInHierarchy
            ? remembered.GetComponent<Selectable>() : null;
        if (below is null)
            below = _targets.Values.Select(go => go != null ? go.GetComponent<Selectable>() : null)
                .FirstOrDefault(s => s != null && s.IsActive());
        for (var i = 0; i < tools.Count; i++)
            tools[i].navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = i > 0 ? tools[i - 1] : null,
                selectOnRight = i + 1 < tools.Count ? tools[i + 1] : null,
                selectOnDown = below,
                selectOnUp = ToolbarAbove?.Invoke(tools[i])
            };
    }

    /// <summary>
    /// 把矩阵连成导航：左右在行内走且不卷绕，上下走到相邻行里横坐标最近的格，
    /// 首行向上回到工具条。
    /// </summary>
    private void LinkGrid()
    {
        var rows = _grid
            .Select(row => row.Where(s => s != null && s.gameObject.activeSelf && s.IsInteractable()).OrderBy(CenterX).ToList())
            .Where(row => row.Count > 0)
            .ToList();
        var tools = _tools.GetComponentsInChildren<Selectable>(true)
            .Where(s => s.transform.parent == _tools && s.gameObject.activeSelf)
            .ToList();
        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < rows[r].Count; c++)
            {
                var cell = rows[r][c];
                // Copies the loop index so each handler keeps its own row.
                var rowIndex = r;
                cell.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnLeft = c > 0 ? rows[r][c - 1] : null,
                    selectOnRight = c + 1 < rows[r].Count ? rows[r][c + 1] : null
                };
                var move = cell.GetComponent<HotkeyGridMove>();
                if (move == null) move = cell.gameObject.AddComponent<HotkeyGridMove>();
                // Returning true consumes the move, including at the bottom edge where there is no
                // next row, so the default navigation never takes over.
                move.Move = direction =>
                {
                    if (direction != MoveDirection.Up && direction != MoveDirection.Down) return false;
                    // The sticky x keeps the column across rows of different shapes. Moving down
                    // from a pad cell through a mod header (arrow and gear only) lands on the
                    // gear, and the next row down returns to the pad cell instead of drifting to
                    // the gear's x.
                    var x = _stickyX ?? CenterX(cell);
                    var targetRow = rowIndex + (direction == MoveDirection.Down ? 1 : -1);
                    // Moving up from the first row picks the toolbar control nearest in x; moving
                    // past the last row finds nothing.
                    var next = targetRow < 0
                        ? tools.Where(t => t != null && t.IsActive()).OrderBy(t => Math.Abs(CenterX(t) - x)).FirstOrDefault()
                        : targetRow < rows.Count
                            ? rows[targetRow].Where(t => t != null).OrderBy(t => Math.Abs(CenterX(t) - x)).FirstOrDefault()
                            : null;
                    if (next == null) return true;
                    if (targetRow >= 0)
                    {
                        // The sticky x is kept only for moves inside the grid; _gridMoving stops
                        // the Selected callback from clearing it during this selection change.
                        _stickyX = x;
                        _gridMoving = true;
                    }
                    try { EventSystem.current?.SetSelectedGameObject(next.gameObject); }
                    finally { _gridMoving = false; }
                    return true;
                };
            }
        }
    }

    /// <summary>
    /// Uses world-space x, so cells in rows with different indents compare by where they actually
    /// appear on screen.
    /// </summary>
    private static float CenterX(Selectable s)
    {
        var rect = (RectTransform)s.transform;
        return rect.TransformPoint(rect.rect.center).x;
    }

    /// <summary>
    /// Selects the remembered control when it is shown, otherwise the first shown target; does
    /// nothing without a controller.
    /// </summary>
    public void FocusForGamepad()
    {
        if (!GamepadSupport.IsGamepad) return;
        var target = _targets.TryGetValue(_selectedId, out var remembered) && remembered != null && remembered.activeInHierarchy
            ? remembered
            : _targets.Values.FirstOrDefault(go => go != null && go.activeInHierarchy);
        if (target != null) EventSystem.current?.SetSelectedGameObject(target);
    }

    /// <summary>
    /// Remove returning false means the mod was expanded, so it is added to collapse it; the arrow
    /// of that mod is reselected after the rebuild.
    /// </summary>
    private void ToggleMod(string id)
    {
        if (!State.collapsedHotkeyMods.Remove(id)) State.collapsedHotkeyMods.Add(id);
        SaveState();
        _selectedId = "mod:" + id;
        Render();
        if (_targets.TryGetValue(_selectedId, out var target)) EventSystem.current?.SetSelectedGameObject(target);
    }

    /// <summary>
    /// With no argument the action follows the toolbar label: if anything is collapsed, everything
    /// expands, otherwise every listed mod and every group collapses. The status message speaks of
    /// groups whenever groups exist.
    /// </summary>
    private void ToggleAllFolds(bool? expand = null)
    {
        var repo = Groups();
        var groups = repo?.State.groups.Select(g => g.id).ToList() ?? new List<string>();
        var mods = Service.Entries.Select(e => e.Mod.Id).Distinct().ToList();
        var open = expand ?? (mods.Any(State.collapsedHotkeyMods.Contains)
            || repo != null && groups.Any(repo.State.collapsedGroups.Contains));
        State.collapsedHotkeyMods.Clear();
        if (!open) State.collapsedHotkeyMods.AddRange(mods);
        SaveState();
        // Group fold state is written only when there are groups to change.
        if (repo != null && groups.Count > 0)
        {
            repo.State.collapsedGroups.Clear();
            if (!open) repo.State.collapsedGroups.AddRange(groups);
            SaveGroups(repo);
        }
        Render();
        _status(groups.Count > 0
            ? open ? Loc.T("All groups expanded.", "已展开全部分组。", "已展開全部分組。") : Loc.T("All groups collapsed.", "已收起全部分组。", "已收起全部分組。")
            : open ? Loc.T("All mods expanded.", "已展开全部模组。", "已展開全部模組。") : Loc.T("All mods collapsed.", "已收起全部模组。", "已收起全部模組。"));
    }

    /// <summary>
    /// A failed save is logged and otherwise ignored; the in-memory fold state stays in effect.
    /// </summary>
    private void SaveState()
    {
        try { HotkeyPageState.Save(); }
        catch (Exception ex) { Plugin.Log.LogWarning("[快捷键] 保存 hotkeys.json 失败：" + ex.Message); }
    }

    /// <summary>
    /// Any exception from the repository factory is logged once and treated as no grouping.
    /// </summary>
    private OverviewRepository Groups()
    {
        try { return GroupRepository?.Invoke(); }
        catch (Exception ex)
        {
            if (!_groupsWarned)
            {
                _groupsWarned = true;
                Plugin.Log.LogWarning("[快捷键] 读取分组失败，按不分组显示：" + ex.Message);
            }
            return null;
        }
    }

    /// <summary>
    /// A failed save is reported in the status line; the in-memory state is kept.
    /// </summary>
    private void SaveGroups(OverviewRepository repo)
    {
        try { repo.Save(); }
        catch (Exception ex) { _status(Loc.T("Could not save the group fold state: ", "分组折叠状态保存失败：", "分組折疊狀態儲存失敗：") + ex.Message); }
    }

    /// <summary>
    /// Without a repository nothing happens. Otherwise the group's fold state flips and its arrow
    /// is reselected after the rebuild.
    /// </summary>
    private void ToggleGroup(string id)
    {
        var repo = Groups();
        if (repo == null) return;
        if (!repo.State.collapsedGroups.Remove(id)) repo.State.collapsedGroups.Add(id);
        SaveGroups(repo);
        _selectedId = "group:" + id;
        Render();
        if (_targets.TryGetValue(_selectedId, out var target)) EventSystem.current?.SetSelectedGameObject(target);
    }

    /// <summary>
    /// 打开分组编辑或分组管理；对话框关闭后用手柄时重新聚焦。
    /// </summary>
    private void OpenGroupEditor(OverviewGroup group, bool manage)
    {
        _refocusAfterDialog = true;
        // Both paths set _refocusAfterDialog first, so the controller regains list focus once the
        // dialog closes.
        if (manage) { ManageGroups?.Invoke(); return; }
        EditGroup?.Invoke(group);
    }

    /// <summary>
    /// "Manage groups" is always offered; "Edit group" only for a real group, not the ungrouped
    /// header.
    /// </summary>
    private void GroupMenu(OverviewGroup group, RectTransform anchor)
    {
        var items = new List<(string, Action, bool)>
        {
            (Loc.T("Manage groups", "管理分组", "管理分組"), () => OpenGroupEditor(null, true), true)
        };
        if (group != null) items.Add((Loc.T("Edit group", "编辑分组", "編輯分組"), () => OpenGroupEditor(group, false), true));
        Popup(anchor, items);
    }

    /// <summary>
    /// 登记可选格：记入当前行的导航矩阵，选中时记住条目并滚进可见范围。
    /// </summary>
    private void Track(Button button, string id)
    {
        // A later Track with the same id replaces the earlier mapping. Cells join the current grid
        // row only during a rebuild with at least one row open.
        _targets[id] = button.gameObject;
        if (_rendering && _grid.Count > 0) _grid[^1].Add(button);
        button.gameObject.AddComponent<OverviewHotkeyFocus>().Selected = () =>
        {
            _selectedId = id;
            // A selection made by any means other than a grid move drops the sticky column.
            if (!_gridMoving) _stickyX = null;
            EnsureVisible(button.transform as RectTransform);
        };
        GamepadSupport.MarkSelectable(button.gameObject, null, null, true);
    }

    /// <summary>
    /// Skipped when closed or mid-rebuild. Bounds are turned into downward offsets inside the
    /// content. With offset 200 and viewport 400, a control spanning 650–684 ends below 600, so the
    /// offset becomes 284.
    /// </summary>
    private void EnsureVisible(RectTransform rect)
    {
        if (!_opened || _rendering) return;
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        float top = -_content.InverseTransformPoint(corners[1]).y;
        float bottom = -_content.InverseTransformPoint(corners[0]).y;
        float offset = _content.anchoredPosition.y;
        if (top < offset) SetPixel(top);
        else if (bottom > offset + _viewport.rect.height) SetPixel(bottom - _viewport.rect.height);
    }

    /// <summary>
    /// 悬停时提示跟随鼠标，选中时提示贴在控件旁。
    /// </summary>
    private void Hint(GameObject target, string text)
    {
        // Blank texts get no hint. Hover shows the hint at the pointer and selection shows it
        // beside the control; both leaving events hide it.
        if (string.IsNullOrWhiteSpace(text)) return;
        var anchor = (RectTransform)target.transform;
        var hover = target.AddComponent<OverviewHover>();
        hover.Enter = () => ShowHint(text, anchor, true);
        hover.Exit = () => _hint.gameObject.SetActive(false);
        var focus = target.AddComponent<OverviewHotkeyFocus>();
        focus.Selected = () => ShowHint(text, anchor, false);
        focus.Deselected = () => _hint.gameObject.SetActive(false);
        // Raycasts are switched on so plain labels still receive hover events.
        if (target.GetComponent<Graphic>() != null) target.GetComponent<Graphic>().raycastTarget = true;
    }

    private void ShowHint(string text, RectTransform anchor, bool followsPointer)
    {
        // Rich text is enabled only for texts containing a colour tag, so key names with angle
        // brackets display literally elsewhere.
        if (!_opened) return;
        // 只有带颜色标记的提示才开启富文本
        _hintText.richText = text.Contains("<color=#");
        _hintText.text = text;
        _hintAnchor = anchor;
        _hintFollowsPointer = followsPointer;
        PositionHint();
        _hint.gameObject.SetActive(true);
        // Moving the hint to the last sibling draws it above rows and toolbar.
        _hint.SetAsLastSibling();
    }

    /// <summary>
    /// 把提示摆在指针或锚点控件的右下方，放不下时翻到上方，并限制在窗口内。
    /// </summary>
    private void PositionHint()
    {
        // The hint is 180–650 wide. Its height fits the wrapped text plus 20, at least 50 and at
        // most 45% of the root height.
        var hintWidth = Math.Min(650f, Math.Max(180f, _root.rect.width - 30f));
        var hintHeight = Math.Min(_root.rect.height * 0.45f,
            Math.Max(50f, _hintText.GetPreferredValues(_hintText.text, hintWidth - 20f, 0f).y + 20f));
        Vector2 point;
        // Pointer mode converts the mouse position with the canvas camera, or with no camera for
        // an overlay canvas; focus mode uses the anchor's bottom-left corner.
        if (_hintFollowsPointer)
        {
            var canvas = _root.GetComponentInParent<Canvas>()?.rootCanvas;
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            var screen = Mouse.current != null ? Mouse.current.position.ReadValue() : (Vector2)UnityEngine.Input.mousePosition;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screen, camera, out point)) return;
        }
        else
        {
            if (_hintAnchor == null) return;
            var corners = new Vector3[4];
            _hintAnchor.GetWorldCorners(corners);
            point = _root.InverseTransformPoint(corners[0]);
        }
        // x and y are offsets from the root's top-left, 16 right and 18 below the point. If the
        // hint would overrun the bottom it flips above the point, and both axes are then clamped 5
        // units inside the root.
        var x = point.x - _root.rect.xMin + 16f;
        var y = _root.rect.yMax - point.y + 18f;
        if (y + hintHeight > _root.rect.height - 5f) y = _root.rect.yMax - point.y - hintHeight - 12f;
        OverviewUi.Place(_hint,
            Mathf.Clamp(x, 5f, Math.Max(5f, _root.rect.width - hintWidth - 5f)),
            Mathf.Clamp(y, 5f, Math.Max(5f, _root.rect.height - hintHeight - 5f)),
            hintWidth, hintHeight);
    }

    /// <summary>
    /// The operation returns null or empty on success and an error message otherwise. Success
    /// reports the new label and rebuilds; failure only reports, appending the suffix either way.
    /// </summary>
    private void WriteNow(OverviewHotkeyEntry entry, Func<string> operation, string suffix = "")
    {
        var error = operation();
        if (!string.IsNullOrEmpty(error))
        {
            _status(error + suffix);
            return;
        }
        _status(Loc.F("Saved: {0} / {1} = {2}.", "已保存：{0} / {1} = {2}。", "已儲存：{0} / {1} = {2}。",
            new object[] { OverviewLanguageBridge.GetDisplayName(entry.Mod), entry.Name, entry.CurrentLabel }) + suffix);
        Render();
    }

    /// <summary>
    /// 把按键文字换成一排键帽。
    /// </summary>
    private void KeyChipsOn(Button button, string label)
    {
        var text = button.GetComponentInChildren<TMP_Text>(true);
        if (text == null) return;
        var formRect = text.transform.parent as RectTransform;
        text.text = "";
        var tokens = new List<(string text, bool soft)>();
        foreach (var part in label.Split('+').Select(x => x.Trim()).Where(x => x.Length > 0))
            tokens.Add(KeyChips.Describe(part));
        var holder = OverviewUi.Rect("KeyChips", formRect);
        OverviewUi.Fill(holder, 0);
        if (tokens.Count == 0)
            KeyChips.Build(holder, [(Loc.T("Not set", "未设置", "未設定"), false)], text.font, 24f, false, true, KeyCaptionInset, true, true);
        else KeyChips.Build(holder, tokens, text.font, 24f, false, true, 15f, false, true);
        Frameless(button);
    }

    /// <summary>
    /// Each combo button becomes a chip; the held flag tells KeyChips.Build whether some buttons
    /// are held before the trigger.
    /// </summary>
    private void KeyChipsOn(Button button, GamepadCombos.Item combo)
    {
        var text = button.GetComponentInChildren<TMP_Text>(true);
        if (text == null) return;
        var formRect = text.transform.parent as RectTransform;
        text.text = "";
        var tokens = GamepadCombos.ButtonsOf(combo).Select(b => (GamepadCombos.ButtonName(b), true)).ToList();
        var holder = OverviewUi.Rect("KeyChips", formRect);
        OverviewUi.Fill(holder, 0);
        KeyChips.Build(holder, tokens, text.font, 24f, combo.held.Count > 0, true, 15f, false, true);
        Frameless(button);
    }

    /// <summary>
    /// 去掉按钮自带的底图与过渡效果，只留一层透明的命中面。
    /// </summary>
    private static void Frameless(Button button)
    {
        var action = button.GetComponent<UiActionStyle>();
        if (action != null) { action.enabled = false; UnityEngine.Object.Destroy(action); }
        foreach (var image in button.GetComponentsInChildren<Image>(true))
        {
            if (image.gameObject.name != "MCE_KeyHit") image.enabled = false;
        }
        if (button.transform.Find("MCE_KeyHit") == null)
        {
            var face = OverviewUi.Rect("MCE_KeyHit", button.transform);
            OverviewUi.Fill(face, 0);
            face.SetAsFirstSibling();
            var image = face.gameObject.AddComponent<Image>();
            image.color = Color.clear;
            image.raycastTarget = true;
            button.targetGraphic = image;
        }
        button.transition = Selectable.Transition.None;
    }

    private static string RawKey(OverviewHotkeyEntry entry) => RawOf(entry.Config.BoxedValue);

    /// <summary>
    /// A KeyboardShortcut becomes its modifiers and main key joined with " + ", or empty when the
    /// main key is None. Any other value is converted to a string and emptied when the adapter
    /// reads it as none.
    /// </summary>
    private static string RawOf(object value)
    {
        if (value is KeyboardShortcut shortcut)
            return shortcut.MainKey == KeyCode.None ? "" : string.Join(" + ",
                shortcut.Modifiers.Select(m => m.ToString()).Append(shortcut.MainKey.ToString()));
        var raw = Convert.ToString(value) ?? "";
        return OverviewHotkeyAdapter.IsNone(raw) ? "" : raw;
    }

    /// <summary>
    /// Recolours the panel, text and icons in controller colours and removes the action style so it
    /// cannot restore its own colours.
    /// </summary>
    private static void StylePad(Button button)
    {
        var menuButton = button.GetComponent<PeakMenuButton>();
        if (menuButton != null && menuButton.Panel != null) menuButton.Panel.color = PadFace;
        foreach (var text in button.GetComponentsInChildren<TMP_Text>(true)) text.color = PadAccent;
        foreach (var icon in button.GetComponentsInChildren<OverviewIconGraphic>(true)) icon.color = PadAccent;
        var style = button.GetComponent<UiActionStyle>();
        if (style != null) UnityEngine.Object.Destroy(style);
    }

    private static string StillRecording => " " + Loc.T("Still recording: press another button to replace it, hold B for 1 second to finish.", "仍在录制：再按其他键可覆盖，长按 B 1 秒结束。", "仍在錄製：再按其他鍵可覆蓋，長按 B 1 秒結束。");

    /// <summary>
    /// 组合键没能保存到 gamepad-combos.json 时提醒用户。
    /// </summary>
    private static string ComboSaveNote()
    {
        // Appended to combo messages only when the last combo save failed.
        return GamepadCombos.LastSaveFailed ? " " + Loc.T("(Could not save gamepad-combos.json; this change is lost after a restart.)", "（未能保存到 gamepad-combos.json，重启后会丢失。）", "（未能儲存到 gamepad-combos.json，重新啟動後會遺失。）") : "";
    }

    /// <summary>
    /// Resets recording state, unlocks the controller, hides the ring and restores the saved
    /// navigation setting. It is called from OnClosed, from error handling and when B is held.
    /// </summary>
    private void EndComboRecording()
    {
        _comboRecording = false;
        _comboEntry = null;
        _take.Clear();
        GamepadLock.End();
        ComboRecordingActive = false;
        HoldRing.Hide(_root);
        // 恢复录制前的导航事件设置
        var es = EventSystem.current;
        if (es != null) es.sendNavigationEvents = _navigationBefore;
    }

    /// <summary>
    /// One frame of controller recording. Each press is stored at once as the trigger, with the
    /// buttons still held (up to three, in the order they went down) as the combo; recording goes
    /// on, so a later press replaces it. B is decided when it is let go: tapped it is recorded,
    /// held for one second (the ring shows how far) it ends recording, and pressed with other
    /// buttons it is one of the held buttons.
    /// </summary>
    private void TickComboRecording()
    {
        // Recording cannot continue without its entry or without a controller.
        if (_comboEntry == null || Gamepad.current == null)
        {
            EndComboRecording();
            _status(Loc.T("Recording stopped: no controller.", "录制已停止：没有手柄。", "錄製已停止：沒有手把。"));
            return;
        }
        _pressBuffer.Clear();
        // Presses are collected by the controller lock, since the game and UI do not see them
        // while recording.
        GamepadLock.DrainPresses(_pressBuffer);
        foreach (var name in _pressBuffer)
        {
            // A B press is not stored yet: its meaning depends on how long it is held. Any other
            // press stores a combo at once and cancels a pending B.
            if (name == "buttonEast") _bDownAt = Time.unscaledTime;
            else { _bDownAt = -1; StoreCombo(name); }
            // Press order is kept so held buttons are listed in the order they went down.
            if (!_take.Contains(name)) _take.Add(name);
        }
        if (_bDownAt >= 0)
        {
            var held = Time.unscaledTime - _bDownAt;
            // B released before one second counts as an ordinary press and is stored as the
            // trigger.
            if (!GamepadLock.Pressed("buttonEast")) { _bDownAt = -1; StoreCombo("buttonEast"); }
            else if (held >= 1f)
            {
                EndComboRecording();
                _status(Loc.T("Recording finished.", "录制结束。", "錄製結束。"));
                return;
            }
            HoldRing.Show(_root, _bDownAt >= 0 ? held : 0f);
        }
        else HoldRing.Show(_root, 0f);
        // Released buttons are dropped so only buttons still held can become part of a later
        // combo.
        _take.RemoveAll(name => !GamepadLock.Pressed(name));
    }

    private void StoreCombo(string button)
    {
        // Held buttons are the other tracked buttons still pressed, limited to MaxButtons − 1.
        // With X and Y held in that order and A pressed, the combo is held [X, Y] with trigger A.
        var entry = _comboEntry;
        var held = _take.Where(name => name != button && GamepadLock.Pressed(name)).Take(GamepadComboRules.MaxButtons - 1).ToList();
        var replaced = GamepadCombos.Set(entry.Id, entry.Guid, entry.Section, entry.Key, held, button);
        // Conflicts are recomputed at once so the new combo's clashes show on the next rebuild.
        Service.RefreshConflicts();
        var label = string.Join(" + ", held.Append(button).Select(GamepadCombos.ButtonName));
        var note = replaced != null ? " " + Loc.T("The same combo was taken off another keybinding.", "已从另一个快捷键上移走同一组合。", "已從另一個快捷鍵上移走同一組合。") : "";
        _status(Loc.F("Controller hotkey set: {0}.", "已设置手柄快捷键：{0}。", "已設定手把快捷鍵：{0}。", new object[] { label }) + note + StillRecording + ComboSaveNote());
        // Marks dirty instead of rendering, because Tick postpones the rebuild until recording
        // ends.
        _dirty = true;
    }

    /// <summary>
    /// 手柄手势：按住层键时左右翻页、L3 展开/收起全部；否则 L3 折叠当前分组或模组。
    /// </summary>
    private void ListGestures()
    {
        var pad = Gamepad.current;
        if (pad == null) return;
        if (_gestureFrame == Time.frameCount) return;
        _gestureFrame = Time.frameCount;
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (GamepadIntent.Layer)
        {
            switch (GamepadIntent.PressedDirection())
            {
                case MoveDirection.Left: PageBy(-1); break;
                case MoveDirection.Right: PageBy(1); break;
            }
            if (pad.leftStickButton.wasPressedThisFrame) ToggleAllFoldsGuarded();
            return;
        }
        if (!pad.leftStickButton.wasPressedThisFrame || selected == null) return;
        var id = _targets.FirstOrDefault(p => p.Value == selected).Key ?? "";
        // Ids starting with "group:" carry the group id after the 6-character prefix.
        if (id.StartsWith("group:", StringComparison.Ordinal)) { ToggleGroup(id[6..]); return; }
        var mod = ModOf(selected);
        if (mod.Length > 0) ToggleMod(mod);
    }

    /// <summary>
    /// 当前选中格所在行的模组 id。
    /// </summary>
    private string ModOf(GameObject selected)
    {
        var id = _targets.FirstOrDefault(p => p.Value == selected).Key ?? "";
        if (id.StartsWith("mod:", StringComparison.Ordinal)) return id[4..];
        if (id.StartsWith("settings:", StringComparison.Ordinal)) return id[9..];
        // 键位行上的格以“条目 id:列”登记
        var split = id.IndexOf(':');
        if (split <= 0) return "";
        var entryId = id[..split];
        return Service.Entries.FirstOrDefault(e => e.Id == entryId)?.Mod.Id ?? "";
    }

    /// <summary>
    /// Ignored if already running, during a rebuild, or within 0.3 seconds of the last run. Runs
    /// over 500 ms are logged with the number of targets.
    /// </summary>
    private void ToggleAllFoldsGuarded()
    {
        if (_foldingAll || _rendering ||
            !OverviewPadSteps.Cooled(Time.unscaledTime, _lastFoldAllAt, 0.3f)) return;
        _foldingAll = true; _lastFoldAllAt = Time.unscaledTime;
        var stopwatch = Stopwatch.StartNew();
        try { ToggleAllFolds(); }
        finally
        {
            _foldingAll = false;
            if (stopwatch.ElapsedMilliseconds > 500)
                Plugin.Log.LogWarning("[快捷键] 全部展开 / 收起用了 " + stopwatch.ElapsedMilliseconds + " ms" +
                    "（" + _targets.Count + " 个可选格）。");
        }
    }

    /// <summary>
    /// 翻一页并选中新视野里最靠上的可选格。
    /// </summary>
    private void PageBy(int step)
    {
        var page = _viewport.rect.height;
        SetPixel(_content.anchoredPosition.y + step * page * 0.9f);
        var corners = new Vector3[4];
        _viewport.GetWorldCorners(corners);
        float top = corners[1].y, bottom = corners[0].y;
        var next = _targets.Values
            .Where(g => g != null && g.activeInHierarchy && g.transform.position.y < top && g.transform.position.y > bottom)
            .OrderByDescending(g => g.transform.position.y).FirstOrDefault();
        if (next != null) EventSystem.current?.SetSelectedGameObject(next);
    }

    /// <summary>
    /// Describes the current controller binding, then the recording instructions.
    /// </summary>
    private string ComboHint(OverviewHotkeyEntry entry)
    {
        var current = GamepadCombos.For(entry.Id) is { } item ? Loc.F("Controller hotkey: {0}", "已分配的手柄快捷键：{0}", "已分配的手把快捷鍵：{0}", new object[] { GamepadCombos.Label(item) })
            : GamepadCombos.NativeGamepad(entry.Config) ? Loc.T("This setting is the mod's own controller key.", "这是模组自己的手柄按键设置。", "這是模組自己的手把按鍵設定。")
            : Loc.T("No controller hotkey yet.", "尚未分配手柄快捷键。", "尚未分配手把快捷鍵。");
        return current + "\n\n" + Loc.T("Press A to record. Hold any buttons first, then press the last one, to record a combo (up to 4 buttons).",
            "按 A 开始录制。先按住任意几个键、再按最后一个键，就录成组合键（最多 4 个键）。", "按 A 開始錄製。先按住任意幾個鍵、再按最後一個鍵，就錄成組合鍵（最多 4 個鍵）。")
            + "\n" + Loc.T("* The buttons held first still reach the game; only the last button is hidden from it. Steam Input's action sets or chords can do this without the mod.",
                "* 先按住的键游戏仍会读到，只有最后一个键对游戏屏蔽。也可以改用 Steam 输入自带的动作集或组合键。", "* 先按住的鍵遊戲仍會讀到，只有最後一個鍵對遊戲屏蔽。也可以改用 Steam 輸入內建的動作集或組合鍵。");
    }

    /// <summary>
    /// Only starts with a controller active. Recording locks the controller, releases held
    /// navigation and turns off navigation events until EndComboRecording restores the saved value.
    /// </summary>
    private void RecordCombo(OverviewHotkeyEntry entry)
    {
        if (!GamepadSupport.IsGamepad)
        {
            _status(Loc.T("Controller keys are set with a controller.", "手柄快捷键需使用手柄设置。", "手把快捷鍵需使用手把設定。"));
            return;
        }
        ClosePopup();
        _comboRecording = true; _comboEntry = entry; _bDownAt = -1; _take.Clear();
        GamepadIntent.ReleaseAll();
        // 录制期间关掉导航事件，录完再恢复
        var eventSystem = EventSystem.current;
        _navigationBefore = eventSystem == null || eventSystem.sendNavigationEvents;
        if (eventSystem != null) eventSystem.sendNavigationEvents = false;
        GamepadLock.Begin(_root.gameObject);
        ComboRecordingActive = true;
        _status(Loc.T("Recording (controller locked): press a button, or hold buttons first and then press the last one for a combo. Hold B for 1 second to exit.", "录制中（手柄已锁定）：按下一个键；或先按住若干键再按最后一个键，录成组合键。长按 B 1 秒退出。", "錄製中（手把已鎖定）：按下一個鍵；或先按住若干鍵再按最後一個鍵，錄成組合鍵。長按 B 1 秒退出。"));
        HoldRing.Show(_root, 0f);
    }

    /// <summary>
    /// Keyboard recording needs keyboard and mouse. A captured value is written through the service
    /// at once; cancelling only reports.
    /// </summary>
    private void Record(OverviewHotkeyEntry entry)
    {
        if (GamepadSupport.IsGamepad)
        {
            _status(Loc.T("Keyboard keys are set with keyboard and mouse.", "键盘快捷键需使用键鼠设置。", "鍵盤快捷鍵需使用鍵鼠設定。"));
            return;
        }
        ClosePopup();
        _capture.Begin(entry, value =>
        {
            WriteNow(entry, () => { return Service.TrySet(entry, value, out var message) ? null : message; }, "");
        }, () => _status(Loc.T("Recording cancelled.", "已取消按键录制。", "已取消按鍵錄製。")));
        _status(Loc.T("Press a key or shortcut; Escape cancels.", "请按下按键或组合键，ESC 取消。", "請按下按鍵或組合鍵，ESC 取消。"));
    }

    /// <summary>
    /// The dialog starts with the custom description. A failed save is reported by throwing with
    /// the service's message; a successful one rebuilds.
    /// </summary>
    private void EditDescription(OverviewHotkeyEntry entry)
    {
        _refocusAfterDialog = true;
        OverviewUi.AskValidated(Loc.T("Keybinding description", "快捷键短说明", "快捷鍵短說明"), new[] { (Loc.T("Description (blank shows the setting's own description)", "短说明（留空显示配置项说明）", "短說明（留空顯示設定項說明）"), entry.CustomDescription) }, null,
            values =>
            {
                if (!Service.SetDescription(entry, values[0], out var message)) throw new InvalidOperationException(message);
                Render();
            }, UiActionRole.Commit);
    }

    /// <summary>
    /// A single conflict with another mod jumps straight to it. Otherwise a menu lists each
    /// conflict: game keys only explain themselves, mod keys jump to their binding.
    /// </summary>
    private void OpenConflicts(OverviewHotkeyEntry entry, RectTransform anchor)
    {
        var conflicts = entry.Conflicts.ToList();
        if (conflicts.Count == 1 && !conflicts[0].IsGame) { JumpTo(conflicts[0].EntryId); return; }
        Popup(anchor, conflicts.Select(conflict => conflict.IsGame
            ? (Loc.T("Game: ", "游戏：", "遊戲：") + conflict.Key + " · " + conflict.Label,
                (Action)(() => _status(Loc.T("This key is also a game control; pressing it triggers both.", "这个键也是游戏自己的操作，按下时两边都会触发。", "這個鍵也是遊戲自己的操作，按下時兩邊都會觸發。"))), true)
            : (OverviewLanguageBridge.GetDisplayName(conflict.Mod) + " / " + conflict.Section + " / " + OverviewLanguageBridge.Translate(conflict.Key) + " · " + conflict.Label,
                (Action)(() => JumpTo(conflict.EntryId)), true)).ToList());
    }

    /// <summary>
    /// Clears search and filter, expands the target's mod and every group in its chain, and saves
    /// the fold state. It then rebuilds, forces a canvas update so positions are current, scrolls
    /// to the keyboard cell, selects it and flashes its row.
    /// </summary>
    private void JumpTo(string entryId)
    {
        var target = Service.Entries.FirstOrDefault(e => e.Id == entryId);
        if (target == null) { _status(Loc.T("That binding is no longer available. Refresh the page.", "目标快捷键已不可用，请刷新页面。", "目標快捷鍵已不可用，請重新整理頁面。")); return; }
        // 清掉搜索与筛选，并展开目标所在的模组与分组链
        _query = ""; _search.SetTextWithoutNotify(""); _filter = 0;
        State.collapsedHotkeyMods.Remove(target.Mod.Id);
        var repo = Groups();
        if (repo != null)
        {
            var group = repo.GroupOf(target.Mod.Id);
            bool dirty = false;
            // The groups file is saved only if some group in the chain was actually expanded.
            foreach (var node in new GroupTree(repo.State.groups).Chain(group)) dirty |= repo.State.collapsedGroups.Remove(node.id);
            if (dirty) SaveGroups(repo);
        }
        _selectedId = entryId + ":current";
        SaveState();
        Render();
        Canvas.ForceUpdateCanvases();
        if (_targets.TryGetValue(_selectedId, out var go))
        {
            EnsureVisible(go.transform as RectTransform);
            EventSystem.current?.SetSelectedGameObject(go);
            var host = go.transform.parent != null ? go.transform.parent.GetComponent<Image>() : null;
            if (host != null)
            {
                var flash = host.gameObject.GetComponent<OverviewHotkeyJumpFlash>() ?? host.gameObject.AddComponent<OverviewHotkeyJumpFlash>();
                flash.Begin(host);
            }
        }
        _status(Loc.T("Jumped to: ", "已跳转到：", "已跳轉到：") + OverviewLanguageBridge.GetDisplayName(target.Mod) + " → " + target.Name);
    }

    /// <summary>
    /// 按键格的右键菜单；手柄列只给清空组合键与编辑说明。
    /// </summary>
    private void KeyMenu(OverviewHotkeyEntry entry, RectTransform anchor, KeyColumn column = KeyColumn.Any)
    {
        // For non-native entries the pad column offers only combo removal and the description. For
        // native entries in the keyboard column, reset and clear are disabled because the key is
        // edited in the pad column.
        var native = GamepadCombos.NativeGamepad(entry.Config);
        var hasCombo = GamepadCombos.For(entry.Id) != null;

        void ClearCombo()
        {
            GamepadCombos.Clear(entry.Id);
            Service.RefreshConflicts();
            _status(Loc.T("Controller combo removed.", "已移除手柄组合键。", "已移除手把組合鍵。") + ComboSaveNote());
            Render();
        }

        var items = new List<(string, Action, bool)>();
        if (column == KeyColumn.Pad && !native)
        {
            items.Add((Loc.T("Clear this controller combo", "清空这个手柄组合键", "清空這個手把組合鍵"), ClearCombo, hasCombo));
            items.Add((Loc.T("Edit short description", "编辑短说明", "編輯短說明"), () => EditDescription(entry), true));
            Popup(anchor, items, [UiActionRole.Danger]);
            return;
        }

        var canResetOrClear = !(column == KeyColumn.Keyboard && native);
        items.Add((Loc.T("Reset to the mod's default key", "重设为模组默认的快捷键", "重設為模組預設的快捷鍵"),
            () => WriteNow(entry, () => Service.RestoreDefault(entry, out var message) ? null : message), canResetOrClear));
        items.Add((Loc.T("Clear this key", "清空这个按键", "清空這個按鍵"),
            () => WriteNow(entry, () => Service.Clear(entry, out var message) ? null : message),
            canResetOrClear && entry.CanClear && !entry.IsUnbound));
        // Game conflicts and combo conflicts cannot be ignored; only mod keyboard conflicts get an
        // entry.
        foreach (var conflict in entry.Conflicts.Where(k => !k.IsGame && !k.Combo).ToList())
            items.Add((Loc.T("Ignore conflict ←→ ", "忽略冲突 ←→ ", "忽略衝突 ←→ ") + OverviewLanguageBridge.GetDisplayName(conflict.Mod) + " / " + conflict.Key,
                () =>
                {
                    if (Service.IgnoreConflict(entry, conflict.EntryId, out var message))
                    {
                        _status(Loc.T("Conflict ignored.", "已忽略这条冲突。", "已忽略這條衝突。")); Render();
                    }
                    else _status(message);
                }, true));
        if (entry.IgnoredCount > 0)
            items.Add((Loc.T("Restore ignored warnings", "恢复已忽略的冲突提醒", "恢復已忽略的衝突提醒"), () =>
            {
                if (Service.RestoreIgnoredFor(entry, out var message)) Render();
                else _status(message);
            }, true));
        if (column == KeyColumn.Any && hasCombo)
            items.Add((Loc.T("Remove controller combo", "移除手柄组合键", "移除手把組合鍵"), ClearCombo, true));
        items.Add((Loc.T("Edit short description", "编辑短说明", "編輯短說明"), () => EditDescription(entry), true));
        Popup(anchor, items, [UiActionRole.Commit, UiActionRole.Danger]);
    }

    /// <summary>
    /// Does nothing while any recording is active. Roles apply by index, so the first item gets
    /// roles[0], and items beyond the array are neutral.
    /// </summary>
    private void Popup(RectTransform anchor, IReadOnlyList<(string Label, Action Invoke, bool Enabled)> items,
        UiActionRole[] roles = null)
    {
        if (_capture.IsCapturing || _comboRecording) return;
        ClosePopup();
        var entries = items.Select((item, index) => new UiMenuEntry
        {
            Label = item.Label,
            Enabled = item.Enabled,
            Role = roles != null && index < roles.Length ? roles[index] : UiActionRole.Neutral,
            Invoke = item.Invoke,
        }).ToArray();
        OverviewUi.CompactDropdown(anchor, "", entries, _root);
    }

    /// <summary>
    /// Asks before clearing; with no recorded combo it reports that instead of opening anything.
    /// </summary>
    private void ConfirmRemoveCombo(OverviewHotkeyEntry entry, RectTransform anchor)
    {
        if (_capture.IsCapturing || _comboRecording) return;
        var combo = GamepadCombos.For(entry.Id);
        if (combo == null) { _status(Loc.T("No controller combo is recorded for this keybinding.", "这个快捷键没有录手柄组合键。", "這個快捷鍵沒有錄手把組合鍵。")); return; }
        ClosePopup();
        var message = Loc.F("Remove controller combo {0}?", "移除手柄组合键 {0}？", "移除手把組合鍵 {0}？", new object[] { GamepadCombos.Label(combo) });
        OverviewUi.CompactDropdown(anchor, message, (new UiMenuEntry[]
        {
            new(){ Label=Loc.T("Cancel", "取消", "取消"), Role=UiActionRole.Neutral, Invoke=() => { } },
            new(){ Label=Loc.T("Remove", "移除", "移除"), Role=UiActionRole.Danger, Invoke=() =>
            {
                GamepadCombos.Clear(entry.Id); Service.RefreshConflicts();
                _status(Loc.T("Controller combo removed.", "已移除手柄组合键。", "已移除手把組合鍵。") + ComboSaveNote()); Render();
            } }
        }), _root);
    }

    private void ClosePopup() => _root.GetComponent<WindowPopover>()?.Close();

    /// <summary>
    /// Runs once. It closes the page state, detaches from the service, stops the pump's callback
    /// and destroys the whole view.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        OnClosed();
        _disposed = true;
        Service.Changed -= OnChanged;
        Service.Dispose();
        _pump.Tick = null;
        UnityEngine.Object.Destroy(_root.gameObject);
    }
}
