/*
 * Builds and runs a two-tab overview page (mod list and keybindings) in stages. BuildShell creates
 * the frame, tabs and toolbar over several frames. BindSteps then creates the repository, scans
 * mods and builds both views. EnterSteps or OnPageEnter prepares cached data on each visit, and
 * staleness flags and version counters decide whether the list reloads, only redraws, or the
 * hotkeys reload. Two modal offers turn plugins folders into display groups: a one-time proposal
 * from the folder structure, and a check for folder changes made outside the game. Both roll back
 * in-memory edits if saving fails. Update drives layout refreshes, gamepad shoulder and
 * held-direction navigation, and a footer of controller hints, while LayoutToolbar fits the tools
 * to the width and moves the rest into a More menu.
 */
using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Settings;
using Zorro.UI;

namespace ModConfigEnhance.Overview;

/// <summary>
/// The page handler asks this page for its parent when Back is used. GetParentPage can answer with
/// the page itself and a no-op transition, which keeps the page open while a recording, typing back
/// press, layer or guard must be dealt with first.
/// </summary>
internal sealed class OverviewPage : UIPage, IHaveParentPage
{
    /// <summary>
    /// Only two tabs switch content here; the third ribbon tab, Mod Settings, has no PageTab value
    /// and opens the settings screen instead.
    /// </summary>
    internal enum PageTab
    {
        Mods,
        Hotkeys,
    }

    private UIPage _parent;
    private PageTab _tab = PageTab.Mods;
    /// <summary>
    /// Becomes true only as the last step of BuildShell; BindSteps throws if it is still false, so
    /// the shell coroutine must finish before binding starts.
    /// </summary>
    internal bool ShellReady { get; private set; }
    internal bool IsBound => _bound;
    /// <summary>
    /// False until the hotkeys view exists, so before binding nothing is treated as recording and
    /// no action is blocked on that account.
    /// </summary>
    internal bool IsRecording => _hotkeys?.IsRecording ?? false;

    private RectTransform _frame;
    private RectTransform _body;
    private RectTransform _listTab;
    private RectTransform _hotkeyTab;
    private RectTransform _settingsTab;
    private RectTransform _controls;
    private TextMeshProUGUI _status;
    private Button _back;
    private Button _refresh;
    private Button _hide;
    private Button _language;
    private Button _theme;
    private Button _edit;
    private Button _groups;
    private Button _logs;
    /// <summary>
    /// -1 never matches a real frame width, so the first Update sees a difference greater than 1
    /// and calls RefreshLayout.
    /// </summary>
    private float _width = -1f;
    /// <summary>
    /// Like _width, the -1 starting value makes the first Update relayout, because
    /// Loc.TranslationRevision will differ from it.
    /// </summary>
    private int _languageRevision = -1;
    private bool _author;
    private OverviewGroupEditor _groupEditor;
    private OverviewListView _list;
    private OverviewHotkeyView _hotkeys;
    /// <summary>
    /// Set by EnterSteps so the OnPageEnter that follows skips a second round of styling and cache
    /// preparation; OnPageEnter clears it again.
    /// </summary>
    private bool _entryPrepared;
    /// <summary>
    /// Set by MarkReturnFromSettings and consumed once by OnPageEnter, which then restores the list
    /// scroll and the previous selection.
    /// </summary>
    private bool _returnFromSettings;
    private float _settingsScrollPosition = 1f;
    private GameObject _selectionBeforeSettings;
    private bool _bound;
    /// <summary>
    /// Set at the very start of BindSteps, before any view exists; DisposeResources uses it to skip
    /// releasing views when binding never began.
    /// </summary>
    private bool _bindingStarted;
    /// <summary>
    /// Top inset of the content area below the tabs, toolbar and status row; applied both when the
    /// shell is built and on every RefreshLayout.
    /// </summary>
    private const float BodyTop = 110f;
    private OverviewRepository _repo;
    /// <summary>
    /// Incremented by every RescanMods, whether the scan succeeded or fell back, so HotkeyMods can
    /// tell its cached list is out of date.
    /// </summary>
    private int _modsVersion;
    /// <summary>
    /// True once the list view has loaded the current mods; PrepareCachedPage only compares
    /// page-cache counters after this, and reloads the list while it is false.
    /// </summary>
    private bool _listLoaded;

    /// <summary>
    /// Coroutine that spreads building over several frames by yielding null between chunks. The
    /// caller must run it to the end, which sets ShellReady, before calling BindSteps.
    /// </summary>
    internal System.Collections.IEnumerator BuildShell(UIPage parent)
    {
        _parent = parent;
        // The backdrop fills the whole page with no inset, behind the framed panel.
        OverviewUi.Fill(OverviewUi.Panel("Backdrop", transform, ModConfigLook.Surface(new Color(.05f, .07f, .07f, .84f))), 0f);

        var outside = OverviewUi.Panel("Frame", transform, OverviewUi.Gold);
        // The gold panel is inset 14 from the page, and the brown paper panel below is inset 2
        // inside it, which leaves a 2-unit gold border round the content.
        OverviewUi.Fill(outside, 14f);
        _frame = OverviewUi.Panel("Paper", outside, OverviewUi.Brown);
        OverviewUi.Fill(_frame, 2f);

        _back = OverviewUi.Button(_frame, Loc.T("Back", "返回", "返回"), Back, 85, 35, UiActionRole.Neutral);
        OverviewUi.Place(_back.transform as RectTransform, 14, 15, 85, 35);
        // Each tab click switches first and then moves gamepad focus into the new tab's content,
        // so a pad user is not left on the tab ribbon.
        _listTab = Tab(Loc.T("Mod list", "模组列表", "模組列表"), delegate
        {
            SwitchTab(PageTab.Mods);
            FocusTabContent();
        });
        _hotkeyTab = Tab(Loc.T("Keybindings", "快捷键设置", "快捷鍵設定"), delegate
        {
            SwitchTab(PageTab.Hotkeys);
            FocusTabContent();
        });
        // The settings tab does not call SwitchTab; OpenSettingsTab leaves the page, either back
        // to a return page or into mod settings.
        _settingsTab = Tab(SettingsTabLabel, OpenSettingsTab);
        _controls = OverviewUi.Rect("CommonTools", _frame);
        yield return null;
        _refresh = OverviewUi.Button(_controls, Loc.T("Refresh", "刷新", "重新整理"), RefreshData, 90, 34, UiActionRole.Neutral);
        _edit = OverviewUi.IconButton(_controls, "pencil", ToggleAuthor, 32, 32);
        _hide = OverviewUi.Button(_controls, Loc.T("Hide disabled", "隐藏已停用", "隱藏已停用"), delegate
        {
            // Before BindSteps has created the repository the button does nothing; afterwards it
            // asks the list to store the opposite of the current hideDisabled value.
            if (_repo == null) return;
            _list?.SetHideDisabled(!_repo.State.hideDisabled);
            RefreshLayout();
        }, 120, 36, UiActionRole.Neutral);
        yield return null;
        _language = OverviewUi.Button(_controls, Loc.T("Language", "语言", "語言"), PickLanguage, 95, 34, UiActionRole.Edit);
        _groups = OverviewUi.Button(_controls, Loc.T("Group management", "分组管理", "分組管理"), () => OpenGroupEditor(), 115, 34, UiActionRole.Edit);
        yield return null;
        _logs = OverviewUi.Button(_controls, Loc.T("Logs", "日志", "日誌"), delegate
        {
            // Logs stays inert until binding has created the repository, and then opens with the
            // current mod list.
            if (_repo != null) LogWindow.Open(_repo, _mods);
        }, 76, 34, UiActionRole.Edit);
        _theme = OverviewUi.IconButton(_controls, "theme", ToggleTheme, 32, 32);
        OverviewUi.UseSpriteIcon(_theme, ModConfigSidebarWidgets.ThemeIconSprite());
        // Created here but sized, positioned and shown only by LayoutToolbar, which makes it
        // visible only when some tools do not fit.
        _more = OverviewUi.Button(_controls, Loc.T("More", "更多", "更多"), ShowToolbarMore, 76, 34, UiActionRole.Neutral);
        yield return null;
        // The body is added after the toolbar buttons, and its offsets are set again on every
        // RefreshLayout.
        _body = OverviewUi.Rect("Content", _frame);
        OverviewUi.Fill(_body, 0f);
        // Do not leave overview rows behind the framed column headings.
        _body.offsetMin = new Vector2(20f, 64f);
        _body.offsetMax = new Vector2(-20f, -BodyTop);

        _status = OverviewUi.Text(_frame, "", 17);
        _status.color = OverviewUi.Muted;
        _status.textWrappingMode = TextWrappingModes.Normal;
        _status.overflowMode = TextOverflowModes.Ellipsis;
        _status.enableAutoSizing = true;
        _status.fontSizeMin = 12f;
        _status.fontSizeMax = 17f;
        _status.richText = false;
        _status.raycastTarget = true;
        // The label shows only a single-line form of the status, so its hover hint returns the
        // full stored text from _fullStatus.
        AttachToolHint(_status.gameObject, delegate { return _fullStatus; });
        yield return null;

        ShellReady = true;
    }

    /// <summary>
    /// The theme switch is global, but this page is not restyled now; only the status line tells
    /// the user to reopen the overview.
    /// </summary>
    private void ToggleTheme()
    {
        ModConfigSidebarWidgets.ToggleTheme();
        SetStatus(ModConfigLook.IsDark
            ? Loc.T("Purple theme. Reopen the overview to apply it here.", "已切到紫色主题，重新打开概览后此页生效。",
                "已切到紫色主題，重新開啟概覽後此頁生效。")
            : Loc.T("Blue theme. Reopen the overview to apply it here.", "已切到蓝色主题，重新打开概览后此页生效。",
                "已切到藍色主題，重新開啟概覽後此頁生效。"));
    }

    /// <summary>
    /// Returns at once if already bound and throws if the shell is not ready. The repository must
    /// exist before RescanMods, because both the catalogue scan and LoadedOnly read rules from it,
    /// and the list and hotkey views need _body, the repository and the mods.
    /// </summary>
    internal System.Collections.IEnumerator BindSteps()
    {
        if (_bound) yield break;
        if (!ShellReady) throw new InvalidOperationException("Overview shell is not ready.");
        _bindingStarted = true;
        // The repository is created with a null argument and is then used for rules, groups, state
        // and saving by the rest of the page.
        _repo = new OverviewRepository(null);
        yield return null;
        RescanMods();
        yield return null;

        // The list gets a delegate returning _mods rather than the list itself, so it always sees
        // the list replaced by the latest RescanMods.
        _list = new OverviewListView(_body, _repo, () => _mods, SetStatus, OnListChanged, OpenModSettings);
        _list.SettingsOwners = () => SettingsOwnersNow();
        _list.GroupManagementRequested = group => OpenGroupEditor(group: group);
        _list.NewGroupRequested = parent => OpenGroupEditor(newParent: parent);
        _list.SetAuthorMode(_author);
        // Only the view for the current tab is active. The hotkeys view below is created now, but
        // its content is loaded later by EnsureSelectedPage, when that tab is shown.
        _list.Root.SetActive(_tab == PageTab.Mods);
        yield return null;

        // Hotkeys are never prepared by Bind(); they are loaded only when its page/tab opens.
        _hotkeys = CreateHotkeysContent(_body);
        _hotkeys.GroupRepository = () => _repo;
        _hotkeys.ManageGroups = () => OpenGroupEditor();
        _hotkeys.EditGroup = group => OpenGroupEditor(group);
        _hotkeys.Root.SetActive(_tab == PageTab.Hotkeys);
        var hide = _hide.gameObject.AddComponent<OverviewHover>();
        // The hover text starts with the current On or Off state, read when the pointer enters, so
        // it reflects the latest hideDisabled value.
        hide.Enter = () => _list?.ShowExternalHint((_repo.State.hideDisabled ? Loc.T("On · ", "已开启 · ", "已開啟 · ") : Loc.T("Off · ", "已关闭 · ", "已關閉 · "))
            + Loc.T("Hide disabled mods; loaded mods remain visible.", "隐藏已停用的模组；本次已加载的模组继续显示。", "隱藏已停用的模組；本次已載入的模組繼續顯示。"));
        hide.Exit = () => _list?.HideExternalHint();
        AttachToolHint(_refresh.gameObject, () => Loc.T("Refresh installed mods and configuration values.", "重新读取已安装模组和配置值。", "重新讀取已安裝模組和設定值。"));
        AttachToolHint(_language.gameObject, () => Loc.T("Choose the language file for mod names and descriptions.", "选择模组名称与简介用的语言文件。", "選擇模組名稱與簡介用的語言檔案。"));
        AttachToolHint(_theme.gameObject, () => Loc.T("Colour theme", "配色主题", "配色主題"));
        var author = _edit.gameObject.AddComponent<OverviewHover>();
        author.Enter = () => _list?.ShowExternalHint((_author ? Loc.T("On · ", "已开启 · ", "已開啟 · ") : Loc.T("Off · ", "已关闭 · ", "已關閉 · "))
            + Loc.T("Edit mode: drag mods to reorder them or move them between groups, and drag a group heading onto another to nest it. Names and descriptions can be edited by double-clicking at any time.", "编辑模式：拖动模组排序或换组，把分组标题拖到另一个分组标题上可挂到它下面。名称和简介随时双击即可修改。", "編輯模式：拖動模組排序或換組，把分組標題拖到另一個分組標題上可掛到它下面。名稱和簡介隨時雙擊即可修改。"));
        author.Exit = () => _list?.HideExternalHint();
        AttachToolHint(_groups.gameObject, () => Loc.T("Create, rename, colour, nest and delete display groups. Only this mod's own group files are changed; no mod files are moved.", "新建、改名、设置颜色、嵌套或删除显示用分组。只改本模组自己的分组文件，不移动任何模组文件。", "新增、改名、設定顏色、巢狀或刪除顯示用分組。只改本模組自己的分組檔案，不移動任何模組檔案。"));
        yield return null;
        // By this point _repo is set, so RefreshLayout also runs LayoutToolbar, which it skips
        // while the repository is null.
        RefreshLayout();
        gameObject.AddComponent<TypingGuard.Driver>();
        // Set last, so a binding that stopped partway leaves the page unbound; ShoulderTick and
        // the smart-grouping offer both check this flag.
        _bound = true;
    }

