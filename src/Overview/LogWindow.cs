/*
 * A modal Unity window that shows one log source at a time (the BepInEx output, the game's own
 * log, or a registered custom source) and can pack logs into a ZIP. Switch picks a path and
 * reader. Update then starts a background read every 0.6 s, stores a finished read only when its
 * generation still matches, and feeds it to Refilter. Refilter turns the records into wrapped
 * display lines and pinned repeated-error lines, and Render and RenderPinned draw them each frame
 * into fixed pools of reused text rows. Selection, the overlay layers and the export dialog stages
 * all share state fields on the one component, and Update checks the state of the export task too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using ModConfigEnhance.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

/// <summary>
/// Component added to the modal panel by Open. Everything from the layout to the polling and the
/// export lives on this one object, and the static Current points at the instance that is open.
/// </summary>
internal sealed class LogWindow : MonoBehaviour
{
    /// <summary>
    /// Supplies the group tree for the mod filter, the config root for fallback export paths and
    /// the diagnostic metadata for exports.
    /// </summary>
    private OverviewRepository _repo = null!;
    private RectTransform _panel = null!;
    private RectTransform _viewport = null!;
    private RectTransform _content = null!;
    private ScrollRect _scroll = null!;
    private TextMeshProUGUI _status = null!;
    private TMP_InputField _search = null!;
    /// <summary>
    /// Snapshot of installed mods. A record is tied to a mod when its Category equals the mod's
    /// Guid or RawName, compared case-insensitively.
    /// </summary>
    private IReadOnlyList<OverviewMod> _installedMods = Array.Empty<OverviewMod>();
    private bool _showPackageId;
    /// <summary>
    /// Empty means no mod filter. Otherwise it holds a FavoriteKey value (a mod Guid or a raw
    /// category) that each record's FavoriteKey must equal.
    /// </summary>
    private string _modFilter = "";
    private bool _favoritesOnly;
    /// <summary>
    /// When false, Refilter cuts the pinned error list to PinnedErrorLimit rows plus one summary
    /// row. Clicking that summary row flips this flag.
    /// </summary>
    private bool _expandAllErrors;
    /// <summary>
    /// Persisted to log-favorites.json. It holds the same key values as FavoriteKey, compared
    /// case-insensitively, so a favorite matches whatever case the category is logged in.
    /// </summary>
    private readonly HashSet<string> _favoriteSources = new(StringComparer.OrdinalIgnoreCase);
    private Button _levelButton = null!, _modButton = null!, _exportFolderButton = null!, _logFolderButton = null!;
    private TextMeshProUGUI _activity = null!, _nameTip = null!;
    /// <summary>
    /// Copy-text keys of records whose collapsed output was opened by clicking a "···+" row in the
    /// main list. Refilter passes membership to LogViewRules.Collapse.
    /// </summary>
    private readonly HashSet<string> _expandedRecords = new(StringComparer.Ordinal);
    /// <summary>
    /// The time and mod labels are parented to the viewport, not to the scrolling content. This
    /// keeps them in the fixed left gutter, so Render must offset them by the scroll position
    /// itself.
    /// </summary>
    private readonly List<TextMeshProUGUI> _times = [], _mods = [];
    private readonly List<TextMeshProUGUI> _pinTimes = [], _pinMods = [];
    private readonly HashSet<string> _foldedModGroups = [];
    /// <summary>
    /// Render remembers the first visible line and the revision it last drew, so it can skip frames
    /// where nothing moved. Setting _drawnRevision to -1 forces the next frame to redraw.
    /// </summary>
    private int _renderFirst = -1, _drawnRevision = -1;
    /// <summary>
    /// Increased by every Refilter, so any rebuild of _lines makes Render draw again.
    /// </summary>
    private int _renderRevision;
    private float _renderY;
    private const float TimeWidth = 104f;
    private const float ModWidth = 140f;
    /// <summary>
    /// Left gutter width: 104 + 140 = 244 px. Message text starts to the right of it in both the
    /// main list and the pinned list.
    /// </summary>
    private const float GutterWidth = TimeWidth + ModWidth;
    private const float LineHeight = 23f;
    /// <summary>
    /// Pinned repeated errors beyond this count are folded into one "···+N" row until the user
    /// expands them.
    /// </summary>
    private const int PinnedErrorLimit = 6;
    private static readonly Color ModSourceColor = new(0.49f, 0.77f, 0.82f);
    private static readonly Color ManagerSourceColor = new(0.95f, 0.78f, 0.38f);
    /// <summary>
    /// _liveEpoch and the sequence fields drive the activity rate. _repeatText holds the last
    /// category|message seen. _recordStamp is the snapshot stamp of the records currently shown.
    /// </summary>
    private string _liveEpoch = "", _repeatText = "", _recordStamp = "";
    private Scrollbar _vertical = null!, _horizontal = null!;
    private long _lastSequence, _addedTotal;
    private int _batchAdded, _repeat;
    private float _lastReadAt, _rate;
    private bool _exportSucceeded;
    /// <summary>
    /// Tab buttons keyed by tab id ("bep", "game", "custom"). Update highlights the one equal to
    /// _tab.
    /// </summary>
    private readonly Dictionary<string, UnityEngine.UI.Button> _tabs = new();
    /// <summary>
    /// Display-name cache. Its key is the record category, or the whole message when the category
    /// is empty. It is cleared wholesale once it passes 12000 entries, and also whenever the
    /// package-ID display mode flips.
    /// </summary>
    private readonly Dictionary<string, string> _modNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Copy text of each record that passes the filters. A repeated error signature appears only
    /// once, as its group's copy text. The "Copy filtered" button joins this list.
    /// </summary>
    private readonly List<string> _filteredRecords = [];
    private readonly List<Image> _searchHighlights = [];
    private readonly List<TextMeshProUGUI> _rows = [];
    private readonly List<Image> _highlights = [];
    /// <summary>
    /// Copy-text keys whose stack trace is replaced by a short placeholder instead of being
    /// appended to the message.
    /// </summary>
    private readonly HashSet<string> _collapsedStacks = [];
    private readonly LogRepeatIndex _repeatIndex = new();
    /// <summary>
    /// Wrapped-line cache keyed by "integer width|text". It is cleared on Switch and when it grows
    /// past 12000 entries.
    /// </summary>
    private readonly Dictionary<string, string[]> _wrapped = new(StringComparer.Ordinal);
    /// <summary>
    /// Hidden text object used only to measure string widths for wrapping. Build leaves it out of
    /// the language pass.
    /// </summary>
    private TextMeshProUGUI _measure = null!;
    private RectTransform _pinPanel = null!;
    private RectTransform _pinViewport = null!;
    private RectTransform _pinContent = null!;
    private ScrollRect _pinScroll = null!;
    private readonly List<TextMeshProUGUI> _pinRows = [];
    private readonly List<UnityEngine.UI.Button> _pinButtons = [];
    /// <summary>
    /// The two overlay layers. Error details sit above the option/export overlay, and CloseTopLayer
    /// and WireLayer both treat details as the top one.
    /// </summary>
    private RectTransform? _errorDetails;
    private RectTransform? _options;
    private RectTransform? _wiredLayer;
    private bool _layerWired;
    /// <summary>
    /// Remembers which control was selected when the first overlay opened, so gamepad focus can
    /// return to it after the last overlay closes.
    /// </summary>
    private GameObject? _layerOpener;
    private CanvasGroup? _baseGroup;
    /// <summary>
    /// One entry per pinned error row. RecordKey is the group's full copy text, and an empty
    /// RecordKey marks the "···+N" summary row.
    /// </summary>
    private readonly List<(string Text, MceLogLevel Level, string RecordKey, string ReceivedAt, string Mod, bool Manager)> _pinLines = [];
    private readonly List<UnityEngine.UI.Button> _exportChoices = [];
    private DateTime _exportStarted;
    private string _exportDestination = "";
    private string? _exportFallbackNote;
    /// <summary>
    /// One entry per wrapped display line. Only the first line of a record carries its time and mod
    /// name; continuation lines have them empty.
    /// </summary>
    private readonly List<(string Text, MceLogLevel Level, string RecordKey, string ReceivedAt, string Mod, bool Manager)> _lines = [];
    private MceLogRecord[] _records = [];
    private string _path = "", _tab = "bep", _error = "", _readError = "";
    /// <summary>
    /// _selecting is true during a drag and _hasSelection is true once a non-empty range exists.
    /// While either is set, polling and refiltering are held back so the lines under the selection
    /// stay put.
    /// </summary>
    private bool _follow = true, _paused, _selecting, _loadEarlier, _hasSelection;
    /// <summary>
    /// True when the current selection was started in the pinned list, so row indices refer to
    /// _pinLines instead of _lines.
    /// </summary>
    private bool _selectionPinned;
    /// <summary>
    /// Row is an index into _lines or _pinLines, and Character is a caret offset in that row's
    /// text. Start may come after End; Ordered returns them sorted.
    /// </summary>
    private (int Row, int Character) _selectionStart, _selectionEnd;
    private Button _pauseButton = null!, _followButton = null!, _consoleButton = null!;
    private float _textWidth;
    /// <summary>
    /// Set when new records arrive while text is selected. Update runs the deferred Refilter once
    /// the selection is cleared.
    /// </summary>
    private bool _pendingRefilter;
    private bool _includeMetadata = true;
    /// <summary>
    /// Export scope for the non-custom tabs: 0 is the BepInEx log, 1 the game log, 2 both. It is
    /// kept across dialog openings.
    /// </summary>
    private int _scope = 2;
    /// <summary>
    /// Parallel to LevelValues: _levelOn[i] decides whether LevelValues[i] is shown.
    /// </summary>
    private readonly bool[] _levelOn = [true, true, true, true, true, true];
    private static readonly MceLogLevel[] LevelValues =
    [
        MceLogLevel.Debug, MceLogLevel.Info, MceLogLevel.Warning, MceLogLevel.Error,
        MceLogLevel.Fatal, MceLogLevel.Unknown
    ];
    /// <summary>
    /// At most one read runs at a time. StartRead copies _generation into _readGeneration, and
    /// Update drops the result if Switch or a source pick has bumped _generation since.
    /// </summary>
    private Task<MceLogRecord[]>? _read;
    private int _generation, _readGeneration;
    private Task? _export;
    private LogFileReader? _reader;
    private MceLogApi.Source? _custom;
    /// <summary>
    /// Which run to view: 0 is live, 1 to 3 are earlier saved runs. The custom tab resets it to 0.
    /// </summary>
    private int _history;
    private Button _historyButton = null!;
    /// <summary>
    /// Unscaled time at which Update may start the next poll. Switch sets it to zero so a new
    /// source is read on the next frame.
    /// </summary>
    private float _nextRead;

    private string FavoritesPath => Path.Combine(Loc.RuntimeDirectory, "log-favorites.json");

    internal static void Open(OverviewRepository repo, IReadOnlyList<OverviewMod> installedMods)
    {
        // CreateModalPanel can return null, in which case nothing is opened. Build must run after
        // _panel and the mod list are set, and before Current is published.
        var panel = OverviewUi.CreateModalPanel("MCE_LogWindow", 1580, 980);
        if (panel == null) return;
        var view = panel.gameObject.AddComponent<LogWindow>();
        view._repo = repo;
        view._installedMods = installedMods.ToArray();
        view._panel = panel;
        view.Build();
        Current = view;
        // Back/close first peels off the top overlay. Only when none is open does it ask BackGuard
        // and close the whole modal.
        OverviewUi.SetModalCloseHandler(() =>
        {
            if (view != null && view.CloseTopLayer()) return;
            if (BackGuard.Allow()) OverviewUi.CloseModal();
        });
        GamepadSupport.MarkSelectable(view._search.gameObject);
    }

    private static string T(string en, string zh, string tw) => Loc.T(en, zh, tw);

    private void Build()
    {
        var width = _panel.rect.width;
        var height = _panel.rect.height;
        try
        {
            // Favorites come from a JSON array of strings, and null entries are skipped. An I/O or
            // JSON error only puts its message on the status line; the window still opens with no
            // favorites.
            if (File.Exists(FavoritesPath))
                foreach (var source in JArray.Parse(File.ReadAllText(FavoritesPath)).Values<string>())
                    if (source != null) _favoriteSources.Add(source);
        }
        catch (Exception ex) when (ex is IOException or JsonException) { _error = ex.Message; }
        OverviewUi.Place(OverviewUi.Text(_panel, T("Runtime logs", "运行日志", "執行日誌"), 24).rectTransform,
            22, 12, width - 44, 32);
        Tab("BepInEx", "bep", 22);
        Tab(T("Game log", "游戏日志", "遊戲日誌"), "game", 160);
        Tab(T("Custom logs", "自定义日志", "自訂日誌"), "custom", 298);
        _logFolderButton = Btn(T("Log folder", "打开日志文件夹", "開啟日誌資料夾"), OpenLogFolder, 442, 56, 154, UiActionRole.Overview);
        _exportFolderButton = Btn(T("Export folder", "打开导出文件夹", "開啟匯出資料夾"), () => { if (_exportSucceeded) OpenFolder(_exportDestination); }, width - 322, 56, 164, UiActionRole.Overview);
        Btn(T("Export…", "导出……", "匯出……"), ShowExportOptions, width - 148, 56, 126, UiActionRole.Commit);
        // The filter buttons are laid out from the right edge leftward with 12 px gaps. For a 1580
        // wide panel: history at 1368, mod at 1176, level at 964, so the search box gets max(150,
        // 964 − 34) = 930 px.
        var historyX = width - 22 - 190;
        var modX = historyX - 12 - 180;
        var levelX = modX - 12 - 200;
        _search = OverviewUi.Input(_panel, "", false, "");
        OverviewUi.Place((RectTransform)_search.transform, 22, 100, Math.Max(150, levelX - 12 - 22), 34);
        var searchHint = OverviewUi.Text(_search.textViewport,
            Loc.T("Search messages or mods...", "搜索日志正文、模组名……", "搜尋日誌正文、模組名稱……"), 15);
        OverviewUi.Fill(searchHint.rectTransform, 0);
        searchHint.color = OverviewUi.Muted;
        _search.placeholder = searchHint;
        _search.textComponent.fontSize = 17;
        SearchDebounce.Attach(_search, _ => Refilter());
        _levelButton = Btn("日志等级：全部", PickLevel, levelX, 100, 200, UiActionRole.Edit);
        // Wheeling over the level button cycles through solo levels. Slot 0 is "all" and slots 1
        // to 6 each show one level, which is why the count passed is LevelValues.Length + 1.
        _levelButton.gameObject.AddComponent<LogLevelWheel>().Changed = direction =>
        {
            SetSoloLevel(LogViewRules.CycleLevel(SoloLevel(), direction, LevelValues.Length + 1));
            Refilter();
        };
        _modButton = Btn("模组：全部", PickMod, modX, 100, 180, UiActionRole.Edit);
        _historyButton = Btn(HistoryCaption(), PickHistory, historyX, 100, 190, UiActionRole.Guide);
        _pauseButton = Btn(T("Pause", "暂停刷新", "暫停重新整理"), () => _paused = !_paused, 22, height - 48, TimeWidth, UiActionRole.Edit);
        // Normalized position 0 is the bottom of the list, so turning Follow on jumps to the
        // newest line.
        _followButton = Btn(T("Follow", "跟随最新", "跟隨最新"), () => { _follow = !_follow; if (_follow) ScrollTo(0); }, 22 + 122, height - 48, TimeWidth, UiActionRole.Commit);
        Btn("跳到顶部", () => { _follow = false; ScrollTo(1); }, 22 + 244, height - 48, TimeWidth, UiActionRole.Overview);
        Btn("跳到底部", () => { _follow = true; _hasSelection = false; ScrollTo(0); }, 22 + 366, height - 48, TimeWidth, UiActionRole.Overview);
        // On gamepad the view starts with Follow off, so the list does not keep snapping back to
        // the bottom.
        if (GamepadSupport.IsGamepad) _follow = false;
        _consoleButton = Btn(T("Console: off", "控制台：关闭", "控制台：關閉"), () =>
        {
            try { BepInExConsoleControl.Toggle(); }
            catch (Exception ex) { _error = ex.Message; }
        }, 22 + 916, height - 48, 120, UiActionRole.Overview);
        _activity = OverviewUi.Text(_panel, "", 15);
        OverviewUi.Place(_activity.rectTransform, 22, height - 130, width - 44, 24);
        OverviewUi.Place(OverviewUi.Text(_panel, Loc.T("Time (* received)", "时间（* 接收时间）", "時間（* 接收時間）"), 12).rectTransform,
            30, 142, TimeWidth, 24);
        var modHeading = OverviewUi.Text(_panel, Loc.T("Mod name / package ID", "模组译名／包 ID", "模組譯名／套件 ID"), 12);
        OverviewUi.Place(modHeading.rectTransform, 30 + TimeWidth, 142, ModWidth, 24);
        modHeading.raycastTarget = true;
        // Clicking the mod heading switches between display names and package IDs. The name cache
        // and the mod filter are cleared because both were built under the old mode.
        modHeading.gameObject.AddComponent<LogHeaderClick>().Clicked = _ =>
        {
            _showPackageId = !_showPackageId;
            _modFilter = "";
            _modNames.Clear();
            Refilter();
        };
        OverviewUi.Place(OverviewUi.Text(_panel, Loc.T("Log message", "日志正文", "日誌正文"), 12).rectTransform,
            30 + GutterWidth, 142, 180, 24);
        _viewport = OverviewUi.Panel("LogViewport", _panel, ModConfigLook.Surface(new Color(0.065f, 0.075f, 0.080f, 1f)));
        OverviewUi.Place(_viewport, 22, 168, width - 62, height - 268);
        _viewport.gameObject.AddComponent<RectMask2D>();
        _content = OverviewUi.Rect("Lines", _viewport);
        _content.anchorMin = _content.anchorMax = new Vector2(0, 1);
        _content.pivot = new Vector2(0, 1);
        _content.sizeDelta = Vector2.zero;
        _scroll = _viewport.gameObject.AddComponent<ScrollRect>();
        _scroll.viewport = _viewport;
        _scroll.content = _content;
        _scroll.horizontal = false;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 46;
        _scroll.inertia = false;
        var readingSurface = _viewport.gameObject.AddComponent<LogReadingSurface>();
        readingSurface.Scroll = _scroll;
        readingSurface.targetGraphic = _viewport.GetComponent<Image>();
        readingSurface.transition = Selectable.Transition.None;
        // Paging converts a pixel amount into a normalized step by dividing by the scrollable
        // range. With a range of 2000 px, a 500 px page moves 0.25. It returns false when there is
        // nothing to scroll or the position did not change, for example at either end.
        readingSurface.TryMovePage = amount =>
        {
            _follow = false;
            var before = _scroll.verticalNormalizedPosition;
            var range = Mathf.Max(0, _content.rect.height - _viewport.rect.height);
            if (range < 1) return false;
            _scroll.StopMovement();
            _scroll.verticalNormalizedPosition = Mathf.Clamp01(before - amount / range);
            return Mathf.Abs(_scroll.verticalNormalizedPosition - before) > 0.0001f;
        };
        _measure = OverviewUi.Text(_panel, "", 16);
        _measure.richText = false;
        _measure.textWrappingMode = TextWrappingModes.Normal;
        _measure.gameObject.SetActive(false);
        _viewport.gameObject.AddComponent<LogTextSelection>().Owner = this;
        // Row pool sized to cover the viewport plus three spare rows. A 712 px viewport gives
        // ceil(30.96) + 3 = 34 slots. Each slot owns a selection highlight, a search highlight,
        // the message text and the gutter time and mod labels.
        for (var slot = 0; slot < (int)Math.Ceiling(_viewport.rect.height / LineHeight) + 3; slot++)
        {
            var highlight = OverviewUi.Panel("Selection", _content, new Color(0.20f, 0.49f, 0.65f, 0.65f)).GetComponent<Image>();
            highlight.raycastTarget = false;
            _highlights.Add(highlight);
            var match = OverviewUi.Panel("SearchMatch", _content,
                ModConfigLook.Surface(new Color(0.7f, 0.72f, 0.68f, 0.06f))).GetComponent<Image>();
            match.raycastTarget = false;
            _searchHighlights.Add(match);
            var row = OverviewUi.Text(_content, "", 16);
            row.richText = true;
            row.textWrappingMode = TextWrappingModes.NoWrap;
            row.overflowMode = TextOverflowModes.Overflow;
            row.raycastTarget = false;
            row.alignment = TextAlignmentOptions.CaplineLeft;
            row.fontStyle = FontStyles.Normal;
            row.fontWeight = FontWeight.Regular;
            _rows.Add(row);
            var time = OverviewUi.Text(_viewport, "", 13);
            time.color = ModConfigLook.Surface(new Color(0.57f, 0.63f, 0.65f));
            time.alignment = TextAlignmentOptions.CaplineLeft;
            _times.Add(time);
            var mod = OverviewUi.Text(_viewport, "", 14);
            mod.color = new Color(0.49f, 0.77f, 0.82f);
            mod.overflowMode = TextOverflowModes.Ellipsis;
            mod.alignment = TextAlignmentOptions.CaplineLeft;
            _mods.Add(mod);
        }
        _horizontal = MakeScrollbar("HorizontalScrollbar", 22, height - 130, width - 62, 10, false);
        _vertical = MakeScrollbar("VerticalScrollbar", width - 34, 168, 12, height - 268, true);
        _scroll.horizontalScrollbar = _horizontal;
        _scroll.verticalScrollbar = _vertical;
        // Opaque backing for the gutter columns. The time and mod labels are then moved to the end
        // of the sibling list so they draw on top of it.
        var fixedColumns = OverviewUi.Panel("FixedColumns", _viewport, ModConfigLook.Surface(new Color(0.08f, 0.10f, 0.11f, 1f)));
        OverviewUi.Place(fixedColumns, 0, 0, GutterWidth, _viewport.rect.height);
        fixedColumns.GetComponent<Image>().raycastTarget = false;
        foreach (var time in _times) time.transform.SetAsLastSibling();
        foreach (var mod in _mods) mod.transform.SetAsLastSibling();
        // Built after the gutter labels, and it moves itself to the last sibling, so the pinned
        // error overlay covers the top of the list, gutter included.
        BuildPinnedArea();
        _nameTip = OverviewUi.Text(_panel, "", 15);
        _nameTip.color = new Color(0.68f, 0.88f, 0.92f);
        OverviewUi.Place(_nameTip.rectTransform, 30, 180, width - 60, 28);
        _nameTip.gameObject.SetActive(false);
        _viewport.gameObject.AddComponent<LogNameHover>().Owner = this;
        _status = OverviewUi.Text(_panel, "", 13);
        OverviewUi.Place(_status.rectTransform, 22, height - 98, width - 44, 44);
        _status.textWrappingMode = TextWrappingModes.Normal;
        _status.overflowMode = TextOverflowModes.Ellipsis;
        _status.maxVisibleLines = 2;
        _status.alignment = TextAlignmentOptions.TopLeft;
        Btn(T("Copy selection", "复制选中", "複製選取"), CopySelection, 490, height - 48, TimeWidth, UiActionRole.Edit);
        Btn(T("Copy record", "复制整条", "複製整條"), () =>
        {
            var source = _selectionPinned ? _pinLines : _lines;
            if (_selectionEnd.Row >= 0 && _selectionEnd.Row < source.Count) GUIUtility.systemCopyBuffer = source[_selectionEnd.Row].RecordKey;
        }, 602, height - 48, TimeWidth, UiActionRole.Edit);
        Btn(T("Copy filtered", "复制筛选结果", "複製篩選結果"), () => GUIUtility.systemCopyBuffer = string.Join("\n", _filteredRecords), 714, height - 48, TimeWidth, UiActionRole.Edit);
        Btn(T("Stack", "展开／收起栈", "展開／收起棧"), ToggleStack, 826, height - 48, TimeWidth);
        Btn(T("Close", "关闭", "關閉"), OverviewUi.RequestCloseModal, width - 130, height - 48, 108);
        // Every caption outside the viewport is passed through DiagnosticUiLanguage.Text once. Log
        // rows and the measuring object are left alone.
        foreach (var text in _panel.GetComponentsInChildren<TextMeshProUGUI>(true))
            if (!text.transform.IsChildOf(_viewport) && text != _measure) text.text = DiagnosticUiLanguage.Text(text.text);
        // Opens on the BepInEx tab, which also resolves the path and runs the first Refilter.
        Switch("bep");
    }

    private UnityEngine.UI.Button Btn(string caption, Action action, float x, float y, float width,
        UiActionRole role = UiActionRole.Neutral)
    {
        // The caption goes through the UI language pass here, so callers can pass fixed text.
        var button = OverviewUi.Button(_panel, DiagnosticUiLanguage.Text(caption), action, width, 32, role);
        OverviewUi.Place((RectTransform)button.transform, x, y, width, 32);
        return button;
    }

    private void Tab(string name, string id, float x)
    {
        _tabs[id] = Btn(name, () =>
        {
            Switch(id);
            // Choosing the custom tab opens the source picker right away; Switch has already
            // selected the first ordered source.
            if (id == "custom") PickSource();
        }, x, 56, 128, UiActionRole.Overview);
    }

    /// <summary>
    /// Resets all per-source state so that nothing from the previous source leaks into the new one.
    /// That covers records, caches, activity counters, the mod filter and any open dropdown.
    /// </summary>
    private void Switch(string tab)
    {
        if (_options != null) { Destroy(_options.gameObject); _options = null; }
        // Bumping the generation makes Update discard a read that is still in flight for the old
        // source.
        _generation++;
        _paused = false;
        _hasSelection = false;
        _tab = tab;
        _records = Array.Empty<MceLogRecord>();
        _error = "";
        _readError = ""; _pendingRefilter = false;
        _path = ""; _custom = null; _recordStamp = "";
        _repeatIndex.Clear();
        _wrapped.Clear();
        _lastSequence = 0;
        _addedTotal = 0;
        _batchAdded = 0;
        _rate = 0;
        _repeat = 0;
        _repeatText = "";
        _liveEpoch = "";
        _modFilter = "";
        var old = _reader;
        _reader = null;
        // A reader still in use by a background read is disposed only after that read finishes.
        if (_read == null) old?.Dispose();
        else _read.ContinueWith(_ => old?.Dispose());
        if (tab == "custom") _history = 0;
        // For BepInEx and game logs, a history run reads that run's saved copy; an empty path
        // means no copy was saved. The live game log is the first candidate path that exists, or
        // else the first candidate at all.
        if (tab != "custom" && _history > 0)
            _path = HistoryPath(tab == "game");
        else if (tab == "bep")
            _path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        else if (tab == "game")
            _path = GamePaths().FirstOrDefault(File.Exists) ?? GamePaths().First();
        if (tab == "custom")
        {
            // Custom sources are ordered with the manager's own source first, and the first one is
            // opened by default. A source with no file has no reader, and StartRead then reads it
            // through MceLogApi.
            _custom = OrderCustomSources(MceLogApi.List()).FirstOrDefault();
            _path = _custom?.File ?? "";
        }
        if (_path.Length > 0) _reader = new LogFileReader(_path);
        _nextRead = 0;
        Refilter();
    }

    private static string LevelName(int index) => index switch
    {
        0 => T("Debug", "调试", "除錯"), 1 => T("Info", "信息", "資訊"),
        2 => T("Warning", "警告", "警告"), 3 => T("Error", "错误", "錯誤"),
        4 => T("Fatal", "严重错误", "嚴重錯誤"), _ => T("Unknown", "未识别", "未識別")
    };
    /// <summary>
    /// Levels missing from LevelValues count as shown, so an unexpected level value is never
    /// filtered out.
    /// </summary>
    private bool LevelShown(MceLogLevel level)
    {
        var index = Array.IndexOf(LevelValues, level);
        return index < 0 || _levelOn[index];
    }

    private bool AllLevelsOn => _levelOn.All(on => on);

    /// <summary>
    /// Returns 1 to 6 only when exactly one level is on: with only Error on, IndexOf gives 3 and
    /// the result is 4. All levels on, several on, or none on all give 0.
    /// </summary>
    private int SoloLevel()
    {
        if (AllLevelsOn) return 0;
        return _levelOn.Count(on => on) == 1 ? Array.IndexOf(_levelOn, true) + 1 : 0;
    }

    private void SetSoloLevel(int solo)
    {
        // Solo 0 switches every level on; solo n leaves only index n − 1 on.
        for (var index = 0; index < _levelOn.Length; index++) _levelOn[index] = solo == 0 || index == solo - 1;
    }

    private string LevelCaption()
    {
        // The caption names up to two levels and counts three or more. Debug and Error give
        // "Debug, Error", three levels give "3 levels", and none gives "None".
        var shown = Enumerable.Range(0, _levelOn.Length).Where(i => _levelOn[i]).ToArray();
        var text = shown.Length == _levelOn.Length ? T("All", "全部", "全部")
            : shown.Length == 0 ? T("None", "无", "無")
            : shown.Length <= 2 ? string.Join(T(", ", "、", "、"), shown.Select(LevelName))
            : T(shown.Length + " levels", shown.Length + " 项", shown.Length + " 項");
        return T("Log level: ", "日志等级：", "日誌等級：") + text;
    }

    private void ScrollTo(float value) { _scroll.verticalNormalizedPosition = value; }

    private Scrollbar MakeScrollbar(string name, float x, float y, float width, float height, bool vertical)
    {
        var rect = OverviewUi.Rect(name, _panel);
        OverviewUi.Place(rect, x, y, width, height);
        rect.gameObject.AddComponent<Image>().color = ModConfigLook.Surface(new Color(0.11f, 0.15f, 0.16f, 1f));
        var area = OverviewUi.Rect("SlidingArea", rect);
        OverviewUi.Fill(area, 1);
        var handle = OverviewUi.Rect("Handle", area);
        OverviewUi.Fill(handle, 0);
        var image = handle.gameObject.AddComponent<Image>();
        image.color = new Color(0.38f, 0.59f, 0.61f, 1f);
        var scrollbar = rect.gameObject.AddComponent<Scrollbar>();
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = image;
        scrollbar.direction = vertical ? Scrollbar.Direction.BottomToTop : Scrollbar.Direction.LeftToRight;
        if (vertical) rect.gameObject.AddComponent<LogScrollbarInput>().Owner = this;
        return scrollbar;
    }

    private void OpenLogFolder()
    {
        if (_path.Length > 0) OpenFolder(_path);
    }

    private void OpenFolder(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            if (!Directory.Exists(full)) full = Path.GetDirectoryName(full) ?? "";
            if (full.Length == 0 || !Directory.Exists(full))
            {
                _error = T("Folder not found: ", "文件夹不存在：", "文件夾不存在：") + path;
                return;
            }
            Application.OpenURL(new Uri(full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).AbsoluteUri);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or UriFormatException or System.Security.SecurityException)
        {
            _error = ex.Message;
        }
    }

    private static Color LevelColor(MceLogLevel level) => level switch
    {
        MceLogLevel.Warning => new Color(1f, 0.80f, 0.30f),
        MceLogLevel.Error or MceLogLevel.Fatal => new Color(1f, 0.40f, 0.37f),
        MceLogLevel.Debug => ModConfigLook.Surface(new Color(0.66f, 0.64f, 0.80f)),
        _ => OverviewUi.Ivory
    };

    private void Near(RectTransform popup, RectTransform anchor)
    {
        // Converts the anchor's bottom-left corner into panel-local space. Adding half the panel
        // size turns it into top-left offsets when the panel's origin is its centre. If the popup
        // would run off the bottom, it flips above the anchor; horizontally it is clamped inside a
        // 12 px margin.
        var bottom = _panel.InverseTransformPoint(anchor.TransformPoint(new Vector3(0, -anchor.rect.height)));
        var x = bottom.x + _panel.rect.width * 0.5f;
        var y = _panel.rect.height * 0.5f - bottom.y + 5;
        if (y + popup.rect.height > _panel.rect.height - 12)
            y = Math.Max(12, y - popup.rect.height - anchor.rect.height - 10);
        OverviewUi.Place(popup, Mathf.Clamp(x, 12, Math.Max(12, _panel.rect.width - popup.rect.width - 12)),
            y, popup.rect.width, popup.rect.height);
    }

    private void PickLevel()
    {
        if (_options != null) { Destroy(_options.gameObject); _options = null; }
        // The "All" row reads true only when every level is on. Writing it sets every level to
        // that value, so unticking it hides all levels.
        var options = new List<SourceToolOption>
        {
            new() { Entry = new UiMenuEntry { Label = T("All", "全部", "全部"), Role = UiActionRole.Edit },
                ReadValue = () => AllLevelsOn, WriteValue = value =>
           {
               for (var index = 0; index < _levelOn.Length; index++) _levelOn[index] = value;
               Refilter();
           } }
        };
        for (var i = 0; i < LevelValues.Length; i++)
        {
            // Copies the loop variable so each row's closures bind their own level index.
            var index = i;
            options.Add(new SourceToolOption
            {
                Entry = new UiMenuEntry { Label = LevelName(i), Role = UiActionRole.Edit },
                LabelColor = LevelLabelColor(i),
                ReadValue = () => _levelOn[index],
                WriteValue = value => { _levelOn[index] = value; Refilter(); }
            });
        }
        OverviewUi.SourceToolsDropdown((RectTransform)_levelButton.transform,
            [new SourceToolGroup(T("Log level", "日志等级", "日誌等級"), OverviewUi.Ivory, options)], (_, _) => { }, _panel, 420);
    }

    private static Color LevelLabelColor(int index) =>
        LevelValues[index] == MceLogLevel.Info ? OverviewUi.Ivory
        : LevelValues[index] == MceLogLevel.Unknown ? OverviewUi.Muted : LevelColor(LevelValues[index]);

    /// <summary>
    /// Any value of 3 or more is labelled as three runs back.
    /// </summary>
    private static string HistoryName(int back) => back switch
    {
        0 => T("This run", "本次", "本次"), 1 => T("Last run", "上次", "上次"),
        2 => T("2 runs ago", "上上次", "上上次"), _ => T("3 runs ago", "3 次前", "3 次前")
    };
    private string HistoryCaption() => T("Run: ", "查看：", "查看：") + HistoryName(_history);

    private string HistoryPath(bool game) => LogHistory.File(_history, game) ?? "";

    private void PickHistory()
    {
        if (_options != null) { Destroy(_options.gameObject); _options = null; }
        var game = _tab == "game";
        // Offers four runs. When run 1 has no saved session time, the game tab on a machine with a
        // previous Unity player log notes that file instead. Choosing an entry parses its index
        // back and re-runs Switch on the current tab.
        var entries = Enumerable.Range(0, 4).Select(back =>
        {
            if (back == 0) return (HistoryName(0) + T(" (live)", "（实时）", "（即時）"), "0");
            var time = LogHistory.SessionTime(back);
            var note = !time.HasValue && back == 1 && game && LogHistory.PreviousUnityLog() != null
                ? T(" (Unity Player-prev.log)", "（Unity Player-prev.log）", "（Unity Player-prev.log）")
                : (!time.HasValue ? T(" (none saved)", "（没有记录）", "（沒有紀錄）") : " · " + time.Value.ToString("MM-dd HH:mm"));
            return (HistoryName(back) + note, back.ToString());
        }).ToArray();
        WindowPopover.Menu(_panel, (RectTransform)_historyButton.transform,
            T("Which run", "查看哪一次启动的日志", "查看哪一次啟動的日誌"), entries, _history.ToString(),
            value => { _history = int.Parse(value); Switch(_tab); });
    }

    /// <summary>
    /// Resolves a record to the Guid of the first installed mod whose Guid or RawName matches its
    /// category, or else to the raw category. The favorite set and the mod filter both compare
    /// against this value.
    /// </summary>
    private string FavoriteKey(MceLogRecord record) =>
        _installedMods.FirstOrDefault(m => m.Guid.Equals(record.Category, StringComparison.OrdinalIgnoreCase)
            || m.RawName.Equals(record.Category, StringComparison.OrdinalIgnoreCase))?.Guid ?? record.Category;

    private void SaveFavorites()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FavoritesPath)!);
        File.WriteAllText(FavoritesPath, new JArray(_favoriteSources.OrderBy(s => s)).ToString());
    }

    /// <summary>
    /// Builds the mod filter dropdown. A fixed group holds "All mods" and the favorites-only
    /// toggle. Then each category present in the current records is grouped under its mod's group,
    /// and categories without a matching mod go under "runtime".
    /// </summary>
    private void PickMod()
    {
        if (_options != null) { Destroy(_options.gameObject); _options = null; }
        var groups = new List<SourceToolGroup>
        {
            new(T("Filter by mod", "按模组筛选", "按模組篩選"), OverviewUi.Ivory, new List<SourceToolOption>
            {
                new()
                {
                    Entry = new UiMenuEntry
                    {
                        Label = T("All mods", "全部模组", "全部模組"), Role = UiActionRole.Edit,
                        Checked = _modFilter.Length == 0,
                        Invoke = () => { _modFilter = ""; Refilter(); }
                    }
                },
                new()
                {
                    Entry = new UiMenuEntry
                    {
                        Label = T("Favorites only", "仅收藏", "僅收藏"), Role = UiActionRole.Edit
                    },
                    ReadValue = () => _favoritesOnly,
                    WriteValue = value => { _favoritesOnly = value; Refilter(); }
                }
            })
        };
        var categories = _records.Select(r => r.Category).Distinct()
            .Select(category =>
            {
                var match = _installedMods.FirstOrDefault(m =>
                    m.Guid.Equals(category, StringComparison.OrdinalIgnoreCase)
                    || m.RawName.Equals(category, StringComparison.OrdinalIgnoreCase));
                return (Category: category, Mod: match, GroupId: match?.Rule.groupId ?? "runtime");
            })
            .ToList();
        var tree = new GroupTree(_repo.State.groups);
        // Buckets follow the order of the group tree, and mods within a bucket follow their rule
        // order. Unmatched categories sort with order 0.
        foreach (var bucket in categories.GroupBy(e => e.GroupId).OrderBy(g => tree.Position(g.Key)))
        {
            var groupId = bucket.Key;
            var group = tree.Get(groupId);
            var label = group == null ? T("Runtime / other sources", "运行时／其他来源", "運行時／其他來源")
                : tree.Path(groupId, " › ");
            var color = OverviewUi.Blue;
            if (group != null) ColorUtility.TryParseHtmlString(group.color, out color);
            var options = new List<SourceToolOption>();
            foreach (var entry in bucket.OrderBy(e => e.Mod?.Rule.order ?? 0))
            {
                var name = entry.Mod == null
                    ? (entry.Category.Length > 0 ? entry.Category : T("Unidentified source", "未识别来源", "未識別來源"))
                    : OverviewLanguageBridge.GetDisplayName(entry.Mod);
                var detail = entry.Mod == null ? "" : PackageId(entry.Mod) + ", " + entry.Mod.DisplayVersion;
                // Uses the same matching rule as FavoriteKey, so the filter value set here equals
                // what Refilter computes for that mod's records.
                var favoriteId = entry.Mod?.Guid ?? entry.Category;
                options.Add(new SourceToolOption
                {
                    Entry = new UiMenuEntry
                    {
                        Label = name + (detail.Length > 0 ? "  (" + detail + ")" : ""),
                        Role = UiActionRole.Edit, Checked = _modFilter == favoriteId, Invoke = () => { _modFilter = favoriteId; Refilter(); }
                    },
                    RowInvokes = true,
                    ReadValue = () => _favoriteSources.Contains(favoriteId),
                    WriteValue = value =>
                    {
                        if (value) _favoriteSources.Add(favoriteId);
                        else _favoriteSources.Remove(favoriteId);
                        SaveFavorites();
                        Refilter();
                    },
                    Hint = () => T("Click the row to show only this mod; the box marks it as a favorite.", "点整行只看这个模组；左边的框是收藏。", "點整列只看這個模組；左邊的框是收藏。")
                });
            }
            groups.Add(new SourceToolGroup($"{label} ({options.Count})", color, options));
        }
        OverviewUi.SourceToolsDropdown((RectTransform)_modButton.transform, groups, (_, _) => { }, _panel, 640);
    }

    private void ShowChoices(string heading, IReadOnlyList<(string Text, Action Action)> choices)
    {
        if (_options != null) { Destroy(_options.gameObject); _options = null; }
        var entries = choices.Select(choice => new UiMenuEntry { Label = DiagnosticUiLanguage.Text(choice.Text), Role = UiActionRole.Edit, Invoke = choice.Action }).ToList();
        // The choices dropdown is always anchored under the custom tab button, since its only
        // caller picks custom sources.
        OverviewUi.CompactDropdown((RectTransform)_tabs["custom"].transform, DiagnosticUiLanguage.Text(heading), entries, _panel);
    }

    /// <summary>
    /// Shows "namespace-name" when both package parts exist, otherwise the mod Guid.
    /// </summary>
    private static string PackageId(OverviewMod mod) => mod.PackageName.Length == 0
        || mod.PackageNamespace.Length == 0 ? mod.Guid : mod.PackageNamespace + "-" + mod.PackageName;

    /// <summary>
    /// Resolves the gutter name for a record. A category is matched to an installed mod by Guid or
    /// RawName and otherwise shown as is. Without a category, the message is searched for any mod's
    /// Guid, or RawName longer than 3 characters, and the result is empty when nothing matches.
    /// </summary>
    private string ModName(MceLogRecord record)
    {
        var key = record.Category.Length > 0 ? record.Category : record.Message;
        if (_modNames.TryGetValue(key, out var cached)) return cached;
        if (_modNames.Count > 12000) _modNames.Clear();
        if (record.Category.Length > 0)
        {
            var mod = _installedMods.FirstOrDefault(m => string.Equals(m.Guid, record.Category, StringComparison.OrdinalIgnoreCase)
                || string.Equals(m.RawName, record.Category, StringComparison.OrdinalIgnoreCase));
            return _modNames[key] = mod == null ? record.Category
                : _showPackageId ? PackageId(mod) : OverviewLanguageBridge.GetDisplayName(mod);
        }
        var match = _installedMods.FirstOrDefault(m => m.Guid.Length > 0 && record.Message.IndexOf(m.Guid,
                StringComparison.OrdinalIgnoreCase) >= 0
            || m.RawName.Length > 3 && record.Message.IndexOf(m.RawName, StringComparison.OrdinalIgnoreCase) >= 0);
        return _modNames[key] = match == null ? "" : _showPackageId
            ? PackageId(match) : OverviewLanguageBridge.GetDisplayName(match);
    }

    /// <summary>
    /// Measures incoming log volume from the last record's sequence number.
    /// </summary>
    private void TrackActivity(MceLogRecord[] records)
    {
        var now = Time.unscaledTime;
        // An empty read sets the rate to zero and restarts the timing.
        if (records.Length == 0) { _rate = 0; _lastReadAt = now; return; }
        var epoch = records[^1].Epoch;
        var sequence = records[^1].Sequence;
        // A new epoch, which includes the very first read, only sets the baseline, because
        // sequence numbers from another epoch cannot be subtracted.
        if (_liveEpoch != epoch)
        {
            _liveEpoch = epoch;
            _lastSequence = sequence;
            _rate = 0;
            _lastReadAt = now;
            return;
        }
        // The rate is new records over elapsed time, with the time floored at 0.05 s. Going from
        // sequence 100 to 130 in 0.6 s adds 30 and gives 50 per second.
        _batchAdded = (int)Math.Min(int.MaxValue, Math.Max(0, sequence - _lastSequence));
        _rate = _batchAdded / Math.Max(0.05f, now - _lastReadAt);
        _addedTotal += _batchAdded;
        // Counts consecutive identical category|message pairs among the new records only. The run
        // carries across polls and resets at the first different record.
        foreach (var record in records.Where(r => r.Sequence > _lastSequence))
        {
            var key = record.Category + "|" + record.Message;
            if (key == _repeatText) _repeat++; else { _repeatText = key; _repeat = 1; }
        }
        _lastSequence = sequence;
        _lastReadAt = now;
    }

    /// <summary>
    /// Candidate game log locations in priority order, with blank and case-insensitively duplicate
    /// paths dropped.
    /// </summary>
    private static string[] GamePaths() => new[]
    {
        Application.consoleLogPath,
        Path.Combine(Application.persistentDataPath, "Player.log"),
        Path.Combine(Paths.GameRootPath, "output_log.txt")
    }.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Sorting on a bool in descending order puts sources whose Id ends in "/manager" first. The
    /// stable sort keeps all other sources in their listed order.
    /// </summary>
    private static MceLogApi.Source[] OrderCustomSources(MceLogApi.Source[] sources)
        => sources.OrderByDescending(source => source.Id.EndsWith("/manager", StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// Picking a source runs Switch for its reset, then replaces the default reader with the chosen
    /// one. The generation is bumped again so any pending read is discarded.
    /// </summary>
    private void PickSource()
    {
        var sources = OrderCustomSources(MceLogApi.List());
        ShowChoices("自定义日志来源",
            sources.Select(source => (
                    (source.Id.EndsWith("/manager", StringComparison.Ordinal) ? "★ " : "") + source.Name,
                    (Action)(() =>
                    {
                        Switch("custom");
                        var old = _reader;
                        _reader = null;
                        if (_read == null) old?.Dispose(); else _read.ContinueWith(_ => old?.Dispose());
                        _generation++;
                        _custom = source;
                        _path = source.File;
                        _reader = _path.Length == 0 ? null : new LogFileReader(_path);
                        _recordStamp = "";
                    })))
                .ToArray());
    }

    /// <summary>
    /// Reader and source are copied into locals so the background task keeps using the objects it
    /// started with, even if Switch replaces the fields meanwhile.
    /// </summary>
    private void StartRead(bool earlier = false)
    {
        _readGeneration = _generation;
        _loadEarlier = earlier;
        var reader = _reader;
        var custom = _custom;
        _read = Task.Run(() => reader != null ? reader.Read(earlier)
            : custom != null ? MceLogApi.Read(custom) : Array.Empty<MceLogRecord>());
    }

    /// <summary>
    /// Per-frame driver. It collects finished reads and exports, refreshes button captions and
    /// interactability, schedules the next poll, keeps overlays wired, redraws both lists and
    /// builds the status line.
    /// </summary>
    private void Update()
    {
        if (_read?.IsCompleted == true)
        {
            // A result is used only if no Switch happened since the read started, and, while
            // paused, only for explicit load-earlier reads. Stale or paused results are dropped,
            // but _read is still cleared.
            if (_readGeneration == _generation && (!_paused || _loadEarlier))
            {
                if (_read.IsFaulted) _readError = _read.Exception.GetBaseException().Message;
                else
                {
                    _readError = "";
                    var latest = _read.Result;
                    // Activity and the repeat index update on every read. _records and Refilter
                    // change only when the snapshot stamp differs, so an unchanged file costs no
                    // rebuild.
                    var stamp = LogRepeatIndex.SnapshotStamp(latest);
                    TrackActivity(latest);
                    _repeatIndex.Update(latest);
                    if (stamp != _recordStamp)
                    {
                        _recordStamp = stamp;
                        _records = latest;
                        // While the user is selecting, the refilter is postponed so the selected
                        // rows keep their indices.
                        if (!_selecting && !_hasSelection) Refilter(); else _pendingRefilter = true;
                    }
                }
            }
            _read = null;
        }
        if (_pendingRefilter && !_selecting && !_hasSelection) { _pendingRefilter = false; Refilter(); }
        // The export task is watched here because it runs in the background. Its outcome goes to
        // the status line and, through ExportFinished, to the dialog if that is still open.
        if (_export?.IsCompleted == true)
        {
            _exportSucceeded = !_export.IsFaulted;
            var failure = _export.IsFaulted ? _export.Exception!.GetBaseException().Message : null;
            _error = failure != null ? "导出失败：" + failure
                : (_exportFallbackNote != null ? "导出完成（固定位置）：" : "导出完成：") + _exportDestination;
            _export = null;
            ExportFinished(failure);
        }
        TickExportPanel();
        _consoleButton.GetComponentInChildren<TextMeshProUGUI>().text =
            BepInExConsoleControl.Active ? T("Console: on", "控制台：开启", "控制台：開啟") : T("Console: off", "控制台：关闭", "控制台：關閉");
        // Keyboard and gamepad navigation is invalidated only when a button's interactable state
        // actually changes, not every frame.
        var layoutDirty = _exportFolderButton.interactable != _exportSucceeded
            || _logFolderButton.interactable != (_path.Length > 0)
            || _historyButton.interactable != (_tab != "custom");
        _exportFolderButton.interactable = _exportSucceeded;
        _logFolderButton.interactable = _path.Length > 0;
        _historyButton.interactable = _tab != "custom";
        _historyButton.GetComponentInChildren<TextMeshProUGUI>().text = HistoryCaption();
        if (layoutDirty) PublicationNavigation.Invalidate(_panel);
        foreach (var pair in _tabs) UiActionStyle.Select(pair.Value, pair.Key == _tab);
        UiActionStyle.Set(_pauseButton, _paused ? UiActionRole.Active : UiActionRole.Commit);
        UiActionStyle.Set(_followButton, _follow ? UiActionRole.Active : UiActionRole.Neutral);
        _pauseButton.GetComponentInChildren<TextMeshProUGUI>().text = _paused ? "继续刷新" : "暂停刷新";
        _followButton.GetComponentInChildren<TextMeshProUGUI>().text = _follow ? "跟随：开" : "跟随：关";
        // Polls at most every 0.6 s, and only when nothing blocks it: not paused, no selection,
        // and no read already running.
        if (!_paused && !_selecting && !_hasSelection && _read == null && Time.unscaledTime >= _nextRead)
        {
            _nextRead = Time.unscaledTime + 0.6f;
            StartRead();
        }
        // Follow keeps the view at the bottom on every frame until the user scrolls, pages or
        // selects.
        if (_follow && !_selecting && !_hasSelection) ScrollTo(0);
        // Both layers are offered to WireLayer. It acts only for the one that is currently on top.
        WireLayer(_errorDetails);
        WireLayer(_options);
        _activity.gameObject.SetActive(false);
        _activity.text = "新增 " + _addedTotal + " 条 · " + _rate.ToString("0.0") + " 条/秒"
            + (_repeat > 1 ? " · 连续重复 ×" + _repeat : "");
        _activity.color = _rate > 10 ? new Color(1f, 0.65f, 0.30f) : new Color(0.55f, 0.80f, 0.75f);
        _horizontal.gameObject.SetActive(false);
        // The vertical scrollbar appears only when the content is more than 1 px taller than the
        // viewport.
        _vertical.gameObject.SetActive(_content.sizeDelta.y > _viewport.rect.height + 1);
        Render();
        RenderPinned();
        var levelCaption = LevelCaption();
        var solo = SoloLevel();
        _levelButton.GetComponentInChildren<TextMeshProUGUI>().text = levelCaption;
        _levelButton.GetComponentInChildren<TextMeshProUGUI>().color = solo == 0 ? OverviewUi.Ivory : LevelColor(LevelValues[solo - 1]);
        _modButton.GetComponentInChildren<TextMeshProUGUI>().text = "模组：" + (_modFilter.Length == 0 ? "全部" : _modFilter);
        var source = _path.Length > 0 ? _path
            : _history > 0 ? T("No log was saved for this run", "这一次启动没有保存日志", "這一次啟動沒有儲存日誌")
            : _custom?.Name ?? "未接入自定义日志";
        var viewing = _history > 0 ? HistoryName(_history) + T(" (history) · ", "（历史）· ", "（歷史）· ") + source : source;
        _status.text = (_error.Length > 0 ? _error + "\n" : "")
            + (_readError.Length > 0 ? _readError + "\n" : "")
            + viewing
            + " · " + levelCaption + " · " + _lines.Count + " 行 · 新增 " + _addedTotal + " 条 · " + _rate.ToString("0.0") + " 条/秒"
            + (_repeat > 1 ? " · 连续重复 ×" + _repeat : "")
            + "（旧日志无时间显示 —；导出完整来源）"
            + (_paused ? " · 已暂停刷新" : "")
            + (_hasSelection ? " · 文字选择中，点击空白清除选择" : "");
        _activity.text = DiagnosticUiLanguage.Text(_activity.text);
        _status.text = DiagnosticUiLanguage.Text(_status.text);
        _modButton.GetComponentInChildren<TextMeshProUGUI>().text = DiagnosticUiLanguage.Text(_modButton.GetComponentInChildren<TextMeshProUGUI>().text);
        _pauseButton.GetComponentInChildren<TextMeshProUGUI>().text = DiagnosticUiLanguage.Text(_pauseButton.GetComponentInChildren<TextMeshProUGUI>().text);
        _followButton.GetComponentInChildren<TextMeshProUGUI>().text = DiagnosticUiLanguage.Text(_followButton.GetComponentInChildren<TextMeshProUGUI>().text);
        // Ctrl+C copies the selected log text, except while the search box has focus so its own
        // copy still works.
        var controlPressed = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (controlPressed && Input.GetKeyDown(KeyCode.C) && !_search.isFocused)
            CopySelection();
    }

    /// <summary>
    /// Rebuilds _lines, _pinLines and _filteredRecords from the repeat groups, and clears any
    /// selection since row indices change. Error and Fatal groups are routed to the pinned list
    /// instead of the main list.
    /// </summary>
    private void Refilter()
    {
        _renderRevision++;
        _lines.Clear();
        _pinLines.Clear();
        _filteredRecords.Clear();
        _hasSelection = false;
        var search = _search?.text ?? "";
        _textWidth = _viewport.rect.width;
        // Groups whose first record is Error or Fatal, keyed by group key. A record whose
        // signature is found here is skipped in the main list.
        var repeatedBySignature = _repeatIndex.Groups
            .Where(g => g.First.Level is MceLogLevel.Error or MceLogLevel.Fatal)
            .ToDictionary(g => g.Key, StringComparer.Ordinal);
        var signaturePrinted = new HashSet<string>(StringComparer.Ordinal);
        // Groups are walked in order of their latest occurrence, so a repeated message appears
        // once, at the place it last occurred.
        foreach (var group in _repeatIndex.Groups.OrderBy(g => g.LatestOrder))
        {
            var record = group.Latest;
            if (_favoritesOnly && !_favoriteSources.Contains(FavoriteKey(record))) continue;
            if (!LevelShown(record.Level)) continue;
            var modName = ModName(record);
            if (_modFilter.Length > 0 && FavoriteKey(record) != _modFilter) continue;
            // The copy text is the group's combined text when the record repeated, else the plain
            // record. It serves as the RecordKey for copying, stack collapse, expansion and
            // search.
            var copy = group.Count > 1 ? group.CopyText : LogParser.Plain(record);
            if (search.Length > 0 && !OverviewSearchText.MatchesText(search, copy)) continue;
            var signature = LogRepeatIndex.Key(record);
            if (repeatedBySignature.TryGetValue(signature, out var representative))
            {
                // A pinned error still counts towards "Copy filtered", but only once per
                // signature.
                if (signaturePrinted.Add(signature)) _filteredRecords.Add(representative.CopyText);
                continue;
            }
            _filteredRecords.Add(copy);
            // Builds the display text. Count 3, level Warning, subject "Foo" and message "bar"
            // give "[x3] [Warning] Foo: bar"; an Unknown level adds no tag.
            var text = (group.Count > 1 ? $"[x{group.Count}] " : "") +
                (record.Level == MceLogLevel.Unknown ? "" : $"[{record.Level}] ")
                + (record.SubjectName.Length == 0 ? "" : record.SubjectName + ": ") + record.Message;
            if (record.StackTrace.Length > 0)
                text += _collapsedStacks.Contains(copy) ? "  [调用栈已收起]" : "\n" + record.StackTrace;
            // Shows the time with milliseconds, adding "*" when the timestamp is marked as the
            // receive time, or "-" when the record has no time.
            var time = record.Time != default ? record.Time.ToString("HH:mm:ss.fff")
                + (record.Fields.TryGetValue("timestampKind", out var kind) && kind == "received" ? "*" : "") : "-";
            var showHeader = true;
            var manager = record.Category == "ModConfig Enhance";
            // Wraps to the message column width (viewport minus gutter minus 24 px), then lets
            // Collapse shorten the result unless the record was expanded. Only the first resulting
            // line gets the time and mod name.
            foreach (var part in LogViewRules.Collapse(Wrap(text, _viewport.rect.width - GutterWidth - 24),
                         _expandedRecords.Contains(copy)))
            {
                _lines.Add((part, record.Level, copy, showHeader ? time : "", showHeader ? modName : "", manager));
                showHeader = false;
            }
        }
        // Second pass for the pinned list, in group order and under the same favorites, level, mod
        // and search filters. Each row is a single line with the count prefix, and line breaks in
        // the message become spaces.
        foreach (var representative in repeatedBySignature.Values.OrderBy(g => g.Order))
        {
            var mod = ModName(representative.Latest);
            var copy = representative.CopyText;
            if (_favoritesOnly && !_favoriteSources.Contains(FavoriteKey(representative.Latest))) continue;
            if (!LevelShown(representative.Latest.Level)) continue;
            if (_modFilter.Length > 0 && FavoriteKey(representative.Latest) != _modFilter) continue;
            if (search.Length > 0 && !OverviewSearchText.MatchesText(search, copy)) continue;
            if (signaturePrinted.Add(representative.Key)) _filteredRecords.Add(copy);
            var primary = $"[x{representative.Count}] " + representative.Latest.Message
                .Replace("\r", " ").Replace("\n", " ");
            _pinLines.Add((primary, representative.Latest.Level, copy,
                representative.Latest.Time != default ? representative.Latest.Time.ToString("HH:mm:ss.fff") : "-",
                mod, representative.Latest.Category == "ModConfig Enhance"));
        }
        // Nine pinned errors keep the first six plus a "···+3" row. Its empty RecordKey marks it
        // as the expand toggle.
        var hiddenErrors = Math.Max(0, _pinLines.Count - PinnedErrorLimit);
        if (!_expandAllErrors && hiddenErrors > 0)
        {
            _pinLines.RemoveRange(PinnedErrorLimit, hiddenErrors);
            _pinLines.Add(($"···+{hiddenErrors}", MceLogLevel.Error, "", "", "", false));
        }
        // The pinned panel grows with its rows (rows × 23 + 8) but stops at 42% of the viewport.
        // Seven rows give 169 px.
        var pinnedHeight = Math.Min(_viewport.rect.height * 0.42f, _pinLines.Count * LineHeight + 8);
        _pinPanel.gameObject.SetActive(_pinLines.Count > 0);
        OverviewUi.Place(_pinPanel, 0, 0, _viewport.rect.width, pinnedHeight);
        OverviewUi.Place(_pinViewport, 4, 4, _viewport.rect.width - 12,
            Math.Max(20, pinnedHeight - 8));
        _pinContent.sizeDelta = new Vector2(
            _pinViewport.rect.width, _pinLines.Count * LineHeight);
        // The content is at least as tall as the viewport, so ScrollRect never gets a negative
        // range. Each line adds 23 px, plus 10 px of bottom padding.
        _content.sizeDelta = new Vector2(_textWidth, Math.Max(_viewport.rect.height, _lines.Count * LineHeight + 10));
    }

    /// <summary>
    /// Splits text into lines that fit the given width, measuring candidate strings with the hidden
    /// text object. Widths under 80 px are raised to 80, though the cache key uses the width as
    /// passed.
    /// </summary>
    private string[] Wrap(string text, float width)
    {
        var key = ((int)width) + "|" + text;
        if (_wrapped.TryGetValue(key, out var cached)) return cached;
        if (_wrapped.Count > 12000) _wrapped.Clear();
        width = Math.Max(80, width);
        _measure.margin = Vector4.zero;
        _measure.textWrappingMode = TextWrappingModes.NoWrap;
        return _wrapped[key] = LogTextWrap.Lines(text, width,
            value => _measure.GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity).x);
    }

    /// <summary>
    /// Builds the pinned error overlay at the top of the viewport, with its own masked ScrollRect
    /// and a pool of clickable rows the same size as the main row pool.
    /// </summary>
    private void BuildPinnedArea()
    {
        _pinPanel = OverviewUi.Rect("RepeatedErrorsOverlay", _viewport);
        _pinPanel.gameObject.AddComponent<Image>().color = ModConfigLook.Surface(new Color(0.17f, 0.09f, 0.09f, 0.99f));
        OverviewUi.Place(_pinPanel, 0, 0, _viewport.rect.width, _viewport.rect.height * 0.42f);
        _pinViewport = OverviewUi.Rect("PinnedViewport", _pinPanel);
        OverviewUi.Place(_pinViewport, 4, 4, _viewport.rect.width - 12, _viewport.rect.height * 0.42f - 8);
        _pinViewport.gameObject.AddComponent<RectMask2D>();
        _pinViewport.gameObject.AddComponent<Image>().color = Color.clear;
        _pinContent = OverviewUi.Rect("PinnedLines", _pinViewport);
        OverviewUi.Place(_pinContent, 0, 0, _viewport.rect.width - 24, 1);
        _pinScroll = _pinViewport.gameObject.AddComponent<ScrollRect>();
        _pinScroll.viewport = _pinViewport;
        _pinScroll.content = _pinContent;
        _pinScroll.horizontal = false;
        _pinScroll.inertia = false;
        _pinScroll.scrollSensitivity = 46;
        _pinScroll.movementType = ScrollRect.MovementType.Clamped;
        for (var slot = 0; slot < (int)Math.Ceiling(_viewport.rect.height / LineHeight) + 3; slot++)
        {
            var parent = _pinContent;
            var open = slot;
            // Each button records its slot, not a line index. OpenPinnedDetails adds the current
            // scroll offset to find the line.
            var button = FlatListRow.Create(parent, () => OpenPinnedDetails(open), _viewport.rect.width - 24,
                LineHeight, ModConfigLook.Surface(new Color(0.20f, 0.09f, 0.09f, 1f)));
            var row = OverviewUi.Text(button.transform, "", 14);
            OverviewUi.Fill(row.rectTransform, 0);
            row.richText = false;
            row.fontSize = 14;
            row.margin = new Vector4(8, 0, 8, 0);
            row.textWrappingMode = TextWrappingModes.NoWrap;
            row.overflowMode = TextOverflowModes.Ellipsis;
            row.alignment = TextAlignmentOptions.CaplineLeft;
            _pinRows.Add(row);
            _pinButtons.Add(button);
            var time = OverviewUi.Text(button.transform, "", 13);
            time.alignment = TextAlignmentOptions.CaplineLeft;
            time.color = OverviewUi.Muted;
            _pinTimes.Add(time);
            var mod = OverviewUi.Text(button.transform, "", 14);
            mod.alignment = TextAlignmentOptions.CaplineLeft;
            mod.color = OverviewUi.Blue;
            _pinMods.Add(mod);
        }
        // Moved last so it draws above the main rows and gutter, and hidden until Refilter finds
        // pinned lines.
        _pinPanel.SetAsLastSibling();
        _pinPanel.gameObject.SetActive(false);
    }

    private void OpenPinnedDetails(int slot)
    {
        var index = Math.Max(0, (int)(_pinContent.anchoredPosition.y / LineHeight)) + slot;
        if (index >= _pinLines.Count) return;
        // The summary row toggles showing all pinned errors instead of opening details.
        if (_pinLines[index].RecordKey.Length == 0) { _expandAllErrors = !_expandAllErrors; Refilter(); return; }
        // Only one detail panel exists at a time; opening another replaces it.
        if (_errorDetails != null) Destroy(_errorDetails.gameObject);
        _errorDetails = OverviewUi.Panel("ErrorDetails", _panel, ModConfigLook.Surface(new Color(0.12f, 0.10f, 0.10f, 1f)));
        OverviewUi.Place(_errorDetails, 26, 170, _panel.rect.width - 52, _panel.rect.height - 280);
        Near(_errorDetails, (RectTransform)_pinButtons[slot].transform);
        var record = _pinLines[index].RecordKey;
        // A read-only input field shows the full copy text, so the user can scroll through and
        // select it.
        var input = OverviewUi.Input(_errorDetails, record, true, "");
        input.readOnly = true;
        input.textComponent.fontSize = 16;
        input.textComponent.margin = Vector4.zero;
        OverviewUi.Place((RectTransform)input.transform, 12, 12,
            _errorDetails.rect.width - 24, _errorDetails.rect.height - 68);
        OverviewUi.Place((RectTransform)OverviewUi.Button(_errorDetails, T("Close", "关闭", "關閉"), () =>
        {
            Destroy(_errorDetails.gameObject);
            _errorDetails = null;
        }, 110, 32, UiActionRole.Neutral).transform, 12, _errorDetails.rect.height - 44, 110, 32);
        OverviewUi.Place((RectTransform)OverviewUi.Button(_errorDetails, T("Copy record", "复制整条", "複製整條"), () =>
            GUIUtility.systemCopyBuffer = record, 130, 32, UiActionRole.Edit).transform,
            134, _errorDetails.rect.height - 44, 130, 32);
    }

    /// <summary>
    /// Draws pinned rows from the pinned scroll offset. Each slot is placed at its line's position
    /// in the pinned content, and rows inside a pinned selection turn a lighter colour.
    /// </summary>
    private void RenderPinned()
    {
        if (!_pinPanel.gameObject.activeSelf) return;
        var topSlot = Math.Max(0, (int)(_pinContent.anchoredPosition.y / LineHeight));
        for (var slot = 0; slot < _pinRows.Count; slot++)
        {
            var index = topSlot + slot;
            var row = _pinRows[slot];
            _pinButtons[slot].gameObject.SetActive(index < _pinLines.Count);
            if (index >= _pinLines.Count) continue;
            // Assigns text only when it changed, which avoids rebuilding the text mesh every
            // frame.
            if (row.text != _pinLines[index].Text) row.text = _pinLines[index].Text;
            var ordered = Ordered();
            row.color = _hasSelection && _selectionPinned && index >= ordered.Start.Row && index <= ordered.End.Row
                ? new Color(1f, 0.86f, 0.55f) : new Color(1f, 0.48f, 0.42f);
            OverviewUi.Place((RectTransform)_pinButtons[slot].transform, 0,
                index * LineHeight, _pinViewport.rect.width, LineHeight);
            row.margin = new Vector4(GutterWidth + 4, 0, 8, 0);
            _pinTimes[slot].text = _pinLines[index].ReceivedAt;
            OverviewUi.Place(_pinTimes[slot].rectTransform, 4, 0, TimeWidth - 12, LineHeight);
            _pinMods[slot].text = MiddleName(_pinLines[index].Mod);
            OverviewUi.PlaceClipped(_pinMods[slot], 4 + TimeWidth, 0,
                ModWidth - 16, LineHeight);
        }
    }

    private void Render()
    {
        var first = Math.Max(0, (int)(_content.anchoredPosition.y / LineHeight));
        // Skips the frame when the top line, the revision and the scroll offset (within 0.1 px)
        // are unchanged and no selection is active.
        if (!_hasSelection && !_selecting && _renderFirst == first && _drawnRevision == _renderRevision
            && Math.Abs(_renderY - _content.anchoredPosition.y) < 0.1f) return;
        _renderFirst = first;
        _drawnRevision = _renderRevision;
        _renderY = _content.anchoredPosition.y;
        for (var slot = 0; slot < _rows.Count; slot++)
        {
            var index = first + slot;
            var row = _rows[slot];
            row.gameObject.SetActive(index < _lines.Count);
            _times[slot].gameObject.SetActive(index < _lines.Count);
            _mods[slot].gameObject.SetActive(index < _lines.Count);
            _highlights[slot].gameObject.SetActive(false);
            _searchHighlights[slot].gameObject.SetActive(false);
            if (index >= _lines.Count) continue;
            // "<" is swapped for a full-width look-alike so markup inside log text is not read as
            // rich-text tags. The summary rows are drawn at reduced alpha.
            var visible = Escape(_lines[index].Text);
            if (_lines[index].Text.StartsWith("···+", StringComparison.Ordinal))
                visible = "<alpha=#99>" + visible + "<alpha=#FF>";
            // Search matches are wrapped in mark tags. The query is escaped the same way as the
            // text, then regex-escaped, and matched case-insensitively.
            var query = _search.text;
            if (query.Length > 0)
            {
                var escapedQuery = Escape(query);
                visible = Regex.Replace(visible, Regex.Escape(escapedQuery), m => "<mark=#C0A44799>" + m.Value + "</mark>", RegexOptions.IgnoreCase);
            }
            if (row.text != visible) row.text = visible;
            row.color = _lines[index].Level == MceLogLevel.Error || _lines[index].Level == MceLogLevel.Fatal ? new Color(1f, 0.42f, 0.40f)
                : _lines[index].Level == MceLogLevel.Warning ? new Color(1f, 0.81f, 0.36f)
                : _lines[index].Level == MceLogLevel.Debug ? ModConfigLook.Surface(new Color(0.60f, 0.59f, 0.72f))
                : ModConfigLook.Surface(new Color(0.85f, 0.88f, 0.87f));
            OverviewUi.Place(row.rectTransform, GutterWidth + 8,
                index * LineHeight, _textWidth - GutterWidth - 16, LineHeight);
            // Gutter labels live in the viewport, so their y is the line position minus the scroll
            // offset. Message rows live in the content and use the line position directly.
            var visibleY = index * LineHeight - _content.anchoredPosition.y;
            _times[slot].text = _lines[index].ReceivedAt;
            OverviewUi.Place(_times[slot].rectTransform, 8, visibleY, TimeWidth - 12, LineHeight);
            _mods[slot].text = MiddleName(_lines[index].Mod);
            OverviewUi.PlaceClipped(_mods[slot], 8 + TimeWidth, visibleY,
                ModWidth - 16, LineHeight);
            _mods[slot].color = _lines[index].Manager ? ManagerSourceColor : ModSourceColor;
            // A faint background marks rows whose raw text contains the query, using
            // case-insensitive ordinal matching.
            if (_search.text.Length > 0 && _lines[index].Text.IndexOf(_search.text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _searchHighlights[slot].gameObject.SetActive(true);
                OverviewUi.Place((RectTransform)_searchHighlights[slot].transform, 5,
                    index * LineHeight, _textWidth - 10, LineHeight);
            }
            // Only main-list selections are highlighted here; pinned selections are coloured in
            // RenderPinned.
            if (!_hasSelection || _selectionPinned) continue;
            var (start, end) = Ordered();
            if (index < start.Row || index > end.Row) continue;
            row.ForceMeshUpdate();
            // The highlight starts at the start caret on the first row and at 0 on later rows. It
            // ends at the end caret on the last row and at the full text width on earlier rows.
            var left = index == start.Row ? CharacterX(row, start.Character) : 0;
            var right = index == end.Row ? CharacterX(row, end.Character) : row.preferredWidth;
            _highlights[slot].gameObject.SetActive(right > left);
            OverviewUi.Place((RectTransform)_highlights[slot].transform, GutterWidth + 8 + left,
                index * LineHeight, Math.Max(0, right - left), LineHeight);
        }
    }

    /// <summary>
    /// Turns a pointer position into a (row, caret) pair. Called with begin true on press and false
    /// while dragging; pinned chooses which list the coordinates refer to.
    /// </summary>
    internal void SelectAt(PointerEventData e, bool begin, bool pinned = false)
    {
        if (begin) _selectionPinned = pinned;
        var content = pinned ? _pinContent : _content;
        var source = pinned ? _pinLines : _lines;
        var rows = pinned ? _pinRows : _rows;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(content, e.position, e.pressEventCamera, out var local);
        // Rows run downward from the content's top edge, so local y is negative below it. Negating
        // and dividing by 23 gives the row, which is clamped to the last existing line.
        var pointerRow = Math.Max(0, (int)(-local.y / LineHeight));
        var index = Mathf.Clamp(pointerRow, 0, Math.Max(0, source.Count - 1));
        var character = 0;
        // Finds the pooled row drawn at that line. If none matches, the caret stays at 0.
        var row = rows.FirstOrDefault(r => r.gameObject.activeSelf
            && Math.Abs(r.rectTransform.anchoredPosition.y + index * LineHeight) < 1);
        if (row != null)
        {
            row.ForceMeshUpdate();
            var nearest = TMP_TextUtilities.FindNearestCharacter(row, e.position, e.pressEventCamera, false);
            if (nearest >= 0 && nearest < row.textInfo.characterCount)
            {
                var c = row.textInfo.characterInfo[nearest];
                character = nearest;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(row.rectTransform, e.position, e.pressEventCamera, out var glyph);
                // A pointer right of the glyph's midpoint puts the caret after that character.
                if (glyph.x > (c.bottomLeft.x + c.topRight.x) * 0.5f) character++;
            }
        }
        if (begin)
        {
            // Scrolling is turned off during a drag, so dragging selects text instead of moving
            // the list. Follow is also stopped so the selected lines stay in view.
            if (pinned) _pinScroll.enabled = false;
            else _scroll.enabled = false;
            _selectionStart = (index, character);
            _selecting = true;
            _hasSelection = false;
            _follow = false;
        }
        _selectionEnd = (index, character);
        // A selection exists only once the end differs from the start, so a plain click clears it.
        if (!begin) _hasSelection = _selectionEnd != _selectionStart;
        // Pressing on a "···+" row in the main list expands that record instead of starting a
        // selection.
        if (begin && !pinned && index < _lines.Count && _lines[index].Text.StartsWith("···+", StringComparison.Ordinal))
        {
            _expandedRecords.Add(_lines[index].RecordKey);
            _selecting = false;
            _scroll.enabled = true;
            Refilter();
        }
    }

    /// <summary>
    /// Called when a drag ends. It turns both scroll views back on and forces a redraw so the final
    /// highlight is drawn.
    /// </summary>
    internal void EndSelection()
    {
        _selecting = false;
        _scroll.enabled = true;
        _pinScroll.enabled = true;
        _drawnRevision = -1;
    }

    internal void UserScroll() => _follow = false;

    /// <summary>
    /// Makes the topmost overlay modal. The base panel becomes non-interactive, navigation is
    /// bounded to the overlay, and gamepad focus moves into it. When no overlay remains, it
    /// restores the base panel and returns focus to the control that opened the first overlay.
    /// </summary>
    private void WireLayer(RectTransform? layer)
    {
        var active = _errorDetails ?? _options;
        // Only the active layer (details first, then options) gets through. This is why Update can
        // safely call this for both layers every frame.
        if (layer != active) return;
        if (active == null)
        {
            if (!_layerWired) return;
            _wiredLayer = null;
            _layerWired = false;
            SetBaseInteractable(true);
            if (_layerOpener != null && _layerOpener.activeInHierarchy && GamepadSupport.IsGamepad)
                EventSystem.current?.SetSelectedGameObject(_layerOpener);
            _layerOpener = null;
            return;
        }
        if (_layerWired && active == _wiredLayer) return;
        // The opener is captured only when going from no overlay to one, so moving from options to
        // details keeps the original control.
        if (!_layerWired) _layerOpener = EventSystem.current?.currentSelectedGameObject;
        _wiredLayer = active;
        _layerWired = true;
        (active.GetComponent<CanvasGroup>() ?? active.gameObject.AddComponent<CanvasGroup>()).ignoreParentGroups = true;
        SetBaseInteractable(false);
        PublicationNavigation.AttachBoundary(active);
        foreach (var input in active.GetComponentsInChildren<TMP_InputField>(true))
        {
            // Read-only inputs do not start editing when selected; editable ones are registered
            // for gamepad selection.
            if (input.readOnly) input.shouldActivateOnSelect = false;
            else GamepadSupport.MarkSelectable(input.gameObject);
        }
        var target = active.GetComponentsInChildren<Selectable>(false)
            .FirstOrDefault(s => s.IsInteractable() && s is not TMP_InputField);
        if (target != null && GamepadSupport.IsGamepad) EventSystem.current?.SetSelectedGameObject(target.gameObject);
    }

    private void SetBaseInteractable(bool value)
    {
        // The panel's CanvasGroup is found or added once and cached.
        _baseGroup ??= _panel.GetComponent<CanvasGroup>() ?? _panel.gameObject.AddComponent<CanvasGroup>();
        _baseGroup.interactable = value;
    }

    private void LateUpdate()
    {
        // Overlays closed by their own buttons never get a WireLayer(null) from Update, so this
        // releases the base panel once both are gone.
        if (_errorDetails == null && _options == null && _layerWired) WireLayer(null);
    }

    private void OnDisable()
    {
        // A disabled window must not leave its panel stuck non-interactive.
        if (_baseGroup != null) _baseGroup.interactable = true;
        _layerWired = false;
    }

    /// <summary>一次只关闭最外面一层：错误详情、下拉，最后才是窗口。</summary>
    internal bool CloseTopLayer()
    {
        if (_errorDetails != null) { Destroy(_errorDetails.gameObject); _errorDetails = null; return true; }
        if (_options != null) { Destroy(_options.gameObject); _options = null; return true; }
        return false;
    }

    internal void HoverName(PointerEventData e)
    {
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewport, e.position,
            e.enterEventCamera, out var local);
        // Converts a viewport y into a line index by adding the scroll offset. The full name
        // appears only over the mod column and only for names longer than 18 characters, which is
        // where MiddleName starts to shorten.
        var row = Mathf.FloorToInt((_content.anchoredPosition.y - local.y) / LineHeight);
        var show = local.x >= TimeWidth && local.x <= GutterWidth && row >= 0 && row < _lines.Count
            && _lines[row].Mod.Length > 18;
        _nameTip.gameObject.SetActive(show);
        if (show) _nameTip.text = _lines[row].Mod;
    }

    internal void HideName() => _nameTip.gameObject.SetActive(false);

    /// <summary>
    /// Sorts the two selection ends by row, then by character.
    /// </summary>
    private ((int Row, int Character) Start, (int Row, int Character) End) Ordered() =>
        _selectionStart.Row < _selectionEnd.Row || _selectionStart.Row == _selectionEnd.Row && _selectionStart.Character <= _selectionEnd.Character
            ? (_selectionStart, _selectionEnd) : (_selectionEnd, _selectionStart);

    /// <summary>
    /// Names over 18 characters keep the first 9 and the last 7 around an ellipsis.
    /// "com.example.somemodname" becomes "com.examp…modname".
    /// </summary>
    private static string MiddleName(string name)
    {
        const int visible = 18;
        return name.Length <= visible ? name : name.Substring(0, 9) + "…" + name.Substring(name.Length - 7);
    }
    private static string Escape(string value) => value.Replace("<", "＜");

    /// <summary>
    /// Colours a leading "[...]" group: grey when its second character is a digit, otherwise teal.
    /// In the digit case, a bracket group after the next one is also teal. "[12:00:01] [Info] [Mod]
    /// x" turns "[12:00:01]" grey and "[Mod]" teal, and leaves "[Info]" plain.
    /// </summary>
    private static string Styled(string value)
    {
        var escaped = Escape(value);
        var close = escaped.IndexOf(']');
        if (!escaped.StartsWith("[", StringComparison.Ordinal) || close <= 0) return escaped;
        var label = escaped.Length > 3 && char.IsDigit(escaped[1]);
        var rest = escaped.Substring(close + 1);
        if (label)
        {
            var level = rest.IndexOf(']');
            if (rest.TrimStart().StartsWith("[", StringComparison.Ordinal) && level >= 0)
            {
                var tag = level + 1;
                while (tag < rest.Length && rest[tag] == ' ') tag++;
                if (tag < rest.Length && rest[tag] == '[')
                {
                    var levelClose = rest.IndexOf(']', tag);
                    if (levelClose > tag)
                        rest = rest.Substring(0, tag) + "<color=#7EBBC4>"
                            + rest.Substring(tag, levelClose - tag + 1) + "</color>" + rest.Substring(levelClose + 1);
                }
            }
        }
        return "<color=" + (label ? "#899698" : "#7EBBC4") + ">" + escaped.Substring(0, close + 1)
            + "</color>" + rest;
    }

    /// <summary>
    /// Gives the x position of a caret. It is the glyph's origin, or the last glyph's advance for a
    /// caret past the end, or 0 for an empty row.
    /// </summary>
    private static float CharacterX(TextMeshProUGUI row, int character)
    {
        if (row.textInfo.characterCount == 0) return 0;
        if (character >= row.textInfo.characterCount)
            return row.textInfo.characterInfo[row.textInfo.characterCount - 1].xAdvance;
        return row.textInfo.characterInfo[Math.Max(0, character)].origin;
    }

    /// <summary>
    /// Collapses or restores the stack trace of the record under the selection end. Add fails when
    /// the key is already present, and the key is then removed.
    /// </summary>
    private void ToggleStack()
    {
        var lines = _selectionPinned ? _pinLines : _lines;
        if (_selectionEnd.Row < 0 || _selectionEnd.Row >= lines.Count) return;
        var key = lines[_selectionEnd.Row].RecordKey;
        if (!_collapsedStacks.Add(key)) _collapsedStacks.Remove(key);
        Refilter();
    }

    /// <summary>
    /// Copies the raw line text between the ordered carets. Middle rows are copied whole, offsets
    /// are clamped to the line length, and rows are joined with line feeds.
    /// </summary>
    private void CopySelection()
    {
        var lines = _selectionPinned ? _pinLines : _lines;
        if (!_hasSelection || lines.Count == 0) return;
        var (start, end) = Ordered();
        var selected = new List<string>();
        for (var index = start.Row; index <= end.Row && index < lines.Count; index++)
        {
            var text = lines[index].Text;
            var first = index == start.Row ? Math.Min(start.Character, text.Length) : 0;
            var last = index == end.Row ? Math.Min(end.Character, text.Length) : text.Length;
            selected.Add(text.Substring(first, Math.Max(0, last - first)));
        }
        GUIUtility.systemCopyBuffer = string.Join("\n", selected);
    }

    internal static LogWindow? Current { get; private set; }

    /// <summary>
    /// Releases the static reference and disposes the reader, waiting for a running read to finish
    /// first.
    /// </summary>
    private void OnDestroy()
    {
        if (Current == this) Current = null;
        var reader = _reader;
        if (_read == null) reader?.Dispose();
        else _read.ContinueWith(_ => reader?.Dispose());
    }

    private static Color ExportInset => ModConfigLook.Surface(new Color(0.065f, 0.080f, 0.095f, 1f));
    private ExportStage _exportStage = ExportStage.Form;
    private RectTransform? _exportDialog;
    private TextMeshProUGUI? _exportScopeNote, _exportElapsed;
    /// <summary>
    /// Last whole second written to the elapsed label, so the text changes only once per second.
    /// </summary>
    private int _exportElapsedShown = -1;
    private string _exportFailure = "";
    private string _exportSourcesText = "";

    /// <summary>
    /// Reopening during an export shows its progress instead of a new form.
    /// </summary>
    private void ShowExportOptions() => ShowExportStage(_export == null ? ExportStage.Form : ExportStage.Running);

    /// <summary>
    /// Shows one export stage inside the shared options overlay, creating the overlay if needed and
    /// replacing any earlier dialog. The form is 590 px tall and the other stages 400 px, each
    /// capped to the panel size minus 60. The button returned by the stage builder gets gamepad
    /// focus.
    /// </summary>
    private void ShowExportStage(ExportStage stage)
    {
        _exportStage = stage;
        if (_options == null)
        {
            _options = OverviewUi.Panel("LogExportOptions", _panel, ModConfigLook.Surface(new Color(0, 0, 0, 0.55f)));
            OverviewUi.Fill(_options, 0);
            // Wired before a button in it takes focus, so the control that opened it is remembered.
            WireLayer(_options);
        }
        if (_exportDialog != null) { _exportDialog.gameObject.SetActive(false); Destroy(_exportDialog.gameObject); }
        _exportScopeNote = null; _exportElapsed = null; _exportElapsedShown = -1; _exportChoices.Clear();
        var width = Mathf.Min(780, _panel.rect.width - 60);
        var height = Mathf.Min(stage == ExportStage.Form ? 590 : 400, _panel.rect.height - 60);
        var dialog = OverviewUi.Panel("ExportDialog", _options, OverviewUi.Brown);
        dialog.anchorMin = dialog.anchorMax = new Vector2(0.5f, 0.5f);
        dialog.pivot = new Vector2(0.5f, 0.5f);
        dialog.anchoredPosition = Vector2.zero;
        dialog.sizeDelta = new Vector2(width, height);
        _exportDialog = dialog;
        Button? focus = stage switch
        {
            ExportStage.Running => BuildExportRunning(dialog),
            ExportStage.Done => BuildExportDone(dialog),
            ExportStage.Failed => BuildExportFailed(dialog),
            _ => BuildExportForm(dialog)
        };
        PublicationNavigation.Invalidate(_options);
        if (GamepadSupport.IsGamepad && focus != null) EventSystem.current?.SetSelectedGameObject(focus.gameObject);
    }

    /// <summary>
    /// Closing the panel does not stop a running export. Update still reports the result on the
    /// status line.
    /// </summary>
    private void CloseExportPanel()
    {
        if (_options != null) { _options.gameObject.SetActive(false); Destroy(_options.gameObject); }
        _options = null; _exportDialog = null; _exportScopeNote = null; _exportElapsed = null;
        _exportChoices.Clear();
    }

    /// <summary>
    /// Builds the export form: scope choices, an optional history note, the metadata checkbox and
    /// the destination text. It returns the export button for focus.
    /// </summary>
    private Button BuildExportForm(RectTransform dialog)
    {
        var contentWidth = dialog.rect.width - 48;
        OverviewUi.SaveDialogHeader(dialog, T("Export logs", "导出日志", "匯出日誌"), T("Pack the logs into one ZIP to attach to a bug report. Whole files are exported; the current search and filters do not apply.", "把日志打包成一个 ZIP，方便附在问题反馈里。导出的是完整文件，不受当前的搜索和筛选影响。", "把日誌打包成一個 ZIP，方便附在問題回報裡。匯出的是完整檔案，不受目前的搜尋和篩選影響。"), false, 109);
        var fileName = ExportFileName(DateTime.Now);
        var export = OverviewUi.SaveDialogAction(dialog, GamepadSupport.IsGamepad
                ? T("Export to the export folder", "导出到导出文件夹", "匯出到匯出資料夾") : T("Choose location and export", "选择位置并导出", "選擇位置並匯出"),
            BeginExport, 20, 220, UiActionRole.Commit);
        OverviewUi.SaveDialogAction(dialog, T("Cancel", "取消", "取消"), CloseExportPanel, 252, 110, UiActionRole.Neutral);
        var y = 122f;
        Caption(dialog, T("What to export", "导出范围", "匯出範圍"), y);
        y += 26;
        var choices = OverviewUi.Panel("ScopeStrip", dialog, ExportInset);
        OverviewUi.Place(choices, 24, y, contentWidth, 48);
        // The custom tab offers one scope; the other tabs offer BepInEx, game or both.
        var scopes = _tab == "custom"
            ? new[] { T("Current custom log", "当前自定义日志", "目前自訂日誌") }
            : new[] { T("BepInEx log", "BepInEx 日志", "BepInEx 日誌"), T("Game log", "游戏日志", "遊戲日誌"), T("All logs (recommended)", "全部日志（推荐）", "全部日誌（推薦）") };
        // Splits the strip width evenly between the choices. A 780 px dialog has 732 px of
        // content, so three choices get (732 − 12 − 8) / 3 ≈ 237 px each.
        var choiceWidth = (contentWidth - 12 - (scopes.Length - 1) * 4) / scopes.Length;
        for (var index = 0; index < scopes.Length; index++)
        {
            var scope = index;
            var caption = scopes[index];
            var choice = OverviewUi.Button(choices, caption, () => SetExportScope(scope), choiceWidth, 38, UiActionRole.Neutral);
            OverviewUi.Place((RectTransform)choice.transform, 6 + index * (choiceWidth + 4), 5, choiceWidth, 38);
            var choiceText = choice.GetComponentInChildren<TMP_Text>(true);
            if (choiceText != null)
            {
                choiceText.enableAutoSizing = true;
                choiceText.fontSizeMin = 12;
                choiceText.fontSizeMax = 17;
            }
            _exportChoices.Add(choice);
        }
        y += 56;
        _exportScopeNote = OverviewUi.Text(dialog, "", 15);
        _exportScopeNote.textWrappingMode = TextWrappingModes.Normal;
        OverviewUi.Place(_exportScopeNote.rectTransform, 24, y, contentWidth, 44);
        y += 46;
        if (_tab != "custom" && _history > 0)
        {
            var historyNote = OverviewUi.Text(dialog, string.Format(Loc.T("Viewing history ({0}): the copy saved for that run is exported.", "正在看历史（{0}）：导出的是那一次启动保存的副本。", "正在看歷史（{0}）：匯出的是那一次啟動儲存的副本。"), HistoryName(_history)), 14);
            historyNote.color = OverviewUi.Gold;
            OverviewUi.Place(historyNote.rectTransform, 24, y, contentWidth, 22);
        }
        y += 26;
        Divider(dialog, y);
        y += 14;
        var metadata = OverviewUi.Check(dialog, _includeMetadata, value => _includeMetadata = value);
        OverviewUi.Place((RectTransform)metadata.transform, 24, y, 28, 28);
        var metadataLabel = OverviewUi.Text(dialog, T("Include version and mod information (recommended)", "附带版本与模组信息（推荐）", "附帶版本與模組資訊（推薦）"), 18);
        OverviewUi.Place(metadataLabel.rectTransform, 62, y + 1, contentWidth - 40, 28);
        metadataLabel.raycastTarget = true;
        // The label toggles the checkbox too, and SyncCheck updates the box's visual state to
        // match.
        metadataLabel.gameObject.AddComponent<LogHeaderClick>().Clicked = _ =>
        {
            _includeMetadata = !_includeMetadata;
            OverviewUi.SyncCheck(metadata, _includeMetadata);
        };
        y += 32;
        var detail = OverviewUi.Text(dialog, T("Adds 运行信息.json: game, BepInEx and ModConfig Enhance versions, the mod list (loaded this run / enabled next start) and core components. No configuration values. Personal folders in it become %USERPROFILE% / %USERNAME%; the log text itself is exported as is and may contain paths.", "另附一份 运行信息.json：游戏、BepInEx 与 ModConfig Enhance 版本，模组清单（本次是否加载、下次启动是否启用）与基础组件，不含任何配置值。其中的个人路径会换成 %USERPROFILE% / %USERNAME%；日志正文按原文导出，可能含有路径。", "另附一份 运行信息.json：遊戲、BepInEx 與 ModConfig Enhance 版本，模組清單（本次是否載入、下次啟動是否啟用）與基礎組件，不含任何設定值。其中的個人路徑會換成 %USERPROFILE% / %USERNAME%；日誌內文按原文匯出，可能含有路徑。"), 14);
        detail.color = OverviewUi.Muted;
        detail.textWrappingMode = TextWrappingModes.Normal;
        OverviewUi.Place(detail.rectTransform, 62, y, contentWidth - 40, 62);
        y += 70;
        Caption(dialog, T("Save to", "保存位置", "儲存位置"), y);
        y += 26;
        var destination = OverviewUi.Panel("Destination", dialog, ExportInset);
        OverviewUi.Place(destination, 24, y, contentWidth, 58);
        // On gamepad the save dialog is skipped, so the form shows the fixed fallback path.
        // Otherwise it shows only the suggested file name.
        var destinationText = GamepadSupport.IsGamepad
            ? string.Format(T("The save dialog cannot be used with a controller; the ZIP goes straight to the export folder:\n{0}", "手柄无法操作保存对话框，将直接存到固定的导出文件夹：\n{0}", "手把無法操作儲存對話框，將直接存到固定的匯出資料夾：\n{0}"), SafeFallbackPath(fileName))
            : string.Format(T("You choose the folder in the Windows save dialog. File name:\n{0}", "在 Windows 保存对话框里选择位置。文件名：\n{0}", "在 Windows 儲存對話框裡選擇位置。檔名：\n{0}"), fileName);
        var destinationLabel = OverviewUi.Text(destination, destinationText, 14);
        destinationLabel.textWrappingMode = TextWrappingModes.Normal;
        destinationLabel.overflowMode = TextOverflowModes.Ellipsis;
        OverviewUi.Fill(destinationLabel.rectTransform, 8);
        // The remembered scope is clamped to the choices shown; the custom tab always selects 0.
        SetExportScope(_tab == "custom" ? 0 : Mathf.Clamp(_scope, 0, scopes.Length - 1));
        return export;
    }

    /// <summary>
    /// Marks one scope choice as selected: the active style, a "✓ " prefix and bold text. An
    /// existing prefix is stripped first, so repeated calls do not stack marks. On the custom tab
    /// _scope is left untouched.
    /// </summary>
    private void SetExportScope(int scope)
    {
        if (_tab != "custom") _scope = scope;
        var selected = _tab == "custom" ? 0 : _scope;
        for (var index = 0; index < _exportChoices.Count; index++)
        {
            var choice = _exportChoices[index];
            if (choice == null) continue;
            var active = index == selected;
            UiActionStyle.Set(choice, active ? UiActionRole.Commit : UiActionRole.Neutral);
            UiActionStyle.Select(choice, active);
            var text = choice.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                var caption = text.text.StartsWith("✓ ", StringComparison.Ordinal) ? text.text.Substring(2) : text.text;
                text.text = active ? "✓ " + caption : caption;
                text.fontStyle = active ? FontStyles.Bold : FontStyles.Normal;
            }
        }
        if (_exportScopeNote != null) _exportScopeNote.text = ScopeDescription(selected);
    }

    private string ScopeDescription(int scope)
    {
        if (_tab == "custom")
            return string.Format(Loc.T("Exports the selected custom log source ({0}).", "导出当前选中的自定义日志来源（{0}）。", "匯出目前選中的自訂日誌來源（{0}）。"), _custom?.Name ?? "—");
        return scope switch
        {
            0 => T("BepInEx's LogOutput.log: every mod's loading messages, warnings, errors and output.", "BepInEx 的 LogOutput.log：各模组的加载信息、警告、报错与输出都在这里。", "BepInEx 的 LogOutput.log：各模組的載入資訊、警告、錯誤與輸出都在這裡。"),
            1 => T("The game's own Player.log: Unity and game messages and crashes. Mods rarely write here.", "游戏自己的 Player.log：Unity 引擎与游戏本体的信息和崩溃，模组的输出很少在这里。", "遊戲自己的 Player.log：Unity 引擎與遊戲本體的資訊和當機，模組的輸出很少在這裡。"),
            _ => T("Both files. Choose this when reporting a bug: mod output is in the BepInEx log, engine errors and crashes are in the game log.", "两份都打包。反馈问题时请选这个：模组的输出在 BepInEx 日志里，引擎错误和崩溃在游戏日志里。", "兩份都打包。回報問題時請選這個：模組的輸出在 BepInEx 日誌裡，引擎錯誤和當機在遊戲日誌裡。"),
        };
    }

    /// <summary>
    /// Progress view. It starts the elapsed label right away, and its one button closes the panel
    /// while the export continues.
    /// </summary>
    private Button BuildExportRunning(RectTransform dialog)
    {
        OverviewUi.SaveDialogHeader(dialog, Loc.T("Exporting…", "正在导出……", "正在匯出……"), Loc.T("Large logs take a few seconds. You can close this panel; the status line reports the result.", "日志较大时需要几秒钟。可以先关掉这个面板，完成后状态栏会提示。", "日誌較大時需要幾秒鐘。可以先關掉這個面板，完成後狀態列會提示。"), false, 109);
        var background = OverviewUi.SaveDialogAction(dialog, Loc.T("Continue in background", "在后台继续", "在背景繼續"),
            CloseExportPanel, 20, 200, UiActionRole.Neutral);
        ExportBody(dialog, string.Format(Loc.T("Sources: {0}\nTo: {1}", "来源：{0}\n目标：{1}", "來源：{0}\n目標：{1}"), _exportSourcesText, _exportDestination));
        _exportElapsed = OverviewUi.Text(dialog, "", 15);
        _exportElapsed.color = OverviewUi.Muted;
        OverviewUi.Place(_exportElapsed.rectTransform, 24, dialog.rect.height - 68 - 34, dialog.rect.width - 48, 24);
        TickExportPanel();
        return background;
    }

    private Button BuildExportDone(RectTransform dialog)
    {
        OverviewUi.SaveDialogHeader(dialog, T("Export complete", "导出完成", "匯出完成"), T("The ZIP is saved and ready to attach to a bug report.", "ZIP 已保存，可以直接附在问题反馈里。", "ZIP 已儲存，可以直接附在問題回報裡。"), false, 109);
        var path = _exportDestination;
        var open = OverviewUi.SaveDialogAction(dialog, T("Open folder", "打开所在文件夹", "開啟所在資料夾"), () => OpenFolder(path), 20, 190, UiActionRole.Commit);
        OverviewUi.SaveDialogAction(dialog, T("Copy path", "复制路径", "複製路徑"), () => GUIUtility.systemCopyBuffer = path, 222, 130, UiActionRole.Edit);
        OverviewUi.SaveDialogAction(dialog, Loc.T("Done", "完成", "完成"), CloseExportPanel, 364, 100, UiActionRole.Neutral);
        var size = "";
        // A size that cannot be read just omits the size line.
        try { size = FormatSize(new FileInfo(path).Length); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        var detail = path + (size.Length > 0 ? "\n" + string.Format(Loc.T("Size: {0}", "大小：{0}", "大小：{0}"), size) : "");
        if (_exportFallbackNote != null)
            detail += "\n" + T("The save dialog was not available (controller, or the system could not open it), so the fixed export folder was used.", "保存对话框没有打开（手柄操作或系统打不开），已存到固定的导出文件夹。", "儲存對話框沒有開啟（手把操作或系統打不開），已存到固定的匯出資料夾。");
        ExportBody(dialog, detail);
        return open;
    }

    private Button BuildExportFailed(RectTransform dialog)
    {
        OverviewUi.SaveDialogHeader(dialog, T("Export failed", "导出失败", "匯出失敗"), T("No ZIP was written. The reason is below; you can try again.", "没有写出 ZIP。原因如下，可以重试。", "沒有寫出 ZIP。原因如下，可以重試。"), false, 109);
        var retry = OverviewUi.SaveDialogAction(dialog, Loc.T("Try again", "重试", "重試"), () => ShowExportStage(ExportStage.Form), 20, 150, UiActionRole.Commit);
        OverviewUi.SaveDialogAction(dialog, Loc.T("Close", "关闭", "關閉"), CloseExportPanel, 182, 110, UiActionRole.Neutral);
        ExportBody(dialog, DiagnosticUiLanguage.Text(_exportFailure), true);
        return retry;
    }

    private void TickExportPanel()
    {
        if (_exportStage != ExportStage.Running || _exportElapsed == null || _export == null) return;
        var seconds = Math.Max(0, (int)(DateTime.Now - _exportStarted).TotalSeconds);
        if (seconds == _exportElapsedShown) return;
        _exportElapsedShown = seconds;
        _exportElapsed.text = string.Format(Loc.T("Elapsed: {0} s", "已用时 {0} 秒", "已用時 {0} 秒"), seconds);
    }

    /// <summary>
    /// Records the failure text. The dialog moves to Done or Failed only if it is still open on the
    /// Running stage; otherwise the status line already carries the result.
    /// </summary>
    private void ExportFinished(string? failure)
    {
        _exportFailure = failure ?? "";
        if (_options == null || _exportStage != ExportStage.Running) return;
        ShowExportStage(failure == null ? ExportStage.Done : ExportStage.Failed);
    }

    private enum ExportStage { Form, Running, Done, Failed }

    /// <summary>
    /// Chooses a destination, collects the source files and starts the ZIP task in the background.
    /// A second request while one runs only shows its progress.
    /// </summary>
    private void BeginExport()
    {
        if (_export != null) { ShowExportStage(ExportStage.Running); return; }
        try
        {
            _exportStarted = DateTime.Now;
            var suggestedName = ExportFileName(_exportStarted);
            string? fallbackNote = null, destination = null, reason = null;
            if (GamepadSupport.IsGamepad) reason = "controller";
            // The save picker is used only without a controller. If it is skipped or fails, the
            // ZIP goes to the fallback path under the config root, whose folder is created first,
            // and the reason is logged as a warning.
            if (reason != null || !LogSavePicker.TrySelect(suggestedName, out destination, out reason))
            {
                destination = LogSavePicker.FallbackPath(_repo.ConfigRootDirectory, suggestedName);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                fallbackNote = "fixed";
                Plugin.Log.LogWarning("[日志导出] 保存对话框不可用（" + reason + "），改存到 " + destination);
            }
            if (destination == null) return;
            var metadata = _includeMetadata
                ? _repo.CaptureDiagnosticMetadata(_installedMods)
                : null;
            // The metadata records when the export was requested, using the same start time as the
            // file name.
            if (metadata != null) metadata["exportRequestedAt"] = _exportStarted;
            var sources = new List<LogExportSource>();
            var custom = _custom;
            if (_tab == "custom")
            {
                // The custom tab exports only the selected source and throws if none is selected,
                // which lands in the Failed stage.
                if (custom == null) throw new IOException("未选择自定义日志来源。");
                sources.Add(new LogExportSource { Name = "自定义日志.log", Path = custom.File });
            }
            else
            {
                // History runs export their saved copies, and an empty saved path drops that file.
                // A live game log uses the open path on the game tab, and otherwise the first
                // existing candidate.
                var bepPath = _history > 0 ? HistoryPath(false) : Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (_scope is 0 or 2 && bepPath.Length > 0)
                    sources.Add(new LogExportSource { Name = "BepInEx_LogOutput.log", Path = bepPath });
                if (_scope is 1 or 2)
                {
                    var gamePath = _history > 0 ? HistoryPath(true)
                        : _tab == "game" ? _path : GamePaths().FirstOrDefault(File.Exists) ?? GamePaths().First();
                    if (gamePath.Length > 0)
                        sources.Add(new LogExportSource { Name = "PEAK_" + Path.GetFileName(gamePath), Path = gamePath });
                }
                if (sources.Count == 0) throw new IOException(Loc.T("No log was saved for this run.", "这一次启动没有保存日志。", "這一次啟動沒有儲存日誌。"));
            }
            _exportDestination = destination;
            _exportSucceeded = false;
            _exportSourcesText = string.Join(", ", sources.Select(s => s.Name));
            _export = Task.Run(() =>
            {
                // A custom source without a file has its records read inside the task and attached
                // to the first export source.
                if (custom != null && custom.File.Length == 0) sources[0].Records = MceLogApi.Read(custom);
                LogExport.Save(destination, sources, metadata);
            });
            _exportFallbackNote = fallbackNote;
            _error = "正在后台导出……";
            ShowExportStage(ExportStage.Running);
        }
        catch (Exception ex)
        {
            _error = "导出失败：" + ex.Message;
            _exportFailure = ex.Message;
            ShowExportStage(ExportStage.Failed);
        }
    }

    /// <summary>
    /// The timestamp runs from year to second, so exported file names sort by time.
    /// </summary>
    private static string ExportFileName(DateTime at) => "PEAK日志_" + at.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip";

    private string SafeFallbackPath(string fileName)
    {
        // If the fallback path cannot be built, only the file name is shown.
        try { return LogSavePicker.FallbackPath(_repo.ConfigRootDirectory, fileName); }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { return fileName; }
    }

    /// <summary>
    /// Below 1 MiB the size is whole KB rounded up, with at least 1: 1500 bytes gives (1500 + 1023)
    /// / 1024 = 2 KB. Larger files use one decimal, so 2,621,440 bytes shows as 2.5 MB.
    /// </summary>
    private static string FormatSize(long bytes) => bytes < 1024 * 1024
        ? Math.Max(1, (bytes + 1023) / 1024) + " KB" : (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";

    private static void Caption(RectTransform parent, string text, float y)
    {
        var label = OverviewUi.Text(parent, text, 15);
        label.color = OverviewUi.Muted;
        label.fontStyle = FontStyles.Bold;
        OverviewUi.Place(label.rectTransform, 24, y, parent.rect.width - 48, 22);
    }

    private static void Divider(RectTransform parent, float y)
    {
        var line = OverviewUi.Panel("Divider", parent, ModConfigLook.Surface(new Color(1f, 1f, 1f, 0.10f)));
        line.GetComponent<Image>().raycastTarget = false;
        OverviewUi.Place(line, 24, y, parent.rect.width - 48, 1);
    }

    /// <summary>导出面板正文容器：深色内嵌区 + 可选左侧标色条。</summary>
    private static TextMeshProUGUI ExportBody(RectTransform dialog, string text, bool attention = false)
    {
        var box = OverviewUi.Panel("ExportBody", dialog, ExportInset);
        // Fills the space between the header and the action row, but never less than 60 px high. A
        // 400 px dialog gives 400 − 236 = 164 px.
        OverviewUi.Place(box, 24, 124, dialog.rect.width - 48, Mathf.Max(60, dialog.rect.height - 124 - 68 - 44));
        if (attention)
        {
            var rail = OverviewUi.Rail("Attention", box, OverviewUi.Gold);
            rail.anchorMin = Vector2.zero; rail.anchorMax = new Vector2(0, 1);
            rail.pivot = Vector2.zero; rail.sizeDelta = new Vector2(3, 0); rail.anchoredPosition = Vector2.zero;
        }
        var label = OverviewUi.Text(box, text, 16);
        label.textWrappingMode = TextWrappingModes.Normal;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.lineSpacing = 6;
        OverviewUi.Fill(label.rectTransform, 14);
        return label;
    }
}
