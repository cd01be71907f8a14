/*
 * Builds and runs a scrollable mod list panel in Unity UI. It has a tool row with search and
 * fold-all, a fixed column header, a masked scroll viewport, a hover hint panel, and drag and drop
 * feedback objects. The constructor creates all of this and installs a per-frame pump callback.
 * While the list is visible, that callback resolves pending hints and gamepad input, refreshes
 * infrastructure, search and virtual rows, prewarms hints, and re-renders when the width or
 * language changes. Reload pulls a fresh mod list from the source delegate and trims the
 * selection. OnOpened, OnTabHidden and OnClosed toggle the _opened flag that gates the per-frame
 * row and infrastructure work.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BepInEx;
using ModConfig;
using Newtonsoft.Json;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

internal sealed partial class OverviewListView : IDisposable
{
    private readonly OverviewRepository _repo;
    private readonly Func<IReadOnlyList<OverviewMod>> _source;
    private readonly Action<string> _status;
    private readonly Action _headersChanged;
    private readonly RectTransform _root;
    private readonly RectTransform _header;
    private readonly RectTransform _viewport;
    private readonly RectTransform _content;
    private readonly RectTransform _tools;
    private readonly ScrollRect _scroll;
    private readonly OverviewCascade _cascade;
    private readonly OverviewListPump _pump;
    private readonly List<OverviewMod> _mods = new();
    /// <summary>
    /// Selected mod ids, compared case-insensitively; Reload drops any id that no longer matches a
    /// loaded mod.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    private List<OverviewMod> _visible = new();
    /// <summary>
    /// Created with 64 and ordinal string comparison; keyed by string with float values.
    /// </summary>
    private readonly HintLru<string, float> _hintMetrics = new(64, StringComparer.Ordinal);
    /// <summary>
    /// -1 means no selection anchor; Reload resets it to this value.
    /// </summary>
    private int _anchor = -1;
    private readonly RectTransform _hint;
    private readonly TextMeshProUGUI _hintText;
    private readonly Camera _eventCamera;
    private Vector2 _lastHintRootSize;
    private TMP_FontAsset? _hintMetricFont;
    /// <summary>
    /// -1 can never equal Width, which is at least 700, so the first EnsureFixedChrome call always
    /// builds the chrome.
    /// </summary>
    private float _fixedChromeWidth = -1;
    /// <summary>
    /// Starts at 60, the same minimum EnsureFixedChrome applies to the measured "Enabled" column
    /// width.
    /// </summary>
    private float _fixedGoalWidth = 60;
    private int _fixedChromeLanguage = -1;
    private readonly Action<OverviewMod> _openSettings;
    private readonly Dictionary<OverviewMod, int> _displayNumbers = new();
    private readonly OverviewDependencyHints _dependencyHints;
    /// <summary>
    /// NaN never compares equal, so the first comparison against a real pointer position always
    /// counts as a change.
    /// </summary>
    private Vector2 _lastHintPointer = new(float.NaN, float.NaN);
    private int _gamepadFrame = -1;
    private int _hintMetricRevision = -1;
    private float _hintMetricWidth = -1;
    private float _hintMetricSize = -1;
    private int _languageRevision = -1;
    private string _shownHint = "";
    private readonly HoverDwell _hintDwell = new();
    private readonly DeferredHint _factoryHint = new();
    /// <summary>
    /// Earliest time the next prewarm step may run; pushed 0.25 s ahead on pointer movement and
    /// 0.05 s ahead after each step.
    /// </summary>
    private float _warmAfter;
    /// <summary>
    /// Set to 3 s after OnOpened; prewarming waits at least that long after the list opens.
    /// </summary>
    private float _warmFirstAt;
    private int _warmSettledFrames;
    /// <summary>
    /// Index of the next virtual row WarmVisibleHints will try; restarts at 0 when the page cache
    /// or translation revision changes.
    /// </summary>
    private int _warmRow;
    private bool _warming;
    private bool _arrowWarmed;
    private int _warmInventory = -1;
    private int _warmContent = -1;
    private int _warmLanguage = -1;
    private Vector2 _warmPointer;
    private float _hintHeight;
    private TMP_FontAsset? _hintFont;
    private float _hintWidth = -1, _hintFontSize = -1;
    private int _hintLanguage = -1;
    private string _measuredHint = "";
    private readonly RectTransform _dragGhost;
    private readonly RectTransform _dropLine;
    private readonly RectTransform _dropHighlight;
    private readonly TextMeshProUGUI _dragCaption;
    private readonly Dictionary<RectTransform, (string Id, OverviewMod Before)> _dropAreas = new();
    private OverviewMod? _dragged;
    private string _groupDropStatus = "";
    private bool _authorMode;
    /// <summary>
    /// Eight column x positions, replaced by EnsureFixedChrome in the order name, settings, home,
    /// folder, folder end, version, author, description.
    /// </summary>
    private float[] _columnStarts = new float[8];
    private bool _disposed;
    private bool _building;
    private bool _opened;
    private float _lastWidth;
    private const float RowHeight = 38;
    private const float GroupHeight = 32;
    private const float GroupGapBefore = 4;
    private const float GroupGapAfter = 2;
    private float _lastFoldAllAt = -1;
    private bool _fixedChromeAuthor;
    private TextMeshProUGUI? _initialReadState;
    private IReadOnlyList<InfrastructureOverviewModel> _infrastructure =
        Array.Empty<InfrastructureOverviewModel>();
    private string _infrastructureError = "";
    private string _searchQuery = "";
    private int _infrastructureRevision = -1;
    private readonly List<Action> _componentProtectionRefresh = new();
    /// <summary>
    /// English text of the read-only note; EnablementHint chooses the translation for the current
    /// language.
    /// </summary>
    private const string EnablementNote = "Read only: shows whether each mod is enabled and loaded. ModConfig Enhance never enables, disables or removes mods. Double-click a name or description to edit it.";
    internal Func<HashSet<string>>? SettingsOwners;
    internal Action<OverviewGroup>? GroupManagementRequested;
    internal Action<string>? NewGroupRequested;
    private const float FooterHintHeight = 28;
    private const float FooterHintBottom = 10;
    private const float FooterHintGap = 12;
    private TextMeshProUGUI? _footerHint;
    private Loc.UiLang _footerHintLanguage;
    private RectTransform? _chipCard;
    private TextMeshProUGUI? _chipCardText;
    private GameObject? _chipCardSource;
    private RectTransform? _hintAnchor;
    private int? _preferredColumn;
    private bool _selectingColumn;
    private float? _verticalScrollBeforeMove;
    private (string key, int column)? _lastGamepadFocus;
    private GameObject? _lastRecoverSelection;
    private Button? _foldAllButton;
    private bool _foldingAll;
    internal const float GroupIndent = 14;
    internal const float RailWidth = 3;
    internal const float RailGap = 2;
    private GroupTree _groupTree;
    private OverviewGroup? _draggedGroup;
    private bool _infrastructureCollapsed;
    private bool _infrastructureLoading;
    private bool _infrastructureRedraw;
    private Updating.ComponentDependencyGraph _infrastructureGraph;
    private int _infrastructureGeneration;
    private TMP_InputField? _overviewSearch;
    private float _searchAfter;
    private bool _searchRefreshPending;
    private string _searchInput = "";
    private HashSet<string> _relatedPackages = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string>? _relatedMods;
    private bool _residentPending;
    private readonly List<VirtualRow> _virtualRows = new();
    private readonly HashSet<string> _loadedRowSounds = new(StringComparer.Ordinal);
    private readonly List<VirtualRow> _buildOrder = new();
    private readonly RowBuildBudget _rowBuildBudget = new(0, 16);
    private readonly Dictionary<string, string> _componentUpdateStamps = new(StringComparer.Ordinal);
    private bool _buildOrderCaptured;
    private int _buildCursor;
    private string _rowsSignature = "";
    private (VirtualRow Owner, int Column, GameObject? Selection)? _layerFocus;
    private MoveDirection _layerMoveDirection;
    private long _rowDataRevision;
    private float _virtualHeight;
    private readonly Dictionary<string, VirtualRow> _parkedRows = new(StringComparer.Ordinal);
    private bool _reuseRows;
    private RectTransform? _parking;

    public OverviewListView(
        Transform parent, OverviewRepository repo,
        Func<IReadOnlyList<OverviewMod>> source, Action<string> status, Action headersChanged,
        Action<OverviewMod>? openSettings = null)
    {
        _repo = repo;
        _source = source;
        _status = status;
        _headersChanged = headersChanged;
        _openSettings = openSettings;
        var canvas = parent.GetComponentInParent<Canvas>()?.rootCanvas;
        _eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera : null;
        _root = OverviewUi.Rect("OverviewModList", parent);
        OverviewUi.Fill(_root);
        _tools = OverviewUi.Rect("ListTools", _root);
        _header = OverviewUi.Panel("FixedHeader", _root, ModConfigLook.Surface(new Color(.12f, .13f, .15f, .92f)));
        var scrollRoot = OverviewUi.Rect("ModScroll", _root);
        scrollRoot.anchorMin = Vector2.zero;
        scrollRoot.anchorMax = Vector2.one;
        scrollRoot.offsetMin = new Vector2(0, 0);
        // Leaves 72 units at the top (two GroupHeight rows plus 8): the tool row fills 0–32 and
        // the header fills 33–72.
        scrollRoot.offsetMax = new Vector2(0, -(GroupHeight * 2 + 8));
        _scroll = scrollRoot.gameObject.AddComponent<ScrollRect>();
        _viewport = OverviewUi.Panel("Viewport", scrollRoot, ModConfigLook.Surface(new Color(0, 0, 0, .01f)));
        OverviewUi.Fill(_viewport);
        // The viewport ends 15 units short of the right edge (12 bar plus 3 gap), so rows never
        // sit under the scrollbar.
        const float scrollbarWidth = 12;
        const float scrollbarGap = 3;
        _viewport.offsetMax = new Vector2(-(scrollbarWidth + scrollbarGap), 0);
        // RectMask2D clips rows that are scrolled outside the viewport.
        _viewport.gameObject.AddComponent<RectMask2D>();
        _content = OverviewUi.Rect("Rows", _viewport);
        // Anchored to the top with a top-left pivot, so anchoredPosition zero puts the first row
        // at the viewport top and extra height grows downward.
        _content.anchorMin = new Vector2(0, 1);
        _content.anchorMax = new Vector2(1, 1);
        _content.pivot = new Vector2(0, 1);
        _content.anchoredPosition = Vector2.zero;
        _scroll.viewport = _viewport;
        _scroll.content = _content;
        _scroll.horizontal = false;
        _scroll.vertical = true;
        // Clamped scrolling stops at the content edges with no elastic overscroll.
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 40;
        var track = OverviewUi.Panel("Scrollbar", scrollRoot, ModConfigLook.Surface(new Color(.10f, .10f, .10f, .50f)));
        track.anchorMin = new Vector2(1, 0);
        track.anchorMax = Vector2.one;
        track.pivot = new Vector2(1, 1);
        track.offsetMin = new Vector2(-scrollbarWidth, 0);
        track.offsetMax = Vector2.zero;
        var handle = OverviewUi.Panel("Handle", track, OverviewUi.Muted);
        OverviewUi.Fill(handle);
        var bar = track.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle;
        bar.targetGraphic = handle.GetComponent<Image>();
        bar.direction = Scrollbar.Direction.BottomToTop;
        _scroll.verticalScrollbar = bar;
        _cascade = _root.gameObject.AddComponent<OverviewCascade>();
        // The hint is parented to the caller's transform rather than to the scroll content, so the
        // viewport mask does not clip it.
        _hint = OverviewUi.Panel("FullTextHint", parent, ModConfigLook.Surface(new Color(.08f, .08f, .1f, .98f)));
        HintCanvas.Attach(_hint, false);
        _hintText = (TextMeshProUGUI)OverviewUi.Text(_hint, "", 20);
        OverviewUi.Fill(_hintText.rectTransform, FooterHintGap);
        _hintText.textWrappingMode = TextWrappingModes.Normal;
        // Neither the hint text nor its background takes raycasts, so the hint never blocks
        // pointer events to rows beneath it.
        _hintText.raycastTarget = false;
        _hint.GetComponent<Image>().raycastTarget = false;
        _hint.gameObject.SetActive(false);
        _dragGhost = OverviewUi.Panel("DragPreview", _root, ModConfigLook.Surface(new Color(.12f, .26f, .31f, .92f)));
        _dragGhost.GetComponent<Image>().raycastTarget = false;
        _dragCaption = (TextMeshProUGUI)OverviewUi.Text(_dragGhost, "", 20);
        OverviewUi.Fill(_dragCaption.rectTransform, 8);
        _dragGhost.gameObject.SetActive(false);
        // The drop line and highlight live inside _content, so they scroll together with the rows
        // they mark.
        _dropLine = OverviewUi.Panel("DropLine", _content, OverviewUi.Blue);
        _dropLine.GetComponent<Image>().raycastTarget = false;
        _dropLine.gameObject.SetActive(false);
        _dropHighlight = OverviewUi.Panel("DropHighlight", _content, new Color(OverviewUi.Blue.r, OverviewUi.Blue.g, OverviewUi.Blue.b, .30f));
        _dropHighlight.GetComponent<Image>().raycastTarget = false;
        _dropHighlight.gameObject.SetActive(false);
        // The mods delegate returns _mods itself, which Reload refills in place, so the hints
        // always see the current list.
        _dependencyHints = new OverviewDependencyHints(
            (RectTransform)parent, repo,
            () => _mods, GetDisplayNumber, HideExternalHint);
        _pump = parent.gameObject.AddComponent<OverviewListPump>();
        // This runs once per pump update, and the order matters: hints resolve first, then gamepad
        // input, data refresh, virtual rows, prewarming, and finally a possible full Render.
        _pump.Tick = () =>
        {
            if (!ListVisible) return;
            // A modal hides every hint. Otherwise a due factory hint wins over the dwell hint, and
            // it is shown only if its target is a live, active GameObject. Unity's overloaded !=
            // null rejects destroyed objects.
            if (OverviewUi.HasModal) HideAllHints();
            else if (_factoryHint.Take(Time.unscaledTime, target =>
                {
                    return target is GameObject gameObject
                        && gameObject != null
                        && gameObject.activeInHierarchy;
                }) is { } factoryText) ShowHint(factoryText);
            else if (_hintDwell.Take(Time.unscaledTime) is { } due) ShowHint(due);
            // A visible hint is repositioned every frame so it follows the pointer or its anchor.
            if (_hint.gameObject.activeSelf) PositionHint();
            if (_chipCard != null && _chipCard.gameObject.activeSelf)
            {
                // The chip card closes once its source object is destroyed or inactive, or a modal
                // opens.
                if (_chipCardSource == null || !_chipCardSource.activeInHierarchy
                    || OverviewUi.HasModal) HideChipCard();
                else PositionChipCard();
            }
            GamepadTick();
            if (_opened) RefreshInfrastructure();
            FlushOverviewSearch();
            FlushInfrastructureRedraw();
            if (_opened) RefreshVirtualRows();  // visibility tracks the scroll
            UpdateFooterHint();
            WarmVisibleHints();
            // Width is read before EnsureFixedChrome, then compared with _lastWidth.
            var width = Width;
            EnsureFixedChrome();
            // Re-render when the width moved by more than 2 units or the language revision
            // changed. The _building check keeps Render from re-entering during a build.
            if (ListVisible && !_building && (Math.Abs(width - _lastWidth) > 2 ||
                _languageRevision != OverviewLanguageBridge.Revision))
                Render();
        };
        // The header is built and a "reading" placeholder is shown right away, before any rows
        // exist.
        EnsureFixedChrome();
        ShowInitialReadState();
    }

    /// <summary>
    /// Runs at most one small unit of hint prewarming per call, and only while the list is idle.
    /// Example: the pointer stops at t=10, so _warmAfter becomes 10.25 and calls before then return
    /// early. After that, each frame with a delta of 25 ms or less counts toward the 30 settled
    /// frames. That counter is reset only by OnOpened. Each step then waits 0.05 s before the next.
    /// </summary>
    private void WarmVisibleHints()
    {
        // Skip while opening, hinting, dragging, scrolling, animating, building or under a modal,
        // so prewarm work never competes with visible interaction.
        if (_warming || !_opened || _residentPending || _hint.gameObject.activeSelf || OverviewUi.HasModal
            || _building || _dragged != null || _scroll.velocity.sqrMagnitude > 1 || _cascade.IsAnimating)
            return;
        var pointer = PointerPosition;
        if (pointer != _warmPointer)
        {
            _warmPointer = pointer;
            _warmAfter = Time.unscaledTime + .25f;
            return;
        }
        if (Time.unscaledTime < _warmFirstAt || Time.unscaledTime < _warmAfter
            || Time.unscaledDeltaTime > .025f || _infrastructureLoading) return;
        if (++_warmSettledFrames < 30) return;
        // When the page cache or translations change, earlier warm results no longer apply, so the
        // row scan restarts from the top.
        if (_warmInventory != OverviewPageCache.Inventory || _warmContent != OverviewPageCache.Content
            || _warmLanguage != Loc.TranslationRevision)
        {
            _warmRow = 0;
            _warmInventory = OverviewPageCache.Inventory;
            _warmContent = OverviewPageCache.Content;
            _warmLanguage = Loc.TranslationRevision;
        }
        _warmAfter = Time.unscaledTime + .05f;
        // The _warming flag, cleared in finally, stops a nested call from starting a second warm
        // step.
        _warming = true;
        try
        {
            // The priority order is the tree arrow once, then queued dependency hint work, then
            // rows. Each branch returns after a single unit of work.
            if (!_arrowWarmed)
            {
                _arrowWarmed = true;
                OverviewDependencyHints.TreeArrow();
                return;
            }
            if (_dependencyHints.HasWarmWork)
            {
                _dependencyHints.TickPrewarm();
                return;
            }
            // Inactive or unbuilt rows are skipped. The loop stops at the first row where Prewarm
            // returns true and resumes from _warmRow on a later call.
            while (_warmRow < _virtualRows.Count)
            {
                var row = _virtualRows[_warmRow++];
                if (row.View != null && row.View.gameObject.activeInHierarchy
                    && _dependencyHints.Prewarm(row.View)) return;
            }
        }
        finally
        {
            _warming = false;
        }
    }

    /// <summary>
    /// The English, simplified and traditional variants of the read-only note, chosen by Loc.T.
    /// </summary>
    private string EnablementHint => Loc.T(EnablementNote,
        "只读：显示各模组是否启用、是否已加载；ModConfig Enhance 不会启停或删除任何模组。双击名称或简介可修改。",
        "唯讀：顯示各模組是否啟用、是否已載入；ModConfig Enhance 不會啟停或刪除任何模組。雙擊名稱或簡介可修改。");

    /// <summary>
    /// Shows a "reading" label only when no virtual rows exist. The label is created once and the
    /// content height is set to 70 to fit it.
    /// </summary>
    private void ShowInitialReadState()
    {
        if (_virtualRows.Count > 0) return;
        if (_initialReadState == null)
            _initialReadState = Label(_content, Loc.T("Reading mods and components…", "正在读取模组与组件……", "正在讀取模組與組件……"),
                20, 15, Width - 50, 45, 24);
        _content.sizeDelta = new Vector2(0, 70);
    }

    /// <summary>
    /// Rebuilds the tool row and column header only when the width, author mode or language
    /// revision differs from the last build. Otherwise it returns at once, so the pump can call it
    /// every frame.
    /// </summary>
    private void EnsureFixedChrome()
    {
        var width = Width;
        var language = OverviewLanguageBridge.Revision;
        if (width == _fixedChromeWidth && _authorMode == _fixedChromeAuthor
            && language == _fixedChromeLanguage) return;
        _fixedChromeWidth = width;
        _fixedChromeAuthor = _authorMode;
        _fixedChromeLanguage = language;
        // Clear destroys every previous child before the chrome is laid out again from scratch.
        Clear(_tools);
        Clear(_header);
        _tools.gameObject.SetActive(true);
        OverviewUi.Place(_tools, 0, 0, width, GroupHeight);
        BuildOverviewSearch(width);
        var note = EnablementHint;
        _foldAllButton = OverviewUi.IconButton(_tools, "triangle-down",
            () => SetAllFolded(null), 30, 30);
        // The fold-all button sits just past the search box, offset by GroupIndent.
        OverviewUi.Place((RectTransform)_foldAllButton.transform, SearchWidth + GroupIndent, 1, 30, 30);
        AddHint(_foldAllButton.gameObject,
            Loc.T("Expand or collapse all groups. Controller: hold RT and press L3.",
            "展开或收起全部分组。手柄：按住 RT 再按 L3。", "展開或收起全部分組。手把：按住 RT 再按 L3。"));
        RefreshFoldAllIcon();
        var loadNote = Label(_tools,
            note, SearchWidth + 52, 0,
            Mathf.Max(40, width - SearchWidth - 252), GroupHeight, 15);
        loadNote.color = OverviewUi.Muted;
        AddHint(loadNote.gameObject, note);
        OverviewUi.Place(_header, 0, GroupHeight + 1, width, 39);

        var enabled = Loc.T("Enabled", "启用", "啟用");
        // Example: a measured label width of 40 gives max(60, 56) = 60. The number column then
        // starts at 68 and the name column at 116.
        _fixedGoalWidth = Mathf.Max(60, Measure(enabled, 18) + 16);
        var enabledWidth = _fixedGoalWidth;
        const float enabledStart = 8;
        var numberStart = enabledStart + enabledWidth;
        var nameStart = numberStart + 48;
        var narrow = width < 1000;
        // With a width of 1200 (not narrow), the author column is clamp(144, 90, 180) = 144. The
        // name width is then at most 1200-116-129-110-144-85 = 616 and at least 80.
        var authorWidth = narrow ? 0 : Mathf.Clamp(width * .12f, 90, 180);
        const float buttonColumn = 43;
        var nameWidth = Mathf.Max(80, Mathf.Min(ModNameLayout.ColumnWidth(width),
            width - nameStart - buttonColumn * 3 - 110 - authorWidth - (narrow ? 20 : 85)));
        var nameEnd = nameStart + nameWidth;
        var settingsStart = nameEnd;
        var homeStart = settingsStart + buttonColumn;
        var folderStart = homeStart + buttonColumn;
        var folderEnd = folderStart + buttonColumn;
        var versionStart = folderEnd;
        var authorStart = versionStart + 110;
        var descriptionStart = authorStart + authorWidth;
        // These positions are stored for use beyond the header; their order is fixed.
        _columnStarts = new[] { nameStart, settingsStart, homeStart, folderStart, folderEnd,
            versionStart, authorStart, descriptionStart };

        var enabledLabel = Label(_header, enabled, enabledStart, 4, enabledWidth, 30, 18);
        enabledLabel.alignment = TextAlignmentOptions.Midline;
        AddHint(enabledLabel.gameObject, note);
        Label(_header, "#", numberStart, 4, 48, 30, 20);
        var managementColumn = OverviewUi.IconButton(_header, "gear",
            () => _openSettings?.Invoke(null), 30, GroupHeight);
        OverviewUi.Place((RectTransform)managementColumn.transform, settingsStart + 2, 2, 30, GroupHeight);
        AddHint(managementColumn.gameObject,
            T("Mod settings column. Click to open the general mod settings page.", "模组设置列，点击跳转到模组总设置页", "模組設置列，點擊跳轉到模組總設置頁"));
        var homepageColumn = OverviewUi.IconButton(_header, "home", OpenEnhanceHomepage, 30, GroupHeight);
        Tint(homepageColumn, OverviewUi.Ivory);
        // Centres the 30-unit icon in the 43-unit column less 9: (43-9-30)/2 = 2.
        OverviewUi.Place((RectTransform)homepageColumn.transform, homeStart + (buttonColumn - 9 - 30) / 2, 2, 30, GroupHeight);
        AddHint(homepageColumn.gameObject,
            T("Mod homepage column. Click to open the ModConfig Enhance store page.", "模组主页列，点击打开 ModConfig Enhance 的商店页", "模組主頁欄，點擊開啟 ModConfig Enhance 的商店頁"));
        Label(_header, T("Name", "名称", "名稱"), nameStart, 4, nameWidth, 30, 21);
        var folderColumn = OverviewUi.IconButton(_header, "folder", () => OpenFolder(Paths.PluginPath), 30, GroupHeight);
        Tint(folderColumn, OverviewUi.Ivory);
        OverviewUi.Place((RectTransform)folderColumn.transform, folderStart + (buttonColumn - 9 - 30) / 2, 2, 30, GroupHeight);
        AddHint(folderColumn.gameObject,
            T("Mod folder column. Click to open the plugins folder.", "模组文件夹列，点击打开 plugins 文件夹", "模組文件夾列，點擊打開 plugins 文件夾"));
        Label(_header, T("Version", "版本", "版本"), versionStart, 4, 110, 30, 21);
        // Below 1000 units, the author and description headers are omitted; authorWidth is 0, so
        // descriptionStart equals authorStart.
        if (!narrow)
        {
            Label(_header, T("Author", "作者", "作者"), authorStart, 4, authorWidth, 30, 21);
            Label(_header, T("Description", "说明", "說明"), descriptionStart, 4,
                Mathf.Max(50, width - descriptionStart - 20), 30, 21);
        }
        // Distinct drops coincident positions. nameEnd always equals settingsStart, and narrow
        // layouts also merge author and description. width-15 serves only as the last divider's
        // end point.
        var lines = new[] { enabledStart, numberStart, nameStart, nameEnd, settingsStart, homeStart,
            folderStart, versionStart, authorStart, descriptionStart, width - 15 }.Distinct().ToArray();
        for (var line = 0; line < lines.Length - 1; line++)
        {
            var divider = OverviewUi.Panel("ColumnLine", _header,
                ModConfigLook.Surface(new Color(.77f, .76f, .66f, .80f)));
            divider.GetComponent<Image>().raycastTarget = false;
            // Each divider runs from its column to 9 units before the next one, never narrower
            // than 2, as a 1.5-high line at y 37.
            OverviewUi.Place(divider, lines[line], 37,
                Mathf.Max(2, lines[line + 1] - lines[line] - 9),
                1.5f);
        }
    }

    /// <summary>
    /// Layout width never drops below 700, even when the root rect is narrower.
    /// </summary>
    private float Width => Mathf.Max(700, _root.rect.width);

    public void SetAuthorMode(bool value)
    {
        _authorMode = value;
        Render();
    }

    public void SetHideDisabled(bool value)
    {
        // Stored in the repository state and saved before the list re-renders with the new filter.
        _repo.State.hideDisabled = value;
        SaveUi();
        Render();
    }

    /// <summary>
    /// Clears and refills _mods in place from the source. If the source throws after the clear, the
    /// list stays empty and the error message goes to the status callback.
    /// </summary>
    public void Reload()
    {
        try
        {
            SharedRelationshipSnapshot.InvalidateDisplay();
            _mods.Clear();
            _mods.AddRange(_source());
            _dependencyHints.Reload();
            RefreshInfrastructure(force: true);
            // Keeps only selected ids that still match a loaded mod; the range anchor is always
            // reset.
            _selected.RemoveWhere(id => !_mods.Any(m => m.Id == id));
            _anchor = -1;
            _status(Loc.T("Reading components…", "正在读取组件……", "正在讀取組件……"));
            _headersChanged();
        }
        catch (Exception ex)
        {
            _status(T("Could not read mods: ", "读取模组失败：", "讀取模組失敗：") + ex.Message);
        }
    }

    public void OnOpened(bool automaticCheck = true)
    {
        if (_disposed) return;
        EnsureFixedChrome();
        _opened = true;
        _cascade.Resume();
        _warmSettledFrames = 0;
        // Prewarming is held off for 3 s after opening and must count its 30 settled frames again.
        _warmFirstAt = Time.unscaledTime + 3f;
        RefreshVirtualRows();
        RefreshInfrastructure();
        // The appearance cascade plays only if resident rows are pending and no sequence is
        // already queued.
        if (_residentPending && !_cascade.HasSequence) PlayAppearance();
    }

    /// <summary>
    /// Releases gamepad focus, stops per-frame row work, pauses the cascade, and drops any hints or
    /// drag feedback when the tab is hidden.
    /// </summary>
    internal void OnTabHidden()
    {
        GamepadIntent.Release(_root.gameObject);
        _layerFocus = null;
        _opened = false;
        _cascade.PauseForExit();
        HideAllHints();
        EndDragFeedback();
    }

    /// <summary>
    /// Same cleanup as OnTabHidden, for when the whole view closes.
    /// </summary>
    public void OnClosed()
    {
        GamepadIntent.Release(_root.gameObject);
        _layerFocus = null;
        _cascade.PauseForExit();
        _opened = false;
        HideAllHints();
        EndDragFeedback();
    }

    internal void PlayAppearance() => _cascade.Play(_scroll, AppearanceRows);

    /// <summary>
    /// Only built rows without layers join the appearance cascade.
    /// </summary>
    private IEnumerable<OverviewCascade.Row> AppearanceRows()
    {
        foreach (var row in _virtualRows)
            if (row.View != null && row.Layers == null)
                yield return new(row.View, null);
    }

    /// <summary>
    /// Returns false and reports the error through status if the repository save throws. The
    /// headers-changed callback runs only after a successful save.
    /// </summary>
    private bool Save()
    {
        try { _repo.Save(); _headersChanged(); return true; }
        catch (Exception ex) { _status(T("Save failed: ", "保存失败：", "儲存失敗：") + ex.Message); return false; }
    }

    /// <summary>
    /// Same as Save, with the result ignored.
    /// </summary>
    private void SaveUi() => Save();

    /// <summary>
    /// Walks backward through the children. Each child is deactivated first because Destroy takes
    /// effect only at the end of the frame, and this hides it immediately.
    /// </summary>
    private static void Clear(Transform parent)
    {
        for (var i = parent.childCount - 1; i >= 0; i--)
        {
            var child = parent.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
    }

    private static string T(string en, string zh, string tw) => Loc.T(en, zh, tw);

    public GameObject Root => _root.gameObject;
    /// <summary>Read-only view of the cached rows.</summary>
    public IReadOnlyList<OverviewMod> Mods => _mods;

    /// <summary>
    /// Re-run the grouped layout without re-reading mods or components.
    /// Unless asked to keep it, the related view is cleared.
    /// </summary>
    internal void Redraw(bool keepRelated = false)
    {
        if (!keepRelated) _relatedMods = null;
        Render();
    }
    internal float ScrollPosition => _scroll.verticalNormalizedPosition;
    /// <summary>
    /// The position is applied now and queued on the pump to be applied again.
    /// </summary>
    internal void RestoreScrollPosition(float position)
    {
        _scroll.verticalNormalizedPosition = position;
        _pump.Enqueue(() => _scroll.verticalNormalizedPosition = position);
    }

    /// <summary>
    /// True if any active input field under the root is focused, or if the event system's current
    /// selection is a focused input field anywhere. Unity's overloaded null checks rule out
    /// destroyed objects.
    /// </summary>
    public bool IsEditingText =>
        _root.GetComponentsInChildren<TMP_InputField>(false).Any(i => i.isFocused)
        || (EventSystem.current is { } system && system != null
            && system.currentSelectedGameObject is { } selected && selected != null
            && selected.GetComponent<TMP_InputField>() is { } input && input != null
            && input.isFocused);
}