    internal OverviewRepository Repository => _repo;
    internal IReadOnlyList<OverviewMod> Mods => _mods;

    /// <summary>
    /// Replaces _mods with a fresh catalogue scan. If the scan throws, it falls back to the plugins
    /// the chainloader has loaded and says so in the status. Both paths bump _modsVersion so cached
    /// hotkey lists rebuild.
    /// </summary>
    internal void RescanMods()
    {
        try
        {
            _mods = new OverviewCatalogue().Scan(_repo);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[概览] 扫描模组清单失败，改为只列本次已加载的插件：" + ex);
            _mods = LoadedOnly();
            SetStatus(Loc.T("Could not read the mod folder; only loaded mods are listed. See the log.",
                "读取模组文件夹失败，只列出本次已加载的模组，详见日志。",
                "讀取模組資料夾失敗，只列出本次已載入的模組，詳見日誌。"));
        }
        _modsVersion++;
    }

    /// <summary>
    /// Builds one loaded entry per chainloader plugin, skipping any with null metadata. The name
    /// falls back to the GUID, and the version falls back to an empty string when missing.
    /// </summary>
    private List<OverviewMod> LoadedOnly()
    {
        var mods = new List<OverviewMod>();
        foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
        {
            if (info?.Metadata == null) continue;
            var name = info.Metadata.Name ?? info.Metadata.GUID;
            mods.Add(new OverviewMod
            {
                Id = info.Metadata.GUID, Guid = info.Metadata.GUID, Name = name, RawName = name,
                SettingDisplayName = Plugin.FixNaming(name), PluginVersion = info.Metadata.Version?.ToString() ?? "",
                Location = info.Location ?? "", Loaded = true, PluginGuids = { info.Metadata.GUID },
                Rule = _repo.GetRule(info.Metadata.GUID),
            });
        }
        return mods;
    }

    /// <summary>
    /// The cache is reused only while the mod version and the translation revision both match,
    /// since sorting uses display names that change with language. The list keeps loaded mods whose
    /// plugin has a live instance. The seen set drops repeated GUIDs ignoring case, so with "a.b"
    /// and "A.B" only the first stays.
    /// </summary>
    private List<OverviewMod> HotkeyMods(ref List<OverviewMod> cache, ref int version, ref int revision)
    {
        if (cache != null && version == _modsVersion && revision == Loc.TranslationRevision) return cache;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        cache = _mods.Where(m =>
                m.Loaded && BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(m.Guid, out var info)
                && info?.Instance != null && seen.Add(m.Guid))
            .OrderBy(m => OverviewLanguageBridge.GetDisplayName(m), StringComparer.CurrentCultureIgnoreCase).ToList();
        version = _modsVersion;
        revision = Loc.TranslationRevision;
        return cache;
    }

    /// <summary>
    /// The cache variables are locals captured by the lambda, so this view owns its own cache; the
    /// ref parameters let HotkeyMods store the rebuilt list and its version and revision in them.
    /// </summary>
    private OverviewHotkeyView CreateHotkeysContent(RectTransform body)
    {
        List<OverviewMod> mods = null;
        int modsVersion = -1, modsRevision = -1;
        return new OverviewHotkeyView(body, () => HotkeyMods(ref mods, ref modsVersion, ref modsRevision),
            SetStatus, OpenModSettings, mod => SettingsOwnersNow().Contains(mod.Guid))
        { ToolbarAbove = ToolbarAbove };
    }

    /// <summary>
    /// Moving up from the hotkeys view selects the active toolbar control closest in x to the
    /// current one. If no toolbar control is active and interactable, it falls back to the current
    /// tab button.
    /// </summary>
    private Selectable ToolbarAbove(Selectable from) =>
        _controls.GetComponentsInChildren<Selectable>(false).Where(s => s.IsActive() && s.IsInteractable())
            .OrderBy(s => Mathf.Abs(s.transform.position.x - from.transform.position.x)).FirstOrDefault()
        ?? TabAbove(from);

    /// <summary>
    /// Each tab is a Button on a custom background graphic with an auto-sized label from 12 to 20
    /// points. The label does not take raycasts, so clicks reach the button's graphic.
    /// </summary>
    private RectTransform Tab(string label, Action click)
    {
        var tab = OverviewUi.Rect("Tab", _frame);
        var background = tab.gameObject.AddComponent<OverviewTabGraphic>();
        background.color = ModConfigLook.Surface(new Color(.29f, .25f, .17f));
        // A selected Graphic must be raycast-visible for the hover path.
        background.raycastTarget = true;
        var button = tab.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        button.onClick.AddListener(() => click());
        var text = OverviewUi.Text(tab, label, 20);
        OverviewUi.Fill(text.rectTransform, 0f);
        text.margin = new Vector4(6f, 0f, 6f, 0f);
        text.alignment = TextAlignmentOptions.Midline;
        text.enableAutoSizing = true; text.fontSizeMax = 20f; text.fontSizeMin = 12f;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        GamepadSupport.MarkSelectable(tab.gameObject, null, null, true);
        tab.gameObject.AddComponent<GamepadSupport.RibbonHoverSound>();
        return tab;
    }

    /// <summary>
    /// Any tab other than Mods maps to the hotkeys tab rect, which is enough because only two
    /// PageTab values exist.
    /// </summary>
    private RectTransform TabRect(PageTab tab) => tab == PageTab.Mods ? _listTab : _hotkeyTab;
    internal Selectable TabAbove(Selectable from) => TabRect(_tab).GetComponent<Button>();

    /// <summary>
    /// Styles the page and prepares cached data one step per frame, then marks the entry as
    /// prepared so the OnPageEnter that follows does not repeat it.
    /// </summary>
    internal System.Collections.IEnumerator EnterSteps()
    {
        ModConfigPaperStyle.Resolve(_parent.transform);
        yield return null;
        OverviewPaperPanel.Refresh(transform);
        yield return null;
        PrepareCachedPage();
        _entryPrepared = true;
    }

    /// <summary>
    /// Chooses between a full rescan, a list reload and a redraw. A rescan happens when the
    /// repository is stale, or when the list is loaded and the page cache is unreliable or its
    /// counters moved. For example, an inventory counter of 3 at the last entry and 4 now leads to
    /// invalidated caches, a repository reload, a rescan and a list reload. Does nothing before
    /// binding.
    /// </summary>
    private void PrepareCachedPage()
    {
        if (_repo == null) return;
        OverviewPageCache.OnPageEnter();
        var inventory = OverviewPageCache.Inventory;
        var content = OverviewPageCache.Content;
        var changed = _repo.IsStale || (_listLoaded && (!OverviewPageCache.Reliable
            || inventory != _inventoryVersion || content != _contentVersion));
        if (changed)
        {
            OverviewCatalogue.InvalidateCaches();
            _repo.Reload();
            RescanMods();
            _listLoaded = false;
            _hotkeysStale = true;
        }
        // Any list reload also marks the folder-layout check pending, so MaybeOfferFolderLayout
        // compares folders only against freshly loaded mods.
        if (!_listLoaded)
        {
            _list?.Reload();
            _listLoaded = true;
            _hotkeysStale = true;
            _listLanguage = Loc.TranslationRevision;
            _folderLayoutPending = true;
        }
        else if (_listLanguage != Loc.TranslationRevision)
        {
            _list?.Redraw(false);
            _hotkeysStale = true;
            _listLanguage = Loc.TranslationRevision;
        }
        // The counters are stored after the comparison so the next entry compares against what
        // this entry saw.
        _inventoryVersion = inventory;
        _contentVersion = content;
        EnsureSelectedPage();
    }

    // Already-open cached pages do not re-enter; loading the selected cold tab is direct.
    private void EnsureSelectedPage()
    {
        if (_tab == PageTab.Hotkeys && _hotkeysStale && _hotkeys != null)
        {
            try { _hotkeys.Reload(); _hotkeysStale = false; }
            catch (Exception ex) { Plugin.Log.LogError("[概览] 快捷键页载入失败：" + ex); }
        }
    }

    /// <summary>
    /// Forces a full reload regardless of counters. A running key recording is closed first. The
    /// page-cache counters are stored afterwards so the next page entry does not see this reload as
    /// a new change.
    /// </summary>
    private void RefreshData()
    {
        if (_repo == null) return;
        if (IsRecording) _hotkeys?.TryCloseLayer();
        OverviewCatalogue.InvalidateCaches();
        OverviewPageCache.Invalidate();
        _repo.Reload();
        RescanMods();
        _list?.Reload();
        _listLoaded = true;
        _listLanguage = Loc.TranslationRevision;
        _hotkeysStale = true;
        EnsureSelectedPage();
        _inventoryVersion = OverviewPageCache.Inventory;
        _contentVersion = OverviewPageCache.Content;
        RefreshLayout();
    }

    /// <summary>
    /// The hotkeys are marked stale on every list change, but reloaded now only when their tab is
    /// showing and no key is being recorded; otherwise the reload waits until the tab opens.
    /// </summary>
    private void OnListChanged()
    {
        RefreshLayout();
        _hotkeysStale = true;
        if (_tab == PageTab.Hotkeys && !IsRecording) EnsureSelectedPage();
    }

    /// <summary>
    /// Closes any open editor before creating a new one. The opener selection is remembered only on
    /// the Mods tab, for ReturnFocusAfterGroupEditor. When newParent is given, it wins and any
    /// group passed in is dropped.
    /// </summary>
    private void OpenGroupEditor(OverviewGroup group = null, string newParent = null)
    {
        if (_repo == null) return;
        if (IsRecording) _hotkeys?.TryCloseLayer();
        ClearToolHint();
        _list?.HideAllHints();
        _groupEditor?.Close();
        _groupEditorOpener = _tab == PageTab.Mods ? EventSystem.current?.currentSelectedGameObject : null;
        _groupEditorReturn = _tab == PageTab.Mods;
        _groupEditor = new OverviewGroupEditor(_repo, _mods, SetStatus, OnGroupsSaved);
        if (newParent != null) { _groupEditor.NewGroupParent = newParent; group = null; }
        _groupEditor.Show(group);
    }

    private GameObject _groupEditorOpener;
    private bool _groupEditorReturn;

    // Hands the opening selection back once the group editor has closed.
    private void ReturnFocusAfterGroupEditor()
    {
        if (!_groupEditorReturn || (_groupEditor?.IsOpen ?? false) || OverviewUi.HasModal) return;
        _groupEditorReturn = false;
        var opener = _groupEditorOpener;
        _groupEditorOpener = null;
        if (!GamepadSupport.IsGamepad || _tab != PageTab.Mods || EventSystem.current == null) return;
        if (opener != null && opener.activeInHierarchy) EventSystem.current.SetSelectedGameObject(opener);
        else _list?.FocusListForGamepad();
    }

    /// <summary>
    /// Group changes can move mods between groups, so the list reloads and then the shared
    /// list-change handling relayouts and marks the hotkeys stale.
    /// </summary>
    private void OnGroupsSaved()
    {
        _list?.Reload();
        OnListChanged();
    }

    // One-time chance to turn the plugins folder's own categories into display groups;
    // offered on first open of the list page (first time the user looks), afterwards
    // left to the Group management page. Dismissal is the marker file.
    private bool _smartGroupingChecked;

    /// <summary>
    /// The offer is made only on a bound page showing the Mods tab, with no recording and no modal
    /// open.
    /// </summary>
    private void OfferSmartGroupingOnList()
    {
        if (_bound && _repo != null && _tab == PageTab.Mods && !IsRecording && !OverviewUi.HasModal)
            MaybeOfferSmartGrouping();
    }
    private string SmartGroupingMarker => Path.Combine(_repo.ConfigRootDirectory, "smart-grouping-offered");

    /// <summary>
    /// The checked flag is set before any work, so each page instance tries at most once even if
    /// the check fails. Existing groups or the marker file end the check without a dialog, and so
    /// does a proposal that only concerns mods already grouped.
    /// </summary>
    private void MaybeOfferSmartGrouping()
    {
        if (_smartGroupingChecked) return;
        _smartGroupingChecked = true;
        try
        {
            if (_repo.State.groups.Count > 0 || File.Exists(SmartGroupingMarker)) return;
            var entries = ScanPluginFolders();
            if (!SmartGrouping.HasCategories(entries)) return;
            var proposal = SmartGrouping.Propose(entries);
            // Touching only already-grouped mods is not worth interrupting anyone.
            if (!proposal.Any) return;
            ShowSmartGrouping(proposal);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[智能分组] 读取目录失败：" + ex.Message);
        }
    }

    // The scan never follows links (never gets out of plugins).
    private static List<ModConfigEnhance.Updating.FolderEntry> ScanPluginFolders()
    {
        var bep = Path.GetFullPath(Paths.BepInExRootPath).TrimEnd(Path.DirectorySeparatorChar);
        // Assumes the path lies under the BepInEx root; the +1 skips the separator, so
        // "…\BepInEx\plugins\Tools" becomes "plugins/Tools".
        string Rel(string path) => path.Substring(bep.Length + 1).Replace('\\', '/');
        var root = Path.GetFullPath(Paths.PluginPath);
        var entries = new List<ModConfigEnhance.Updating.FolderEntry>();
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var folder = stack.Pop();
            string[] dirs, files;
            try { dirs = Directory.GetDirectories(folder); files = Directory.GetFiles(folder); }
            catch (Exception) { continue; }
            foreach (var dir in dirs)
            {
                var rel = Rel(dir);
                if (ModConfigEnhance.Updating.GroupFolderPlanner.NeverTouch(rel)
                    || Path.GetFileName(dir).StartsWith(".", StringComparison.Ordinal))
                    continue;
                // A reparse point is still listed, with HasLink set, so the grouping logic can see
                // it, but it is not pushed onto the stack.
                var isLink = (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0;
                entries.Add(new ModConfigEnhance.Updating.FolderEntry
                {
                    Path = rel, IsDirectory = true,
                    HasManifest = File.Exists(Path.Combine(dir, "manifest.json"))
                        || File.Exists(Path.Combine(dir, "manifest.json.old")),
                    HasLink = isLink,
                });
                if (!isLink) stack.Push(dir);
            }
            foreach (var file in files)
            {
                var rel = Rel(file);
                if (ModConfigEnhance.Updating.GroupFolderPlanner.NeverTouch(rel)) continue;
                entries.Add(new ModConfigEnhance.Updating.FolderEntry
                {
                    Path = rel,
                    IsAssembly = ModConfigEnhance.Updating.PluginFileNames.IsAssembly(file),
                });
            }
        }
        return entries;
    }

    /// <summary>
    /// Shows the proposed groups as a scrollable tree with rails for each ancestor and foldable
    /// folder lists. Build throws away and recreates every row each time a fold changes. Apply adds
    /// the groups and assigns mods by folder, and Not now only writes the marker.
    /// </summary>
    private void ShowSmartGrouping(SmartGrouping.Proposal proposal)
    {
        var tree = new GroupTree(proposal.Groups);
        var grouped = proposal.PackageGroup.Count;
        var panel = OverviewUi.CreateModalPanel("MCE_SmartGrouping", 760f, 620f);
        if (panel == null) return;
        OverviewUi.SaveDialogHeader(panel, Loc.T("Group mods like your folders?",
            "按现有文件夹分组？", "按現有資料夾分組？"),
            Loc.T("Your plugins folder is already sorted into folders. They can be turned into display " +
                "groups as they are. No folder is moved or renamed.",
                "plugins 里已经按文件夹分好类了，可以直接按这个结构生成分组。不会移动或改名任何文件夹。",
                "plugins 裡已經按資料夾分好類了，可以直接按這個結構產生分組。不會移動或改名任何資料夾。"), false, 109f);
        var scroll = OverviewUi.Panel("SmartGroupingTree", panel, ModConfigLook.Surface(new Color(.065f, .08f, .095f, 1f)));
        OverviewUi.Fill(scroll, 0f);
        scroll.offsetMin = new Vector2(24, 82); scroll.offsetMax = new Vector2(-24, -124);
        var view = OverviewUi.Rect("Scroll", scroll).gameObject.AddComponent<ScrollRect>();
        var rect = (RectTransform)view.transform;
        OverviewUi.Fill(rect, 8f);
        view.horizontal = false;
        view.movementType = ScrollRect.MovementType.Clamped;
        view.scrollSensitivity = 40f;
        var viewport = OverviewUi.Rect("Viewport", rect);
        OverviewUi.Fill(viewport, 0f);
        viewport.offsetMax = new Vector2(-14, 0);
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color = Color.clear;
        var content = OverviewUi.Rect("Content", viewport);
        content.anchorMin = new Vector2(0f, 1f); content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0f, 1f); content.sizeDelta = Vector2.zero;
        view.viewport = viewport; view.content = content;
        ManagementUi.Scrollbar(rect, view);
        // Shared by Build and the fold callbacks, so the open folds survive each rebuild.
        var expanded = new HashSet<string>(StringComparer.Ordinal);
        void Build()
        {
            PublicationNavigation.Preserve(content);
            // Children are removed from last to first, and each is deactivated first because
            // Object.Destroy only takes effect at the end of the frame, which would otherwise
            // leave old rows visible under the new ones.
            for (var i = content.childCount - 1; i >= 0; i--)
            { var old = content.GetChild(i).gameObject; old.SetActive(false); UnityEngine.Object.Destroy(old); }
            // Before the viewport has a size its width can be zero, so rows use at least 200
            // units.
            var width = Mathf.Max(200f, viewport.rect.width);
            float y = 0f;
            var head = OverviewUi.Text(content, Loc.F("{0} groups · {1} mod folders grouped",
                "{0} 个分组 · {1} 个模组文件夹归组", "{0} 個分組 · {1} 個模組資料夾歸組",
                proposal.Groups.Count, grouped), 14f);
            head.color = OverviewUi.Muted;
            OverviewUi.PlaceClipped(head, 4f, y, width - 8f, 20f);
            y += 26f;
            foreach (var group in tree.Flat)
            {
                var depth = tree.Depth(group.id);
                // Top-level groups have depth 1 and no indent; each deeper level adds 14, so a
                // depth-3 group is indented 28.
                var indent = (depth - 1) * 14f;
                var row = OverviewUi.Panel("Group_" + group.id, content, Color.Lerp(
                    ModConfigLook.Surface(new Color(.1f, .11f, .12f, .95f)), Parse(group.color), depth <= 1 ? .14f : .09f));
                var height = depth <= 1 ? 32f : 28f;
                var stacked = 0f; var index = 0;
                // One rail per group in the chain, each drawn in that group's colour and stacked
                // 14 units to the right of the previous one; GroupRailShape gives each index its
                // width and vertical extent.
                foreach (var ancestor in tree.Chain(group.id))
                {
                    var rail = OverviewUi.Rail("Rail", row, Parse(ancestor.color));
                    var railWidth = GroupRailShape.Width(3f, index);
                    var vertical = GroupRailShape.Vertical(0f, height, index++);
                    OverviewUi.Place(rail, stacked, vertical.Bottom, railWidth, vertical.Height);
                    stacked = index * 14f;
                }
                var member = group.id;
                // Only packages mapped directly to this group are listed under it, by their leaf
                // folder name and sorted ignoring case; the count on the right covers the whole
                // subtree.
                var directMembers = proposal.PackageGroup.Where(p => p.Value == member)
                    .Select(p => ModConfigEnhance.Updating.GroupFolderPlanner.Leaf(p.Key))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                var isOpen = expanded.Contains(member);
                var fold = OverviewUi.IconButton(row, isOpen ? "triangle-down" : "triangle-right",
                    () => { if (!expanded.Add(member)) expanded.Remove(member); Build(); }, 22, 22);
                OverviewUi.Place(fold.transform as RectTransform, indent + 8f, (height - 22f) / 2f, 22f, 22f);
                // A group with no direct folders cannot be unfolded, though it may still have a
                // non-zero subtree count.
                fold.interactable = directMembers.Count > 0;
                var name = OverviewUi.Text(row, group.name, depth <= 1 ? 18 : 16);
                name.color = Parse(group.color);
                OverviewUi.PlaceClipped(name, indent + 36f, 0f, width - indent - 140f, height);
                var count = OverviewUi.Text(row, tree.SubtreeCount(group.id, proposal.PackageGroup, p => p.Value).ToString(), 14f);
                count.color = OverviewUi.Muted;
                count.alignment = TextAlignmentOptions.MidlineRight;
                OverviewUi.PlaceClipped(count, width - 80f, 0f, 70f, height);
                OverviewUi.Place(row, 0f, y, width, height);
                y += height + 3f;
                if (isOpen)
                {
                    foreach (var folderName in directMembers)
                    { var folder = OverviewUi.Text(content, folderName, 13);
                        folder.color = OverviewUi.Ivory;
                        OverviewUi.PlaceClipped(folder, indent + 44f, y, width - indent - 52f, 20f); y += 22f; }
                    y += 2f;
                }
            }
            // The content height is the accumulated y plus 4, which lets the ScrollRect scroll
            // over every row.
            content.sizeDelta = new Vector2(0f, y + 4f);
        }
        Build();

        OverviewUi.SaveDialogAction(panel, Loc.T("Not now", "不用了", "不用了"), delegate
        {
            OverviewUi.CloseModal();
            // Writing the marker makes MaybeOfferSmartGrouping return early from now on, so
            // dismissing the dialog ends the offer for good.
            WriteSmartGroupingMarker();
        }, 20f, 110f, UiActionRole.Neutral);
        // Adds all proposed groups, then points every rule of each mod under a proposed folder at
        // that folder's group. The group count and each rule's previous group are recorded first,
        // so a failed save can undo exactly this action.
        var apply = OverviewUi.SaveDialogAction(panel, Loc.T("Group like this", "按此分组", "按此分組"), delegate
        {
            // Capture before planning so only this action's baseline is restored.
            var groupCountBefore = _repo.State.groups.Count;
            var modRules = new List<(OverviewModRule Rule, string Previous)>();
            try
            {
                _repo.State.groups.AddRange(proposal.Groups);
                // Longest relative prefix wins for nested structures.
                var root = Path.GetFullPath(Paths.BepInExRootPath).TrimEnd(Path.DirectorySeparatorChar);
                foreach (var mod in Mods)
                {
                    if (string.IsNullOrEmpty(mod.PackageRoot)) continue;
                    var package = Path.GetFullPath(mod.PackageRoot);
                    // Mods whose package lies outside the BepInEx root cannot match a relative
                    // folder key and keep their current group.
                    if (!package.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    var rel = package.Substring(root.Length + 1).Replace('\\', '/');
                    // A key matches when it equals the package path or is a parent folder; the "/"
                    // guard stops "plugins/Tools" from matching "plugins/ToolsX". Of
                    // "plugins/Tools" and "plugins/Tools/UI", a package at "plugins/Tools/UI/Foo"
                    // takes the longer key.
                    var hit = proposal.PackageGroup.Keys
                        .Where(k => rel.Equals(k, StringComparison.OrdinalIgnoreCase)
                            || rel.StartsWith(k + "/", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(k => k.Length).FirstOrDefault();
                    if (hit == null) continue;
                    // Every plugin GUID of the mod plus its main GUID gets the group, without
                    // repeats ignoring case; each rule's earlier group is recorded before it is
                    // overwritten.
                    foreach (var g in mod.PluginGuids.Concat(new[] { mod.Guid }).Distinct(StringComparer.OrdinalIgnoreCase))
                    { var rule = _repo.GetRule(g); modRules.Add((rule, rule.groupId)); rule.groupId = proposal.PackageGroup[hit]; }
                }
                _repo.Save();
                WriteSmartGroupingMarker();
                OverviewUi.CloseModal();
                OnSmartGroupingApplied();
                SetStatus(Loc.F("{0} groups created from your folders.", "已按文件夹生成 {0} 个分组。", "已按資料夾產生 {0} 個分組。", proposal.Groups.Count));
            }
            catch (Exception ex)
            {
                // Undoing in reverse order means that if one rule was changed twice, the value
                // from before the first change is written last.
                for (var i = modRules.Count - 1; i >= 0; i--) modRules[i].Rule.groupId = modRules[i].Previous;
                // Only the groups this action appended are removed; groups that were there before
                // stay.
                if (_repo.State.groups.Count > groupCountBefore) _repo.State.groups.RemoveRange(groupCountBefore, _repo.State.groups.Count - groupCountBefore);
                SetStatus(Loc.T("Could not save the groups: ", "分组保存失败：", "分組儲存失敗：") + ex.Message);
            }
        }, 140f, 150f, UiActionRole.Commit);
        EventSystem.current?.SetSelectedGameObject(apply.gameObject);
    }

    private void OnSmartGroupingApplied() { OnGroupsSaved(); }
    /// <summary>
    /// Only the marker file's existence is checked later; its content is a round-trip UTC
    /// timestamp. If writing fails the failure is logged, and a later page instance may offer
    /// again.
    /// </summary>
    private void WriteSmartGroupingMarker()
    {
        try { Directory.CreateDirectory(_repo.ConfigRootDirectory); File.WriteAllText(SmartGroupingMarker, System.DateTime.UtcNow.ToString("O")); }
        catch (Exception ex) { Plugin.Log.LogWarning("[智能分组] 记号文件写入失败：" + ex.Message); }
    }

    // Change signatures already offered, so the same changes are not asked about twice.
    private static readonly HashSet<string> FolderLayoutShown = new(StringComparer.Ordinal);

    /// <summary>
    /// Flips edit mode for the list, shows or clears its instructions in the status line, and
    /// relayouts because the toolbar marks the edit button as checked.
    /// </summary>
    private void ToggleAuthor()
    {
        _author = !_author;
        _list?.SetAuthorMode(_author);
        SetStatus(_author ? Loc.T("Edit mode: drag mods to reorder them or move them between groups; drag a group heading onto another to nest it. Shift selects a range.", "编辑模式：拖动模组可排序或换组，把分组标题拖到另一个分组标题上可挂到它下面；Shift 可批量选择。", "編輯模式：拖動模組可排序或換組，把分組標題拖到另一個分組標題上可掛到它下面；Shift 可批量選取。") : "");
        RefreshLayout();
    }

    /// <summary>
    /// The first option, with an empty value, follows the game language. On a failed selection the
    /// error is shown and the list is left as it is; on success the list redraws and the hotkeys
    /// are marked stale because names change.
    /// </summary>
    private void PickLanguage()
    {
        var options = new List<(string Label, string Value)> { (Loc.Get("LANG_FOLLOW"), "") };
        foreach (var language in OverviewLanguageBridge.LanguageOptions)
            options.Add((language.DisplayOrStem, language.Key));
        OverviewUi.Dropdown(ToolAnchor(_language), Loc.T("Language file", "选择语言文件", "選擇語言檔案"), options,
            OverviewLanguageBridge.Selection, value =>
            {
                if (!OverviewLanguageBridge.Select(value, out var error)) { SetStatus(error); return; }
                _list?.Redraw(false);
                _listLanguage = Loc.TranslationRevision;
                _hotkeysStale = true;
                EnsureSelectedPage();
                RefreshLayout();
                SetStatus(OverviewLanguageBridge.CurrentDisplayName);
            });
    }

    private string _fullStatus = "";
    private string _listCollapsed = "";
    /// <summary>
    /// Starts true, so the first time the hotkeys tab opens, its content is loaded.
    /// </summary>
    private bool _hotkeysStale = true;
    private List<OverviewMod> _mods = new List<OverviewMod>();
    /// <summary>
    /// This and the next two -1 values never match real counters, so the first comparisons after
    /// binding always see a change.
    /// </summary>
    private int _inventoryVersion = -1;
    private int _contentVersion = -1;
    private int _listLanguage = -1;

    /// <summary>
    /// Hooks the same hint up to mouse hover and gamepad selection. Exit and Deselected ignore a
    /// target that is no longer the active one, so leaving an old control does not clear a hint
    /// that a newer control has just shown.
    /// </summary>
    private void AttachToolHint(GameObject target, Func<string> text)
    {
        var mouse = target.AddComponent<OverviewHover>();
        mouse.Enter = () => { _activeToolHintTarget = target; _activeToolHintText = text; _list?.QueueExternalHint(target, text); };
        mouse.Exit = () => { if (_activeToolHintTarget != target) return; ClearToolHint(); _list?.HideExternalHint(); };
        var pad = target.AddComponent<OverviewHotkeyFocus>();
        pad.Selected = () => { _activeToolHintTarget = target; _activeToolHintText = text; _list?.QueueExternalHint(target, text, true); };
        pad.Deselected = mouse.Exit;
    }

    /// <summary>
    /// Skips the styling and data preparation that EnterSteps already did; otherwise it runs them
    /// here. On a return from settings the scroll is restored before the list opens, and the list
    /// is told to keep its focus. Then focus is restored and the two grouping offers are checked.
    /// </summary>
    public override void OnPageEnter()
    {
        base.OnPageEnter();
        OverviewUi.ModalParent = transform;
        var returning = _returnFromSettings;
        _returnFromSettings = false;
        // EnterSteps() already prepared data and styling.
        if (_entryPrepared) _entryPrepared = false;
        else { ModConfigPaperStyle.Resolve(_parent.transform); OverviewPaperPanel.Refresh(transform); PrepareCachedPage(); }
        RefreshLayout();
        if (returning) _list?.RestoreScrollPosition(_settingsScrollPosition);
        if (_tab == PageTab.Mods) _list?.OnOpened(!returning);
        if (_tab == PageTab.Hotkeys) OpenHotkeysContent();
        RestoreFocus(returning);
        OfferSmartGroupingOnList();
        // MaybeOfferFolderLayout returns without clearing its pending flag while a modal is open,
        // so if the smart-grouping dialog just opened, the folder check waits for a later entry.
        MaybeOfferFolderLayout();
    }

    /// <summary>
    /// Loads stale hotkey content before opening the view. A failure while loading or opening is
    /// logged and reported in the status instead of breaking the page.
    /// </summary>
    private void OpenHotkeysContent()
    {
        if (_hotkeys == null) return;
        try
        {
            EnsureSelectedPage();
            _hotkeys.OnOpened();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[概览] 快捷键页载入失败：" + ex);
            SetStatus(Loc.T("The keybindings page failed to load; see the log.", "快捷键页载入失败，详见日志。", "快捷鍵頁載入失敗，詳見日誌。"));
        }
    }

    /// <summary>
    /// Releases gamepad state and hints, closes the group editor and forgets where to return focus,
    /// and tells both views they are closed. The modal parent is cleared and any open dialog
    /// closed.
    /// </summary>
    public override void OnPageExit()
    {
        GamepadIntent.Release(this);
        ReleaseMoveRepeat();
        ClearToolHint();
        _groupEditor?.Close(); _groupEditor = null;
        _groupEditorReturn = false;
        _groupEditorOpener = null;
        _hotkeys?.OnClosed();
        _list?.OnClosed();
        OverviewUi.ModalParent = null;
        OverviewUi.CloseModal();
        // Immediately, not next-Update: a CloseAllPages transition can clear
        // active focus before Update, stranding the flag true and blocking every
        // other page's B/Enter.
        TypingGuard.Active = false;
        base.OnPageExit();
    }

    /// <summary>
    /// Runs the same checks, in the same order, as Back. Each check that handles the press returns
    /// this page with a no-op transition, so only a press that passes them all leaves for
    /// BackTarget.
    /// </summary>
    public (UIPage, PageTransistion) GetParentPage()
    {
        if (IsRecording) return (this, GamepadSupport.NoopTransistion.Shared);
        if (GamepadSupport.ConsumeTypingBack()) return (this, GamepadSupport.NoopTransistion.Shared);
        if (TryCloseLayer()) return (this, GamepadSupport.NoopTransistion.Shared);
        if (!BackGuard.Allow()) return (this, GamepadSupport.NoopTransistion.Shared);
        return (BackTarget, new SetActivePageTransistion());
    }

    // The return page is used only when it shares this page's UIPageHandler.
    private UIPage _returnTo;
    /// <summary>
    /// A non-null destination also turns off EntryNavLink's return focus, so that focus does not
    /// compete with the new target.
    /// </summary>
    internal void SetReturnPage(UIPage page)
    {
        _returnTo = page;
        // An explicit destination replaces the forward-nav entry's default focus.
        if (page != null) EntryNavLink.ReturnFocus = false;
    }
    /// <summary>
    /// The return page is used only when it sits under the same UIPageHandler as the parent, with
    /// inactive ancestors included; otherwise Back goes to the parent.
    /// </summary>
    private UIPage BackTarget => _returnTo != null && _returnTo.GetComponentInParent<UIPageHandler>(true) == _parent.GetComponentInParent<UIPageHandler>(true) ? _returnTo : _parent;
    /// <summary>
    /// Called before leaving for mod settings. It stores the list scroll position, or 1 when there
    /// is no list, and the current selection, so OnPageEnter can restore both on return.
    /// </summary>
    internal void MarkReturnFromSettings()
    {
        _returnFromSettings = true;
        _settingsScrollPosition = _list?.ScrollPosition ?? 1f;
        _selectionBeforeSettings = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
    }

    internal void ShowHotkeysTab() => SwitchTab(PageTab.Hotkeys);
    private static string SettingsTabLabel => Loc.T("Mod Settings", "模组设置", "模組設定");

    /// <summary>
    /// Does nothing while recording. When a valid return page exists, it goes back there and asks
    /// the navigator to focus that page's jump to hotkeys; otherwise it opens mod settings with no
    /// particular mod.
    /// </summary>
    private void OpenSettingsTab()
    {
        if (IsRecording) return;
        ClearToolHint(); _list?.HideAllHints();
        if (_returnTo != null && BackTarget == _returnTo)
        {
            var back = _returnTo; NavigateBack();
            OverviewSettingsNavigator.FocusJumpHotkeys(back);
            return;
        }
        OpenModSettings(null);
    }

    /// <summary>
    /// On success the navigator has left this page. On failure the return state is cleared, so the
    /// next entry is not treated as a return from settings, and the error is shown.
    /// </summary>
    internal void OpenModSettings(OverviewMod mod)
    {
        if (OverviewSettingsNavigator.Open(this, mod, out var error)) return;
        _returnFromSettings = false;
        _selectionBeforeSettings = null;
        SetStatus(error);
    }

    /// <summary>
    /// A mod can open settings if its main GUID or any of its plugin GUIDs belongs to a
    /// settings-bearing plugin.
    /// </summary>
    internal bool CanOpenSettings(OverviewMod mod)
    {
        var owners = SettingsOwnersNow();
        return owners.Contains(mod.Guid) || mod.PluginGuids.Exists(owners.Contains);
    }

    private HashSet<string> _owners;
    private int _ownersFrame = -1;
    // Guid set of settings-bearing plugins, cached per frame.
    private HashSet<string> SettingsOwnersNow()
    {
        // Many rows may ask in one frame; the set is rebuilt at most once per Time.frameCount.
        if (_owners == null || _ownersFrame != Time.frameCount)
        {
            _owners = OverviewSettingsNavigator.SettingsOwners(this);
            _ownersFrame = Time.frameCount;
        }
        return _owners;
    }
    /// <summary>
    /// Same checks and order as GetParentPage, but navigates directly, since this is the on-screen
    /// Back button.
    /// </summary>
    private void Back()
    {
        if (IsRecording) return;
        if (GamepadSupport.ConsumeTypingBack()) return;
        if (TryCloseLayer()) return;
        if (!BackGuard.Allow()) return;
        NavigateBack();
    }

    /// <summary>
    /// Stops at the first layer that closes. A cancel already consumed this frame by hotkey capture
    /// counts as closed, so one press cannot both end a capture and leave the page. After that come
    /// the top modal, the group editor, the hotkey view's layer and the list's layer.
    /// </summary>
    private bool TryCloseLayer() => OverviewHotkeyCapture.ConsumedCancelFrame == Time.frameCount
        || OverviewUi.TryCloseTopModal()
        || (_groupEditor?.TryCloseTop() ?? false) || (_hotkeys?.TryCloseLayer() ?? false)
        || (_list?.TryCloseLayer() ?? false);

    /// <summary>
    /// Without a UIPageHandler above the parent, nothing happens.
    /// </summary>
    private void NavigateBack()
    {
        var target = BackTarget;
        var handler = _parent.GetComponentInParent<UIPageHandler>();
        if (handler != null) handler.TransistionToPage(target, new SetActivePageTransistion());
    }

    /// <summary>
    /// Leaving the Mods tab records which groups are collapsed. Coming back redraws the list only
    /// if that set changed in the meantime, for example through the hotkeys tab's group editing.
    /// Styling is refreshed because the content that is showing has changed.
    /// </summary>
    private void SwitchTab(PageTab tab)
    {
        if (tab == _tab) return;
        if (_tab == PageTab.Mods)
        {
            _list?.OnTabHidden();
            _listCollapsed = CollapsedKey();
        }
        if (_tab == PageTab.Hotkeys) _hotkeys?.OnClosed();
        _list?.HideAllHints();
        ClearToolHint();
        _tab = tab;
        if (_list != null) _list.Root.SetActive(tab == PageTab.Mods);
        if (_hotkeys != null)
        {
            _hotkeys.Root.SetActive(tab == PageTab.Hotkeys);
            if (tab == PageTab.Hotkeys) OpenHotkeysContent();
        }
        RefreshLayout();
        ModConfigPaperStyle.Resolve(_parent.transform);
        OverviewPaperPanel.Refresh(transform);
        if (tab == PageTab.Mods)
        {
            _list?.OnOpened(true);
            if (_listLoaded && CollapsedKey() != _listCollapsed) _list?.Redraw(true);
            OfferSmartGroupingOnList();
        }
    }

    /// <summary>
    /// Sorting the ids before joining makes the key independent of set order, so two equal sets
    /// always give the same string.
    /// </summary>
    private string CollapsedKey() => _repo == null ? ""
        : string.Join("\n", _repo.State.collapsedGroups.OrderBy(id => id, StringComparer.Ordinal));

    /// <summary>
    /// Only acts with a gamepad. On a return from settings it reselects the remembered control if
    /// that is still active. Otherwise it keeps an active selection that is already inside this
    /// page, and in any other case moves focus into the tab content.
    /// </summary>
    private void RestoreFocus(bool returning)
    {
        var selected = _selectionBeforeSettings;
        _selectionBeforeSettings = null;
        var eventSystem = EventSystem.current;
        if (!GamepadSupport.IsGamepad || eventSystem == null) return;
        if (returning && selected != null && selected.activeInHierarchy)
        {
            eventSystem.SetSelectedGameObject(selected);
            return;
        }
        var current = eventSystem.currentSelectedGameObject;
        if (current != null && current.activeInHierarchy && current.transform.IsChildOf(transform)) return;
        FocusTabContent();
    }

    /// <summary>
    /// Does nothing until the shell exists. It records the width and language revision so Update
    /// stops calling it until either changes, then re-labels the buttons and places tabs, toolbar,
    /// body and status.
    /// </summary>
    private void RefreshLayout()
    {
        if (_frame == null || _body == null || _status == null) return;
        _width = _frame.rect.width;
        _languageRevision = Loc.TranslationRevision;
        var width = Mathf.Max(_width, 380);
        _back.GetComponentInChildren<TextMeshProUGUI>(true).text = Loc.T("Back", "返回", "返回");
        _listTab.GetComponentInChildren<TextMeshProUGUI>(true).text = Loc.T("Mod list", "模组列表", "模組列表");
        _hotkeyTab.GetComponentInChildren<TextMeshProUGUI>(true).text = Loc.T("Keybindings", "快捷键设置", "快捷鍵設定");
        _settingsTab.GetComponentInChildren<TextMeshProUGUI>(true).text = SettingsTabLabel;
        // Keep all three tabs on the original ribbon, yet never slide the final tab off.
        var x = 112f;
        // Tabs shrink together so all three fit. With width 800, (800 − 112 − 38) / 390 ≈ 1.67
        // clamps to 1. With the minimum width of 380, 230 / 390 ≈ 0.59, so the tabs come out about
        // 71, 83 and 77 wide. The scale never drops below 0.25.
        var tabScale = Mathf.Min(1f, Mathf.Max(.25f, (width - x - 38f) / 390f));
        void PlaceTab(RectTransform tab, PageTab? kind, float tabWidth)
        {
            tabWidth *= tabScale;
            var selected = kind == _tab;
            // The selected tab is 38 high at y 12, the others 32 at y 16, so the selected tab
            // stands taller than its neighbours.
            OverviewUi.Place(tab, x, selected ? 12 : 16, tabWidth, selected ? 38 : 32);
            // Each tab starts one unit before the previous one ends, so adjacent borders overlap
            // instead of doubling.
            x += tabWidth - 1f;
            tab.GetComponent<OverviewTabGraphic>().color = selected ? ModConfigLook.Surface(new Color(.2f, .48f, .6f))
                : UiActionStyle.ColorFor(UiActionRole.Neutral, ModConfigLook.IsDark);
            tab.GetComponentInChildren<TextMeshProUGUI>(true).overflowMode = TextOverflowModes.Overflow;
        }
        PlaceTab(_listTab, PageTab.Mods, 120f);
        PlaceTab(_hotkeyTab, PageTab.Hotkeys, 140f);
        PlaceTab(_settingsTab, null, 130f);
        OverviewUi.Place(_controls, 20, 68, width - 40, 36);
        if (_repo != null) LayoutToolbar(width);
        _body.offsetMin = new Vector2(20f, 64f);
        _body.offsetMax = new Vector2(-20f, -BodyTop);
        // Its own row above the column headings, never a second line in the toolbar strip.
        OverviewUi.Place(_status.rectTransform, 20, _frame.rect.height - 58, width - 40, _promptShown ? 28 : 52);
    }

    /// <summary>
    /// A null status is stored as an empty string. The label gets a single-line form while the full
    /// text is kept for the hover hint, and a hint currently shown for the status is refreshed.
    /// </summary>
    internal void SetStatus(string text)
    {
        _fullStatus = text ?? "";
        if (_status != null) _status.text = OverviewListView.SingleLine(_fullStatus);
        if (_activeToolHintTarget == _status?.gameObject) RefreshActiveToolHint();
    }

    /// <summary>
    /// Changes under one unit in width are ignored, so small rounding changes in the frame size do
    /// not trigger a relayout every frame.
    /// </summary>
    private void Update()
    {
        if (_frame == null) return;
        if (Math.Abs(_width - _frame.rect.width) > 1f || _languageRevision != Loc.TranslationRevision) RefreshLayout();
        GamepadPageTick();
        ReturnFocusAfterGroupEditor();
    }

    // Idempotent, so OnDestroy may repeat it.
    private bool _resourcesDisposed;

    /// <summary>
    /// DisposeResources returns early after its first call. Animator gates are detached even if
    /// binding never started. Each view's cleanup is wrapped separately, and the shared modal is
    /// closed only when this page's transform is the modal parent.
    /// </summary>
    internal void DisposeResources()
    {
        if (_resourcesDisposed) return;
        _resourcesDisposed = true;
        AnimatorRestGate.DetachTree(transform);
        if (!_bindingStarted) return;
        OverviewSettingsNavigator.ClearOrigin(this);
        // One failed cleanup must not skip the others.
        void Release(Action action) { try { action(); } catch (Exception ex) { Plugin.Log.LogWarning("[概览] 清理：" + ex.Message); } }
        Release(() => _groupEditor?.Close());
        Release(() => _hotkeys?.Dispose());
        Release(() => _list?.Dispose());
        // Close a dialog only when this page owns the modal parent.
        if (OverviewUi.ModalParent == transform) { OverviewUi.CloseModal(); OverviewUi.ModalParent = null; }
    }

    private void OnDestroy() => DisposeResources();

    // ---------- Folder layout watch ----------

    private bool _folderLayoutPending;

    /// <summary>
    /// The current snapshot file also holds pack stamps; the older file name below is only read as
    /// a fallback, and writes always go to this one.
    /// </summary>
    private string FolderSnapshotPath => Path.Combine(_repo.ConfigRootDirectory, "folder-layout-player.json");
    private string LegacyFolderSnapshotPath => Path.Combine(_repo.ConfigRootDirectory, "folder-layout.json");

    /// <summary>
    /// Static, so the snapshot is read from disk at most once per game session and shared by every
    /// page instance.
    /// </summary>
    private static FolderLayoutWatch.Snapshot _folderSnapshot;
    // Pack stamps stored with the snapshot; null when the snapshot carries none.
    private static Dictionary<string, string> _folderPackStamps;
    /// <summary>
    /// _folderSnapshotOwn is true only when the snapshot came from, or was written to, the current
    /// file; while it is false the next WriteFolderSnapshot always writes.
    /// </summary>
    private static bool _folderSnapshotRead, _folderSnapshotOwn;

    /// <summary>
    /// Prefers the current file with its stamps and falls back to the older file, which leaves the
    /// stamps null and ownership false. A read or parse error clears both and is treated as a first
    /// check, with a null baseline.
    /// </summary>
    private FolderLayoutWatch.Snapshot ReadFolderSnapshot()
    {
        if (_folderSnapshotRead) return _folderSnapshot;
        _folderSnapshotRead = true;
        try
        {
            if (File.Exists(FolderSnapshotPath))
            {
                var document = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(FolderSnapshotPath, System.Text.Encoding.UTF8));
                _folderSnapshot = document.ToObject<FolderLayoutWatch.Snapshot>();
                var packs = document["packs"] as Newtonsoft.Json.Linq.JObject;
                // A missing "packs" entry gives null stamps, meaning none recorded, while a
                // present but empty one gives an empty dictionary; keys compare ignoring case.
                _folderPackStamps = packs != null
                    ? new Dictionary<string, string>(packs.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
                    : null;
                _folderSnapshotOwn = true;
            }
            else if (File.Exists(LegacyFolderSnapshotPath))
            {
                _folderSnapshot = JsonConvert.DeserializeObject<FolderLayoutWatch.Snapshot>(
                    File.ReadAllText(LegacyFolderSnapshotPath, System.Text.Encoding.UTF8));
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[文件夹变动] 快照读取失败，按首次检查处理：" + ex.Message); _folderSnapshot = null; _folderPackStamps = null; }
        return _folderSnapshot;
    }

    /// <summary>
    /// Writes the layout and stamps as one document. The write is skipped only when the file is
    /// already the current kind, the stamps match entry by entry with the same count, and
    /// FolderLayoutWatch reports the same snapshot. The cached copies are updated only after a
    /// successful write.
    /// </summary>
    private void WriteFolderSnapshot(FolderLayoutWatch.Snapshot snapshot, Dictionary<string, string> packStamps)
    {
        // Skip the write when neither the stamps nor the layout changed.
        var stampsKept = _folderPackStamps != null && _folderPackStamps.Count == packStamps.Count
            && packStamps.All(p => _folderPackStamps.TryGetValue(p.Key, out var old) && old == p.Value);
        if (_folderSnapshotOwn && stampsKept && FolderLayoutWatch.SameSnapshot(_folderSnapshot, snapshot)) return;
        try
        {
            // One atomic file: the layout and the stamps must commit together.
            var document = Newtonsoft.Json.Linq.JObject.FromObject(snapshot);
            document["packs"] = Newtonsoft.Json.Linq.JObject.FromObject(packStamps);
            OverviewRepository.AtomicWrite(FolderSnapshotPath, document.ToString(Formatting.Indented));
            _folderSnapshot = snapshot;
            _folderPackStamps = new Dictionary<string, string>(packStamps, StringComparer.OrdinalIgnoreCase);
            _folderSnapshotOwn = true;
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[文件夹变动] 快照写入失败：" + ex.Message); }
    }

    // One row per mod package inside the BepInEx folder.
    private List<FolderLayoutWatch.Row> FolderLayoutRows()
    {
        var bepInEx = Path.GetFullPath(Paths.BepInExRootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var rows = new List<FolderLayoutWatch.Row>();
        foreach (var mod in Mods)
        {
            if (mod.LooseFile || string.IsNullOrEmpty(mod.PackageRoot)) continue;
            string root;
            try { root = Path.GetFullPath(mod.PackageRoot); }
            catch (Exception) { continue; }
            if (!root.StartsWith(bepInEx, StringComparison.OrdinalIgnoreCase)) continue;
            rows.Add(new FolderLayoutWatch.Row
            {
                PackageRoot = root.Substring(bepInEx.Length),
                Name = mod.DisplayName,
                GroupId = mod.Rule?.groupId ?? "",
                Guids = mod.PluginGuids.Concat(new[] { mod.Guid }).Where(g => !string.IsNullOrEmpty(g)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            });
        }
        return rows;
    }

    // Runs after the list has been (re)loaded. Changes already shown are not offered again.
    private void MaybeOfferFolderLayout()
    {
        // The pending flag is cleared before the check, so each list reload allows one attempt
        // even if the check throws.
        if (!_folderLayoutPending || OverviewUi.HasModal) return;
        _folderLayoutPending = false;
        try
        {
            var baseline = ReadFolderSnapshot();
            var packs = FolderLayoutPacks.Read(_repo.ConfigRootDirectory);
            var changes = FolderLayoutPacks.Detect(
                FolderLayoutRows(), baseline, _folderPackStamps, _repo.State.groups, packs,
                out var current);
            var snapshot = FolderLayoutWatch.SnapshotOf(current); // stays valid for the dialog's Apply
            var stamps = FolderLayoutPacks.Stamps(packs);
            // With no changes the current state becomes the new baseline; WriteFolderSnapshot
            // itself skips the write when nothing differs.
            if (changes.Count == 0) { WriteFolderSnapshot(snapshot, stamps); return; }
            // If every change has already been offered this session, the method returns without
            // writing, so the baseline stays as it was and the same dialog is not shown again.
            if (changes.All(change => FolderLayoutShown.Contains(change.Signature))) return;
            foreach (var change in changes) FolderLayoutShown.Add(change.Signature);
            Plugin.Log.LogInfo("[文件夹变动] 发现 " + changes.Count + " 项：" + string.Join("；", changes.Select(c => c.Signature)));
            ShowFolderLayout(changes, snapshot, stamps);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[文件夹变动] 检查失败：" + ex.Message); }
    }

    /// <summary>
    /// For a new folder with nested folders, the first entry is the group itself, so the subgroup
    /// count is Folders.Count − 1; three folders read as a group with 2 subgroups.
    /// </summary>
    private string FolderChangeTitle(FolderLayoutWatch.Change change)
    {
        switch (change.Kind)
        {
            case FolderLayoutWatch.Kind.Rename:
                return Loc.F("Rename group \"{0}\" to \"{1}\"", "分组「{0}」改名为「{1}」", "分組「{0}」改名為「{1}」", change.OldName, change.NewName);
            case FolderLayoutWatch.Kind.NewFolder:
                return change.Folders.Count > 1
                    ? Loc.F("New group \"{0}\" with {1} subgroups, holding {2} mods",
                        "新建分组「{0}」（含 {1} 个子分组），放入 {2} 个模组",
                        "新建分組「{0}」（含 {1} 個子分組），放入 {2} 個模組",
                        change.NewName, change.Folders.Count - 1, change.Packages.Count)
                    : Loc.F("New group \"{0}\", holding {1} mods", "新建分组「{0}」，放入 {1} 个模组", "新建分組「{0}」，放入 {1} 個模組", change.NewName, change.Packages.Count);
            // Other kinds describe one mod moving, named after the change's first package, or an
            // empty name when there is none.
            default:
                return Loc.F("{0} → group \"{1}\"", "{0} → 分组「{1}」", "{0} → 分組「{1}」",
                    change.Packages.FirstOrDefault()?.Name ?? "", change.NewName);
        }
    }

    // A folder that was both renamed and reorganised produces two changes that name
    // their own group; the move notes the name the rename would give it.
    private static string FolderMoveRenameNote(FolderLayoutWatch.Change change, List<FolderLayoutWatch.Change> all)
    {
        // Only move changes get a note, and only when a rename change points at the same group id.
        if (change.Kind != FolderLayoutWatch.Kind.Move) return "";
        var rename = all.FirstOrDefault(c => c.Kind == FolderLayoutWatch.Kind.Rename && c.GroupId == change.GroupId);
        return rename != null ? Loc.F(" (named \"{0}\" if the rename is ticked)", "（勾选改名后叫「{0}」）", "（勾選改名後叫「{0}」）", rename.NewName) : "";
    }

    private string FolderChangeDetail(FolderLayoutWatch.Change change)
    {
        // Drops a leading "plugins" and one separator when the folder is longer than that, so
        // "plugins/Tools/UI" is shown as "Tools/UI".
        var folder = change.Folder.Length > "plugins".Length ? change.Folder.Substring("plugins".Length + 1) : change.Folder;
        switch (change.Kind)
        {
            case FolderLayoutWatch.Kind.Rename:
                return Loc.F("The folder is now called \"{0}\" ({1} mods directly inside).", "文件夹现在叫「{0}」（直属 {1} 个模组）。", "資料夾現在叫「{0}」（直屬 {1} 個模組）。", folder, change.Packages.Count);
            case FolderLayoutWatch.Kind.NewFolder:
            {
                // An empty group id means the new group goes at the top level; otherwise the
                // destination is shown as its full group path joined with " › ".
                var intoPath = change.GroupId.Length == 0 ? Loc.T("top level", "顶层", "頂層")
                    : new GroupTree(_repo.State.groups).Path(change.GroupId, " › ");
                return Loc.F("New folder \"{0}\"; the group goes under {1}. Mods: {2}",
                    "新文件夹「{0}」，分组放在「{1}」下。模组：{2}", "新資料夾「{0}」，分組放在「{1}」下。模組：{2}",
                    folder, intoPath, string.Join("、", change.Packages.Take(6).Select(p => p.Name)) + (change.Packages.Count > 6 ? " …" : ""));
            }
            default:
            {
                var from = change.OldName.Length == 0 ? Loc.T("Ungrouped", "未分组", "未分組") : change.OldName;
                return Loc.F("Now in folder \"{0}\"; currently in group \"{1}\".", "现在在文件夹「{0}」；目前分组「{1}」。", "現在在資料夾「{0}」；目前分組「{1}」。", folder, from);
            }
        }
    }

    /// <summary>
    /// Lists changes under fixed headings with a tick box each, all ticked at first. The Apply
    /// button is enabled only while at least one change is ticked. Ignore and Apply both store the
    /// snapshot taken when the check ran.
    /// </summary>
    private void ShowFolderLayout(List<FolderLayoutWatch.Change> changes, FolderLayoutWatch.Snapshot current, Dictionary<string, string> stamps)
    {
        var panel = OverviewUi.CreateModalPanel("MCE_FolderLayout", 820f, 640f);
        if (panel == null) return;
        OverviewUi.SaveDialogHeader(panel, Loc.T("Your plugins folders changed", "plugins 文件夹有变动", "plugins 資料夾有變動"),
            Loc.T("Folders were moved, renamed or added outside the game. Tick the group changes you want; " +
                "nothing is changed until you apply. No file is moved.",
                "有文件夹在游戏外被移动、改名或新建。勾选要同步的分组改动，点套用前什么都不会改；不会移动任何文件。",
                "有資料夾在遊戲外被移動、改名或新建。勾選要同步的分組改動，點套用前什麼都不會改；不會移動任何檔案。"), false, 109f);

        var scroll = OverviewUi.Panel("FolderLayoutList", panel, ModConfigLook.Surface(new Color(.065f, .08f, .095f, 1f)));
        OverviewUi.Fill(scroll, 0f);
        scroll.offsetMin = new Vector2(24f, 82f);
        scroll.offsetMax = new Vector2(-24f, -124f);
        var view = OverviewUi.Rect("Scroll", scroll).gameObject.AddComponent<ScrollRect>();
        var rect = (RectTransform)view.transform;
        OverviewUi.Fill(rect, 8f);
        view.horizontal = false;
        view.movementType = ScrollRect.MovementType.Clamped;
        view.scrollSensitivity = 40f;
        var viewport = OverviewUi.Rect("Viewport", rect);
        OverviewUi.Fill(viewport, 0f);
        viewport.offsetMax = new Vector2(-14f, 0f);
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color = Color.clear;
        var content = OverviewUi.Rect("Content", viewport);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0f, 1f);
        content.sizeDelta = Vector2.zero;
        view.viewport = viewport;
        view.content = content;
        ManagementUi.Scrollbar(rect, view);

        var chosen = new HashSet<FolderLayoutWatch.Change>(changes);
        Button apply = null;
        void SyncApply()
        {
            if (apply != null) apply.interactable = chosen.Count > 0;
        }

        // Before applying, it copies the group list and each group's name, parent and order, and
        // records each rule's group as FolderLayoutWatch.Apply fetches it. If applying or saving
        // throws, all of these are restored and the error is shown, with the dialog left open.
        void Apply()
        {
            var selected = changes.Where(chosen.Contains).ToList();
            if (selected.Count == 0) return;
            var saved = _repo.State;
            var before = saved.groups.ToList();
            var beforeFields = saved.groups.Select(g => (g, g.name, g.parentId, g.order)).ToList();
            var rules = new List<(OverviewModRule Rule, string Group)>();
            try
            {
                FolderLayoutWatch.ApplyResult result = FolderLayoutWatch.Apply(selected, saved.groups, guid =>
                {
                    var rule = _repo.GetRule(guid);
                    rules.Add((rule, rule.groupId));
                    return rule;
                });
                _repo.Save();
                // The baseline is moved to the current layout only after the groups have been
                // saved.
                WriteFolderSnapshot(current, stamps);
                OverviewUi.CloseModal();
                OnGroupsSaved();
                SetStatus(Loc.F("Groups updated from your folders: {0} renamed, {1} created, {2} mods regrouped.",
                    "已按文件夹更新分组：改名 {0} 个、新建 {1} 个、调整 {2} 个模组。",
                    "已按資料夾更新分組：改名 {0} 個、新建 {1} 個、調整 {2} 個模組。",
                    result.Renamed, result.Created, result.Moved));
                Plugin.Log.LogInfo("[文件夹变动] 已套用 " + selected.Count + " 项：改名 " + result.Renamed + "、新建 " + result.Created + "、调整 " + result.Moved);
            }
            catch (Exception ex)
            {
                saved.groups.Clear();
                saved.groups.AddRange(before);
                foreach (var field in beforeFields)
                {
                    field.g.name = field.name;
                    field.g.parentId = field.parentId;
                    field.g.order = field.order;
                }
                for (var i = rules.Count - 1; i >= 0; i--) rules[i].Rule.groupId = rules[i].Group;
                SetStatus(Loc.T("Could not save the groups: ", "分组保存失败：", "分組儲存失敗：") + ex.Message);
            }
        }

        var width = Mathf.Max(300f, viewport.rect.width);
        float y = 0f;
        // Sections always appear in the order renames, new folders, moves, and kinds with no
        // changes get no heading.
        foreach (var kind in new[] { FolderLayoutWatch.Kind.Rename, FolderLayoutWatch.Kind.NewFolder, FolderLayoutWatch.Kind.Move })
        {
            var group = changes.Where(c => c.Kind == kind).ToList();
            if (group.Count == 0) continue;
            var heading = kind == FolderLayoutWatch.Kind.Rename ? Loc.T("Renamed folders", "改名的文件夹", "改名的資料夾")
                : kind == FolderLayoutWatch.Kind.NewFolder ? Loc.T("New folders", "新建的文件夹", "新建的資料夾")
                : Loc.T("Mods moved to another folder", "搬到别的文件夹的模组", "搬到別的資料夾的模組");
            var label = OverviewUi.Text(content, heading + " · " + group.Count, 15);
            label.color = OverviewUi.Muted;
            OverviewUi.PlaceClipped(label, 4f, y, width - 8f, 22f);
            y += 26f;
            foreach (var item in group)
            {
                // The row object's name comes from the hash of the change signature, formatted as
                // eight hex digits.
                var row = OverviewUi.Panel("Change_" + item.Signature.GetHashCode().ToString("X8"), content,
                    ModConfigLook.Surface(new Color(.1f, .11f, .12f, .95f)));
                var toggle = OverviewUi.Check(row, true, on =>
                {
                    if (on) chosen.Add(item); else chosen.Remove(item);
                    SyncApply();
                });
                OverviewUi.Place(toggle.transform as RectTransform, 10f, 14f, 22f, 22f);
                var title = OverviewUi.Text(row, FolderChangeTitle(item) + FolderMoveRenameNote(item, changes), 16);
                title.color = OverviewUi.Ivory;
                OverviewUi.PlaceClipped(title, 44f, 4f, width - 56f, 22f);
                var detail = OverviewUi.Text(row, FolderChangeDetail(item), 13);
                detail.color = OverviewUi.Muted;
                OverviewUi.PlaceClipped(detail, 44f, 26f, width - 56f, 20f);
                OverviewUi.Place(row, 0f, y, width, 50f);
                y += 53f;
            }
            y += 6f;
        }
        content.sizeDelta = new Vector2(0f, y + 4f);

        // Ignoring stores the current layout as the baseline, so these changes stop being
        // detected; only a later difference from this layout brings the dialog back.
        OverviewUi.SaveDialogAction(panel, Loc.T("Ignore", "忽略", "忽略"), delegate
        {
            WriteFolderSnapshot(current, stamps);
            OverviewUi.CloseModal();
            SetStatus(Loc.T("Folder changes ignored. You will be asked again when these folders change.", "已忽略这些文件夹变动；这些文件夹再变动时才会再提醒。", "已忽略這些資料夾變動；這些資料夾再變動時才會再提醒。"));
        }, 20f, 110f, UiActionRole.Neutral);
        // apply is assigned after SyncApply was declared, and that closure reads the variable, so
        // the call below enables or disables the real button.
        apply = OverviewUi.SaveDialogAction(panel, Loc.T("Apply ticked", "套用勾选的", "套用勾選的"), Apply, 140f, 170f, UiActionRole.Commit);
        SyncApply();
        EventSystem.current?.SetSelectedGameObject(apply.gameObject);
    }

    // ---------- Gamepad keycaps, pagination and shortcuts ----------

    // Both shortcuts may poll in one frame; the shoulders are handled once per frame.
    private int _shoulderFrame = -1;

    /// <summary>
    /// Handles the shoulders at most once per frame. Both or neither pressed does nothing, and so
    /// does any open overlay or an unbound page. With the page layer held, focus steps across the
    /// three tabs; otherwise it steps through the visible toolbar controls ordered by x.
    /// </summary>
    private void ShoulderTick(Gamepad pad)
    {
        if (_shoulderFrame == Time.frameCount) return;
        _shoulderFrame = Time.frameCount;
        var previous = pad.leftShoulder.wasPressedThisFrame;
        var next = pad.rightShoulder.wasPressedThisFrame;
        if (previous == next) return;
        if (IsRecording || OverviewUi.HasModal || OverviewGroupEditor.AnyOpen || WindowPopover.AnyOpen || !_bound) return;
        var direction = next ? 1 : -1;
        List<Selectable> stops;
        int currentStop, targetStop;
        if (GamepadIntent.Layer)
        {
            var tabs = new[] { _listTab, _hotkeyTab, _settingsTab };
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var current = selected == null ? -1 : Array.FindIndex(tabs, t => t != null && (t.gameObject == selected || selected.transform.IsChildOf(t)));
            // The active tab index is 0 for Mods and 1 otherwise, which is the position of the
            // hotkeys tab in the array above.
            var active = _tab == PageTab.Mods ? 0 : 1;
            var target = OverviewPadSteps.TabFocusStep(current, active, direction, tabs.Length);
            if (target < 0 || tabs[target] == null || !tabs[target].gameObject.activeInHierarchy) return;
            EventSystem.current?.SetSelectedGameObject(tabs[target].gameObject);
            return;
        }
        stops = ToolbarStops();
        var focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        currentStop = focused == null ? -1 : stops.FindIndex(s => s.gameObject == focused || focused.transform.IsChildOf(s.transform));
        targetStop = OverviewPadSteps.ToolbarStep(currentStop, direction, stops.Count);
        if (targetStop >= 0) EventSystem.current?.SetSelectedGameObject(stops[targetStop].gameObject);
    }

    // Repeat for a held d-pad or stick direction; never mixes axes into a synthetic diagonal.
    private const float MoveRepeatDelay = .40f, MoveRepeatInterval = .08f;
    // Hold time before the page takes over navigation repeat.
    private const float MoveRepeatTakeover = .15f;

    private MoveDirection _repeatDirection = MoveDirection.None;
    private float _repeatSince;
    private int _repeatFired;
    private bool _repeatHolding;

    /// <summary>
    /// A new direction only resets the timing and returns, so its first frame sends nothing. After
    /// 0.15 s held, and only while the event system sends navigation, the page takes navigation
    /// over. A move is sent only when RepeatCount rises above the count already fired.
    /// </summary>
    private void MoveRepeatTick(Gamepad pad)
    {
        var direction = HeldDirection(pad);
        var eventSystem = EventSystem.current;
        if (direction == MoveDirection.None || eventSystem == null || IsRecording
            || GamepadIntent.Layer || GamepadIntent.RightStickHeld)
        { ReleaseMoveRepeat(); return; }
        if (direction != _repeatDirection)
        { ReleaseMoveRepeat(); _repeatDirection = direction; _repeatSince = Time.unscaledTime; _repeatFired = 0; return; }
        var held = Time.unscaledTime - _repeatSince;
        if (!_repeatHolding)
        {
            if (held < MoveRepeatTakeover || !eventSystem.sendNavigationEvents) return;
            GamepadIntent.HoldNavigation(_frame, true);
            _repeatHolding = true;
        }
        var count = OverviewPadSteps.RepeatCount(held, MoveRepeatDelay, MoveRepeatInterval);
        if (_repeatFired >= count) return;
        _repeatFired = count;
        var selected = eventSystem.currentSelectedGameObject;
        if (selected == null || !selected.activeInHierarchy) return;
        // Dispatch only to the selected object; Unity bubbles when handled is false.
        var data = new AxisEventData(eventSystem) { moveDir = direction, moveVector = MoveVector(direction) };
        ExecuteEvents.Execute(selected, data, ExecuteEvents.moveHandler);
    }

    /// <summary>
    /// A disabled page must not keep holding navigation, so the repeat is released.
    /// </summary>
    private void OnDisable() => ReleaseMoveRepeat();

    /// <summary>
    /// HoldNavigation is released only when this page took it; the direction reset makes the next
    /// held press start timing from zero.
    /// </summary>
    private void ReleaseMoveRepeat()
    {
        if (_repeatHolding && _frame != null) GamepadIntent.HoldNavigation(_frame, false);
        _repeatHolding = false;
        _repeatDirection = MoveDirection.None;
    }

    /// <summary>
    /// The d-pad wins over the stick, in the order up, down, left, right. Stick input under
    /// magnitude 0.5 (squared 0.25) is ignored. Otherwise the larger axis wins and a tie goes
    /// vertical, so (0.4, 0.4) reads as Up.
    /// </summary>
    private static MoveDirection HeldDirection(Gamepad pad)
    {
        if (pad.dpad.up.isPressed) return MoveDirection.Up;
        if (pad.dpad.down.isPressed) return MoveDirection.Down;
        if (pad.dpad.left.isPressed) return MoveDirection.Left;
        if (pad.dpad.right.isPressed) return MoveDirection.Right;
        var value = pad.leftStick.ReadValue();
        if (value.sqrMagnitude < .25f) return MoveDirection.None;
        return Mathf.Abs(value.x) > Mathf.Abs(value.y) ? value.x > 0 ? MoveDirection.Right : MoveDirection.Left
            : value.y > 0 ? MoveDirection.Up : MoveDirection.Down;
    }

    private static Vector2 MoveVector(MoveDirection direction) => direction switch
    {
        MoveDirection.Up => Vector2.up,
        MoveDirection.Down => Vector2.down,
        MoveDirection.Left => Vector2.left,
        MoveDirection.Right => Vector2.right,
        _ => Vector2.zero,
    };

    /// <summary>
    /// Typing counts as no gamepad, so the hint bar hides and held moves are released while text is
    /// edited. The hint bar and layer scrolling update every frame, even without a pad, so they can
    /// hide.
    /// </summary>
    private void GamepadPageTick()
    {
        var gamepad = GamepadSupport.IsGamepad && !TypingGuard.Active;
        UpdatePromptBar(gamepad);
        DriveLayerScroll(gamepad);
        if (!gamepad) { ReleaseMoveRepeat(); return; }
        var pad = Gamepad.current;
        if (pad == null) { ReleaseMoveRepeat(); return; }

        ShoulderTick(pad);
        MoveRepeatTick(pad);
        if (GamepadIntent.Layer) return;

        // Select toggles the hint bar, but not while the trigger is held or while recording.
        if (pad.selectButton.wasPressedThisFrame && !pad.rightTrigger.isPressed && !IsRecording)
        { _promptsHidden = !_promptsHidden; _promptKey = ""; }
    }

    /// <summary>
    /// Scrolling follows the top layer only with a gamepad; navigation is held only while the right
    /// stick is held over such a layer.
    /// </summary>
    private void DriveLayerScroll(bool gamepad)
    {
        var layer = OverviewUi.TopLayer != null ? OverviewUi.TopLayer.transform : null;
        if (gamepad && layer != null) GamepadIntent.ScrollWithin(layer);
        GamepadIntent.HoldNavigation(this, gamepad && layer != null && GamepadIntent.RightStickHeld);
    }

    // Without this, a direction pressed before any widget is selected only sets the pad
    // direction; no MoveEvent reaches the list, so the empty dropdown looks dead.
    private void FocusTabContent()
    {
        if (!GamepadSupport.IsGamepad) return;
        if (_tab == PageTab.Mods) _list?.FocusListForGamepad();
        else if (_tab == PageTab.Hotkeys) _hotkeys?.FocusForGamepad();
        var eventSystem = EventSystem.current;
        if (eventSystem != null && (eventSystem.currentSelectedGameObject == null || !eventSystem.currentSelectedGameObject.activeInHierarchy))
            eventSystem.SetSelectedGameObject(TabRect(_tab).gameObject);
    }

    private RectTransform _promptBar;
    private TextMeshProUGUI _promptText;
    private string _promptKey = "";
    /// <summary>
    /// Static, so hidden hints stay hidden for the whole game session across page instances.
    /// </summary>
    private static bool _promptsHidden;
    private GameObject _promptSelected;
    private bool _promptShown, _promptLayer, _promptModal, _promptRecording;
    private PageTab _promptTab;
    private int _promptRevision = -1;

    // One footer line of controller hints.
    private void UpdatePromptBar(bool gamepad)
    {
        var show = gamepad && !_promptsHidden && _frame != null;
        if (show != _promptShown) { _promptShown = show; RefreshLayout(); }
        if (!show)
        {
            if (_promptBar != null) _promptBar.gameObject.SetActive(false);
            _promptKey = "";
            return;
        }
        if (_promptBar == null)
        {
            _promptBar = OverviewUi.Rect("GamepadPrompts", _frame);
            _promptText = OverviewUi.Text(_promptBar, "", 16f);
            OverviewUi.Fill(_promptText.rectTransform, 0f);
            _promptText.alignment = TextAlignmentOptions.MidlineRight;
            _promptText.richText = true;
            _promptText.color = OverviewUi.Ivory;
            _promptText.textWrappingMode = TextWrappingModes.NoWrap;
            _promptText.overflowMode = TextOverflowModes.Ellipsis;
            _promptText.raycastTarget = false;
            _promptText.parseCtrlCharacters = false;
        }
        _promptBar.gameObject.SetActive(true);
        OverviewUi.Place(_promptBar, 20f, _frame.rect.height - 30f, _frame.rect.width - 40f, 26f);
        _promptBar.SetAsLastSibling();

        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        var layer = GamepadIntent.Layer;
        var modal = OverviewUi.HasModal || OverviewGroupEditor.AnyOpen;
        var recording = IsRecording;
        if (_promptKey.Length > 0 && selected == _promptSelected && layer == _promptLayer && modal == _promptModal
            && recording == _promptRecording && _tab == _promptTab && _promptRevision == Loc.TranslationRevision) return;
        _promptSelected = selected; _promptLayer = layer; _promptModal = modal;
        _promptRecording = recording; _promptTab = _tab; _promptRevision = Loc.TranslationRevision;
        var key = PromptKey();
        if (key == _promptKey) return;
        _promptKey = key;
        _promptText.text = PromptText(key);
    }

    /// <summary>
    /// The key joins mode, selected-control role, layer state, translation revision and pad name
    /// with "|". For example, a selected toggle on the Mods tab gives "Mods|toggle|False|…", so any
    /// change in one of these produces a new text.
    /// </summary>
    private string PromptKey()
    {
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        var mode = IsRecording ? "recording" : (OverviewUi.HasModal || OverviewGroupEditor.AnyOpen ? "modal" : _tab.ToString());
        var role = selected == null ? ""
            : selected.GetComponent<TMP_InputField>() != null ? "input"
            : selected.GetComponent<Toggle>() != null ? "toggle"
            : selected.GetComponent<OverviewGamepadSubmit>() != null ? "name" : "button";
        return mode + "|" + role + "|" + GamepadIntent.Layer + "|" + Loc.TranslationRevision + "|" + Gamepad.current?.displayName;
    }

    /// <summary>
    /// Recording shows only the finish hint. With the page layer held on a tab, it lists the
    /// trigger chords, with the group items only on Mods. Otherwise it shows confirm, back, toolbar
    /// and fold hints, with the confirm word chosen by the selected control's role.
    /// </summary>
    private string PromptText(string key)
    {
        var items = new List<string>();
        var parts = key.Split('|');
        void Add(string control, string label) => items.Add(Glyph(control) + " " + label);
        if (parts[0] == "recording")
        {
            Add("buttonEast", Loc.T("Hold 1 s to finish recording", "长按 1 秒结束录制", "長按 1 秒結束錄製"));
            return string.Join("　　", items);
        }
        var mods = parts[0] == PageTab.Mods.ToString();
        var tabbed = mods || parts[0] == PageTab.Hotkeys.ToString();
        if (parts[2] == "True" && tabbed)
        {
            // Shoulder chord separates page-level input from the active tab's own second layer.
            var chord = Glyph("rightTrigger") + "+";
            items.Add(chord + Glyph("leftShoulder") + Glyph("rightShoulder") + " " + Loc.T("Choose tab (A to open)", "选择页签（A 切换）", "選擇頁籤（A 切換）"));
            if (mods) items.Add(chord + Glyph("dpad") + " " + Loc.T("Previous / next group", "上 / 下一个分组", "上 / 下一個分組"));
            items.Add(chord + Glyph("left") + Glyph("right") + " " + Loc.T("Page", "翻页", "翻頁"));
            if (mods) items.Add(chord + Glyph("buttonNorth") + " " + Loc.T("Group menu", "分组菜单", "分組選單"));
            items.Add(chord + Glyph("leftStickPress") + " " + (mods ? Loc.T("Fold / unfold all groups", "折叠 / 展开全部分组", "摺疊 / 展開全部分組") : Loc.T("Expand / collapse all", "全部展开 / 收起", "全部展開 / 收起")));
            return string.Join("　　", items);
        }
        var confirm = parts[1] == "input" ? Loc.T("Type", "输入", "輸入")
            : parts[1] == "toggle" ? Loc.T("Tick", "勾选", "勾選")
            : parts[1] == "name" ? Loc.T("Menu", "菜单", "選單")
            : Loc.T("Select", "确认", "確認");
        Add("buttonSouth", confirm);
        if (tabbed) Add("buttonNorth", Loc.T("More", "更多", "更多"));
        Add("buttonEast", tabbed ? Loc.T("Back (twice quickly to leave)", "返回（快速按两次离开）", "返回（快速按兩次離開）") : Loc.T("Back", "返回", "返回"));
        if (tabbed) items.Add(Glyph("leftShoulder") + Glyph("rightShoulder") + " " + Loc.T("Toolbar", "工具栏", "工具列"));
        if (tabbed) Add("rightTrigger", Loc.T("Hold for more", "按住看更多", "按住看更多"));
        if (tabbed) Add("leftStickPress", mods ? Loc.T("Fold group", "折叠分组", "摺疊分組") : Loc.T("Fold mod", "收起 / 展开模组", "收起 / 展開模組"));
        Add("select", Loc.T("Hide these hints", "隐藏按键提示", "隱藏按鍵提示"));
        return string.Join("　　", items);
    }

    // Sprite glyph when the pad has one, bold text otherwise.
    private string Glyph(string control)
    {
        // "dpad" has no glyph of its own and is shown as the up and down glyphs together.
        if (control == "dpad") return Glyph("up") + Glyph("down");
        var glyph = GamepadIntent.Glyph(control, out var asset);
        // Using a sprite glyph also switches the hint text to that glyph's sprite asset.
        if (asset != null && _promptText != null) { _promptText.spriteAsset = asset; return glyph; }
        return "<b>" + glyph + "</b>";
    }

    /// <summary>
    /// A null or unparseable colour string falls back to the overview blue.
    /// </summary>
    private static Color Parse(string hex) => ColorUtility.TryParseHtmlString(hex ?? "", out var color) ? color : OverviewUi.Blue;

    private static string T(string en, string zh, string tw) => Loc.T(en, zh, tw);
    private Button _more;
    private RectTransform _toolbarPopup;
    private GameObject _activeToolHintTarget;
    private Func<string> _activeToolHintText;
    private readonly List<TextMeshProUGUI> _toolSeparators = new List<TextMeshProUGUI>();
    /// <summary>
    /// One toolbar entry per layout pass. Group clusters tools under a header in the More menu,
    /// Width is the measured button width, and Order is passed to ToolbarLayout as the collapse
    /// order.
    /// </summary>
    private sealed class ToolbarTool
    {
        internal string Id = "";
        internal string Label = "";
        internal int Group;
        internal string GroupName = "";
        internal float Width;
        internal int Order;
        internal Button Button;
        internal UiActionRole Role;
        internal bool Checked;
        internal string Reason = "";
    }

    private readonly List<ToolbarTool> _toolbarTools = new List<ToolbarTool>();
    private readonly HashSet<string> _hiddenTools = new HashSet<string>();
    private string _toolbarLayoutKey = "";

    private void ClearToolHint()
    {
        _activeToolHintTarget = null; _activeToolHintText = null;
        _list?.HideExternalHint();
    }

    private void RefreshActiveToolHint()
    {
        if (_activeToolHintText == null) return;
        if (_activeToolHintTarget == null || !_activeToolHintTarget.activeInHierarchy)
        {
            ClearToolHint(); _list?.HideExternalHint(); return;
        }
        _list?.RefreshExternalHint(_activeToolHintTarget, _activeToolHintText);
    }

    /// <summary>
    /// Re-measures each tool with its current label, lets ToolbarLayout.Arrange split them into
    /// visible slots and hidden ids, then places buttons, More, Logs and separators. Afterwards it
    /// rewires explicit gamepad navigation across the toolbar.
    /// </summary>
    private void LayoutToolbar(float width)
    {
        void Tool(string id, Button button, string label, int group, string groupName, int order, float minimum, UiActionRole role, bool shown = true, bool check = false)
        {
            button.gameObject.SetActive(shown);
            if (!shown) return;
            var text = button.GetComponentInChildren<TextMeshProUGUI>(true);
            // The edit and theme buttons are icons, so their text is never replaced.
            if (text != null && id != "edit" && id != "theme") text.text = label;
            // Must be measured after restoring the real label.
            var buttonWidth = Mathf.Max(minimum, id == "edit" || id == "theme" || text == null ? minimum : text.GetPreferredValues(label).x + 24f);
            UiActionStyle.Set(button, role);
            _toolbarTools.Add(new ToolbarTool
            { Id = id, Button = button, Label = label, Group = group, GroupName = groupName,
                Width = buttonWidth, Order = order, Role = role, Checked = check });
        }
        // When the width, tab, edit mode, language or hide setting changes, an open More popup is
        // closed, since its hidden tools may no longer match.
        var layoutKey = width + ":" + _tab + ":" + _author + ":" + _languageRevision + ":" + _repo.State.hideDisabled;
        if (layoutKey != _toolbarLayoutKey && _toolbarPopup != null && _toolbarPopup.gameObject.activeInHierarchy) OverviewUi.CloseModal();
        _toolbarLayoutKey = layoutKey;
        var usable = Mathf.Max(0f, width - 40f);
        _toolbarTools.Clear();
        var display = T("Display", "显示筛选", "顯示篩選");
        var editing = T("Editing", "编辑工具", "編輯工具");
        var preferences = T("Preferences", "偏好", "偏好");
        var tabList = _tab == PageTab.Mods;
        // Hide disabled and edit mode are shown only on the Mods tab and appear checked while
        // their setting is on.
        Tool("hide", _hide, T("Hide disabled", "隐藏已停用", "隱藏已停用"),
            1, display, 5, 112f, _repo.State.hideDisabled ? UiActionRole.Edit : UiActionRole.Neutral, tabList, _repo.State.hideDisabled);
        Tool("refresh", _refresh, T("Refresh", "刷新", "重新整理"), 1, display, 2, 76f, UiActionRole.Neutral);
        Tool("edit", _edit, T("Edit mode", "编辑模式", "編輯模式"), 3, editing, 6, 32f,
            _author ? UiActionRole.Edit : UiActionRole.Neutral, tabList, _author);
        // int.MaxValue − 1 gives group management the largest collapse order of all the tools
        // here.
        Tool("groups", _groups, Loc.T("Group management", "分组管理", "分組管理"), 3, editing, int.MaxValue - 1, 105f, UiActionRole.Edit);
        Tool("language", _language, T("Language", "语言", "語言"), 4, preferences, 4, 76f, UiActionRole.Edit);
        Tool("theme", _theme, Loc.T("Colour theme", "配色主题", "配色主題"), 4, preferences, 3, 32f, UiActionRole.Neutral);

        var moreText = _more.GetComponentInChildren<TextMeshProUGUI>(true);
        moreText.text = T("More", "更多", "更多") + " " + OverviewUi.Caret;
        var moreWidth = Mathf.Max(76f, moreText.GetPreferredValues(moreText.text).x + 24f);
        var helpText = _logs.GetComponentInChildren<TextMeshProUGUI>(true);
        helpText.text = Loc.T("Logs", "日志", "日誌");
        var helpWidth = Mathf.Max(70f, helpText.GetPreferredValues(helpText.text).x + 24f);
        UiActionStyle.Set(_logs, UiActionRole.Overview, false);
        var plan = ToolbarLayout.Arrange(usable, helpWidth, moreWidth, _toolbarTools.Select(
            t => new ToolbarLayout.Item { Id = t.Id, Group = t.Group, Width = t.Width, CollapseOrder = t.Order }).ToList());
        var selected = EventSystem.current?.currentSelectedGameObject;
        // Remembers whether focus sits on a tool that is about to be hidden, so focus can be moved
        // to a control that stays visible.
        var focusedHidden = selected != null && _toolbarTools.Any(i => plan.Hidden.Contains(i.Id) && (selected == i.Button.gameObject || selected.transform.IsChildOf(i.Button.transform)));
        _hiddenTools.Clear(); _hiddenTools.UnionWith(plan.Hidden);
        foreach (var item in _toolbarTools)
        {
            var visible = plan.Visible.TryGetValue(item.Id, out var slot);
            item.Button.gameObject.SetActive(visible);
            if (visible) OverviewUi.Place(item.Button.transform as RectTransform, slot.left, 0, slot.width, 34);
        }
        _more.gameObject.SetActive(plan.Hidden.Count > 0);
        if (_more.gameObject.activeSelf) OverviewUi.Place(_more.transform as RectTransform, plan.MoreX, 0f, moreWidth, 34f);
        OverviewUi.Place(_logs.transform as RectTransform, plan.HelpX, 0f, helpWidth, 34f);
        // Plain text separators fill the separator slots of the plan.
        for (var i = 0; i < plan.Separators.Count; i++)
        {
            // Separator labels are pooled: new ones are created only when the plan needs more than
            // exist, and leftovers are deactivated below.
            if (i == _toolSeparators.Count)
            {
                var separator = OverviewUi.Text(_controls, "|", 22);
                separator.color = ModConfigLook.Surface(new Color(.72f, .68f, .56f, .48f));
                separator.alignment = TextAlignmentOptions.Midline;
                _toolSeparators.Add(separator);
            }
            var text = _toolSeparators[i];
            text.gameObject.SetActive(true);
            OverviewUi.PlaceClipped(text, plan.Separators[i], 0, 8f, 34f);
        }
        for (var i = plan.Separators.Count; i < _toolSeparators.Count; i++) _toolSeparators[i].gameObject.SetActive(false);
        _edit.GetComponentInChildren<OverviewIconGraphic>(true).color = OverviewUi.Ivory;
        UiActionStyle.Select(_hide, _repo.State.hideDisabled); // persisted preference, not a hover candidate
        // Neighbours are arranged by position, not by each button's allocated width.
        var tools = _controls.GetComponentsInChildren<Selectable>(false).Where(s => s.IsActive() && s.IsInteractable()).OrderBy(s => s.transform.position.x).ToList();
        var lists = _body.GetComponentsInChildren<Selectable>(false).Where(s => s.IsActive() && s.IsInteractable()).ToList();
        var tabs = new[] { _back, _listTab.GetComponent<Button>(), _hotkeyTab.GetComponent<Button>(), _settingsTab.GetComponent<Button>() }.Where(s => s.IsActive() && s.IsInteractable()).ToList();
        for (var i = 0; i < tools.Count; i++)
        {
            var control = tools[i];
            var tab = tabs.OrderBy(s => Mathf.Abs(s.transform.position.x - control.transform.position.x)).FirstOrDefault();
            var down = lists.OrderByDescending(s => s.transform.position.y).ThenBy(s => Mathf.Abs(s.transform.position.x - control.transform.position.x)).FirstOrDefault();
            control.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = tools[(i + tools.Count - 1) % tools.Count], selectOnRight = tools[(i + 1) % tools.Count], selectOnUp = tab, selectOnDown = down };
            GamepadSupport.MarkSelectable(control.gameObject, null, control.transform as RectTransform, true);
        }
        // When the focused tool was hidden or became inactive, focus moves to More if it is
        // visible, otherwise to Refresh.
        if (focusedHidden || (selected != null && selected.transform.IsChildOf(_controls) && !selected.activeInHierarchy))
            EventSystem.current?.SetSelectedGameObject(_more.gameObject.activeSelf ? _more.gameObject : _refresh.gameObject);
        RefreshActiveToolHint();
    }

    private System.Collections.Generic.List<Selectable> ToolbarStops() => _controls
        .GetComponentsInChildren<Selectable>(false).Where(s => s.IsActive() && s.IsInteractable())
        .OrderBy(s => s.transform.position.x).ToList();
    /// <summary>
    /// Dropdowns for a tool that is folded into More open from the More button instead.
    /// </summary>
    private RectTransform ToolAnchor(Button button) => (RectTransform)(button.gameObject.activeInHierarchy ? button.transform : _more.transform);
    /// <summary>
    /// Lists only hidden tools, under one header per group. Each entry invokes the real button's
    /// onClick and checks its interactable state when chosen, so the menu acts like the button.
    /// </summary>
    private void ShowToolbarMore()
    {
        var entries = new List<UiMenuEntry>();
        foreach (var group in _toolbarTools.Where(t => _hiddenTools.Contains(t.Id)).GroupBy(t => t.Group))
        {
            entries.Add(new UiMenuEntry { Header = true, Label = group.First().GroupName });
            foreach (var tool in group)
                entries.Add(new UiMenuEntry { Label = tool.Label, Role = tool.Role,
                    Enabled = tool.Button.interactable, Checked = tool.Checked, DisabledReason = tool.Reason,
                    CanInvoke = () => tool.Button.interactable, Invoke = () => tool.Button.onClick.Invoke() });
        }
        _toolbarPopup = OverviewUi.Dropdown((RectTransform)_more.transform, T("More", "更多", "更多"), entries, 390);
    }
}
