/*
 * Drives the list's pointer drag feedback, the per-mod actions (edit, homepage, folder, version,
 * group moves), teardown, the footer hint and gamepad focus. While a drag is in progress,
 * MoveDragFeedback places the ghost and the drop line and scrolls near the edges. MoveSelected
 * then writes new group ids and orders, saves, and queues a Render. GamepadTick runs once per
 * frame. It restores focus through RecoverFocus, scrolls with the right stick, and sends button
 * presses to group or row menus. The shared state is the _selected id set, _virtualRows, and the
 * remembered (key, column) focus in _lastGamepadFocus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace ModConfigEnhance.Overview {
internal sealed partial class OverviewListView : IDisposable {
    /// <summary>
    /// Does nothing unless author mode is on and a mod or group is being dragged. The ghost is
    /// placed in root coordinates measured from the top left, 15 units right of and 18 below the
    /// pointer. It is clamped so the 300×40 box stays inside the root. For example, a pointer 100
    /// units from the left edge puts the ghost at x = 115.
    /// </summary>
    private void MoveDragFeedback(PointerEventData data) {
        if (!_authorMode || _dragged == null && _draggedGroup == null) return;
        var cam = EventCamera;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, data.position, cam, out var local))
            OverviewUi.Place(_dragGhost, Mathf.Clamp(local.x - _root.rect.xMin + 15f, 0, Mathf.Max(0, Width - 300f)), Mathf.Clamp(_root.rect.yMax - local.y + 18f, 0, Mathf.Max(0, _root.rect.height - 40f)), 300f, 40f);
        // Both markers are hidden first so that a frame with the pointer over no drop area shows
        // nothing; the branches below turn back on only what applies.
        _dropLine.gameObject.SetActive(false);
        _dropHighlight.gameObject.SetActive(false);
        if (_draggedGroup != null) {
            GroupDragFeedback(data, cam);
        } else foreach (var area in _dropAreas) {
            if (!area.Key.gameObject.activeInHierarchy || !RectTransformUtility.RectangleContainsScreenPoint(area.Key, data.position, cam)) continue;
            if (area.Value.Before != null && _selected.Contains(area.Value.Before.Id)) break;
            // Drop-area y positions run negative going down, so negating one gives the distance
            // from the top of the content, which is where the line is drawn.
            var targetY = -area.Key.anchoredPosition.y;
            OverviewUi.Place(_dropLine, 4, targetY, Mathf.Max(30f, _viewport.rect.width - 8f), 3f);
            // Moved to the end of the sibling list so the line draws on top of the row views.
            _dropLine.SetAsLastSibling();
            _dropLine.gameObject.SetActive(true);
            break;
        }
        // Auto-scroll: a pointer within 25 units of the viewport's top or bottom edge moves the
        // normalized position by 0.018 per call, clamped to 0..1, and higher values mean nearer
        // the top. Rows are re-virtualized whenever the point maps, so rows revealed by the scroll
        // get views.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewport, data.position, cam, out var viewportPoint)) {
            if (viewportPoint.y > _viewport.rect.yMax - 25f)
                _scroll.verticalNormalizedPosition = Mathf.Clamp01(_scroll.verticalNormalizedPosition + 0.018f);
            else if (viewportPoint.y < _viewport.rect.yMin + 25f)
                _scroll.verticalNormalizedPosition = Mathf.Clamp01(_scroll.verticalNormalizedPosition - 0.018f);
            RefreshVirtualRows();
        }
    }
    /// <summary>
    /// _warmAfter is set a quarter second ahead on the unscaled clock, which keeps running when the
    /// game's time scale is zero.
    /// </summary>
    private void EndDragFeedback() { _warmAfter = Time.unscaledTime + 0.25f; _dragged = null; _dragGhost.gameObject.SetActive(false); _dropLine.gameObject.SetActive(false); _dropHighlight.gameObject.SetActive(false); }
    private void RefreshSelectionColors() {
        foreach (Transform child in _content) {
            // Mod rows are named "Mod_" followed by the mod id, so the id is everything after the
            // four-character prefix.
            if (!child.name.StartsWith("Mod_", StringComparison.Ordinal)) continue;
            var id=child.name.Substring(4); var image=child.GetComponent<Image>();
            if(image!=null) image.color=_selected.Contains(id) ? ModConfigLook.Surface(new Color(0.18f,0.34f,0.43f,0.72f)) : ModConfigLook.Surface(new Color(0.1f,0.11f,0.13f,0.4f));
        }
    }
    /// <summary>
    /// Returns the selected mods in _mods order. When nothing is selected and a fallback is given,
    /// it returns a one-item list holding that fallback. Otherwise the list can be empty.
    /// </summary>
    private List<OverviewMod> Selected(OverviewMod fallback=null)=> _mods.Where(m=>_selected.Contains(m.Id)).ToList() is var v && v.Count==0 && fallback!=null ? new List<OverviewMod>{fallback} : v;
    private void EditName(OverviewMod mod){ HideAllHints(); OverviewModInfoDialog.EditName(mod,_status,AfterInfoEdited); }
    private void EditDescription(OverviewMod mod){ HideAllHints(); OverviewModInfoDialog.EditDescription(mod,_status,AfterInfoEdited); }
    /// <summary>
    /// Clears the cached related-mod data before Render so it is rebuilt from the edited name or
    /// description.
    /// </summary>
    private void AfterInfoEdited(){ _relatedMods=null; Render(); _headersChanged(); }
    private static Uri HomeUri(OverviewMod mod) {
        Uri uri;
        // A null HomeUrl becomes "", which fails TryCreate. Only absolute http or https addresses
        // are accepted; anything else yields null.
        return Uri.TryCreate(mod.HomeUrl ?? "", UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri : null;
    }
    private void Home(OverviewMod mod) {
        var uri = HomeUri(mod);
        if (uri == null) { _status(T("This mod does not declare a homepage.", "该模组没有声明主页。", "該模組沒有宣告主頁。")); return; }
        Application.OpenURL(uri.AbsoluteUri);
        _status(T("Opened: ", "已打开：", "已打開：") + uri.AbsoluteUri);
    }
    // The mod's own folder: the recorded PackageRoot is used first; the folder of the loaded file is the fallback.
    internal static string ModFolder(OverviewMod mod) {
        // An existing PackageRoot wins. Otherwise the directory of Location is used, so
        // ".../plugins/X/X.dll" gives ".../plugins/X". Any exception from the path calls yields
        // null, like a missing folder.
        try {
            if (!string.IsNullOrEmpty(mod.PackageRoot) && Directory.Exists(mod.PackageRoot)) return mod.PackageRoot;
            var file = string.IsNullOrEmpty(mod.Location) ? null : Path.GetDirectoryName(mod.Location);
            return file != null && Directory.Exists(file) ? file : null;
        } catch { return null; }
    }
    private void OpenFolder(string path)=>OpenFolder(path,_status);
    internal static void OpenFolder(string path,Action<string> status) {
        try {
            if (!Directory.Exists(path)) { status(T("Folder not found: ", "文件夹不存在：", "文件夾不存在：") + path); return; }
            // The local path is turned into a file URI before OpenURL. A path the Uri constructor
            // rejects ends up in the catch and is reported through status.
            Application.OpenURL(new Uri(path).AbsoluteUri);
            status(T("Opened: ", "已打开：", "已打開：") + path);
        } catch (Exception ex) { status(T("Could not open the folder: ", "无法打开文件夹：", "無法打開文件夾：") + ex.Message); }
    }
    private void OpenEnhanceHomepage(){
        // Finds this mod by GUID, ignoring case. It prefers the catalogue store page, then the
        // mod's declared http(s) homepage, then the fixed address. When the mod isn't found, page
        // is "" and the chain falls through.
        var enhance=_mods.FirstOrDefault(mod=>string.Equals(mod.Guid,"com.ixlavik.modconfigenhance",StringComparison.OrdinalIgnoreCase));
        var page = enhance != null ? OverviewCatalogue.StorePageUrl(enhance.PackageNamespace, enhance.PackageName) : "";
        var url = page.Length > 0 ? page
            : enhance != null && HomeUri(enhance) != null ? HomeUri(enhance).AbsoluteUri
            : "https://modconfigenhance.example/";
        Application.OpenURL(url); _status(T("Opened: ", "已打开：", "已打開：") + url);
    }
    private void ShowVersion(OverviewMod mod) {
        HideAllHints();
        // The caption joins the display name and DisplayVersion; the body comes from
        // UpdateVersionHint.
        OverviewUi.ShowText(OverviewLanguageBridge.GetDisplayName(mod) + " · " + UpdateVersionCaption(mod),
            UpdateVersionHint(mod));
    }
    // The detailed version text shown when the version shortcut is clicked.
    private static string UpdateVersionHint(OverviewMod mod) {
        // An empty package or plugin version shows as "Unknown version". The prepared-copy and
        // stale-manifest lines are added only when present. Their leading "\n" combined with the
        // join's "\n" leaves a blank line before each section.
        var lines = new List<string> { Loc.F("Installed package: {0}\nPlugin version: {1}", "已安装包版本：{0}\n插件版本：{1}", "已安裝套件版本：{0}\n外掛版本：{1}",
            mod.PackageVersion.Length > 0 ? mod.PackageVersion : Loc.T("Unknown version", "版本未知", "版本未知"),
            mod.PluginVersion.Length > 0 ? mod.PluginVersion : Loc.T("Unknown version", "版本未知", "版本未知")) };
        if (mod.PreparedVersion.Length > 0) lines.Add(Loc.F("\nA newer copy is waiting in the same folder: {0}. It loads after the game restarts.", "\n同一文件夹里有更新的副本：{0}，重启游戏后加载。", "\n同一資料夾裡有更新的副本：{0}，重新啟動遊戲後載入。", mod.PreparedVersion));
        if (mod.StaleManifests.Count > 0) lines.Add("\n" + Loc.T("Old manifest.json copies (ignored for the version):", "旧说明文件残留（不参与版本判断）：", "舊說明檔案殘留（不參與版本判斷）：") + "\n" + string.Join("\n", mod.StaleManifests));
        return string.Join("\n", lines);
    }
    private static string UpdateVersionCaption(OverviewMod mod) => mod.DisplayVersion;
    /// <summary>
    /// The group-management event carries null from ManageGroups and the group from EditGroup; with
    /// no handler attached the null-conditional call does nothing.
    /// </summary>
    internal void ManageGroups() => GroupManagementRequested?.Invoke(null);
    internal void NewGroupIn(string parentId) => NewGroupRequested?.Invoke(parentId);
    internal void EditGroup(OverviewGroup group) => GroupManagementRequested?.Invoke(group);
    private void AssignGroup(OverviewMod mod){
        HideAllHints();
        // If the clicked mod isn't selected, the selection becomes just that mod and the range
        // anchor moves to its visible index. A click on an already selected mod moves the whole
        // selection.
        if(!_selected.Contains(mod.Id)){ _selected.Clear(); _selected.Add(mod.Id); _anchor=_visible.IndexOf(mod); RefreshSelectionColors(); }
        var options=new List<(string label,string value)>{(T("Ungrouped","未分组","未分組"),"")};
        // Each group is indented two spaces per level below the top and labelled with its full
        // path; a group at depth 3 gets four spaces.
        foreach(var group in Groups.Flat) options.Add((new string(' ',(Groups.Depth(group.id)-1)*2)+Groups.Path(group.id," › "),group.id));
        // A group id that Groups no longer contains preselects "Ungrouped" ("") instead.
        var current=Groups.Contains(mod.Rule.groupId??"") ? mod.Rule.groupId : "";
        OverviewUi.Choose(_selected.Count>1 ? Loc.F("Move {0} selected mods","移动所选的 {0} 个模组","移動所選的 {0} 個模組",_selected.Count) : Loc.T("Move to group","移动到分组","移動到分組"),options,current,
            value=>MoveSelected(value??"",null,true));
    }
    private void MoveSelected(string groupId,OverviewMod before,bool explicitAction=false){
        // Drop moves (not explicit) need author mode and an active drag.
        if(!explicitAction && (!_authorMode || _dragged==null)) return;
        var moving=Selected();
        // Dropping before a mod that is itself moving does nothing.
        if(moving.Count==0 || before!=null && moving.Contains(before)) return;
        // The target group's other mods are taken in their current order. The insert point is the
        // index of before, or the end when before is null or not in that group.
        var destination=_mods.Where(m=>m.Rule.groupId==groupId&&!moving.Contains(m)).OrderBy(m=>m.Rule.order).ToList();
        var index=before==null ? destination.Count : destination.IndexOf(before); if(index<0) index=destination.Count;
        // Moving mods keep their on-screen order. Afterwards every mod in the target group gets
        // that group id and a fresh order from 0. For example, A,B,C with X dropped before B
        // becomes A0,X1,B2,C3.
        destination.InsertRange(index,moving.OrderBy(m=>_visible.IndexOf(m)));
        for(var i=0;i<destination.Count;i++){ destination[i].Rule.groupId=groupId; destination[i].Rule.order=i; }
        // Render is queued on the pump, not run inline; the status message appears only when Save
        // reports success.
        var saved=Save(); _dragged=null; _pump.Enqueue(Render); if(saved) _status(T("Groups and display order saved.", "已保存模组分组和显示顺序。", "已保存模組分組和顯示順序。"));
    }
    public void Dispose() {
        // Calling it again does nothing. Hints, parked rows and virtual rows are cleaned up before
        // the flag is set. The pump's Tick is cleared so the pump stops calling this view, and the
        // root object is destroyed last.
        if (_disposed) return;
        HideAllHints();
        _componentProtectionRefresh.Clear();
        DestroyParkedRows();
        ResetVirtualRows();
        _disposed = true; _pump.Tick = null; _dependencyHints.Dispose();
        UnityEngine.Object.Destroy(_root.gameObject);
    }
    private void RefreshEnablementRows(){
        // The dependency display is invalidated first so each realized mod row's enablement
        // binding refreshes against current data.
        _dependencyHints.InvalidateDisplay();
        foreach(var row in _virtualRows) if(row.Mod!=null&&row.View!=null){var binding=row.View.GetComponent<OverviewEnablementBinding>(); if(binding!=null) binding.Refresh();}
    }
    private void BuildEnablementStatus(Toggle checkbox,OverviewMod mod){
        var tint=ModEnablementPresentation.Tint(mod);
        // Every Toggle state colour is set to white so Unity's state tint leaves the enablement
        // tint on the target graphic unchanged.
        var colours=checkbox.colors;colours.normalColor=colours.highlightedColor=colours.selectedColor=colours.pressedColor=colours.disabledColor=Color.white;checkbox.colors=colours;
        var border=checkbox.gameObject.AddComponent<EnablementBorderTint>();border.Target=checkbox.targetGraphic;border.Color=tint;
        if(checkbox.targetGraphic!=null)checkbox.targetGraphic.color=tint;
        // The detail is passed as a function, so the hint text is built from the mod when it is
        // read, not when the row is built.
        AddHint(checkbox.gameObject,()=>ModEnablementPresentation.Detail(mod));
    }
    // Hint text helpers.
    internal static string SingleLine(string text) { return text.Replace("\r\n", " · ").Replace("\r", " · ").Replace("\n", " · ").Replace('\u2028', ' ').Replace('\u2029', ' '); }
    private static string FooterHintText => Loc.T("Turn on the pencil, then press and drag a row to reorder. Double-click a name or description to edit it.", "打开铅笔后，按住拖动可排序；双击名称或说明可编辑", "開啟鉛筆後，按住拖曳可排序；雙擊名稱或說明可編輯");
    // Show the hint strip only without a gamepad, once the list is built and there is room below the mod list.
    private void UpdateFooterHint() {
        const float minGap = 50f;
        // This is the empty space left under the list. With a viewport of 600 and content of 520,
        // overflow is 80, which passes the 50-unit minimum.
        var overflow = _viewport.rect.height - _content.rect.height;
        var show = !GamepadSupport.IsGamepad && !_building && _virtualRows.Count > 0 && overflow >= minGap;
        if (!show) {
            if (_footerHint != null && _footerHint.gameObject.activeSelf) _footerHint.gameObject.SetActive(false);
            return;
        }
        // Built once on first need. It is anchored to the bottom of the viewport across its full
        // width, inset 20 on each side by the -40 size delta. It does not catch raycasts, so
        // clicks pass through, and it uses the muted colour at 60% alpha. The language is recorded
        // so later checks can detect a switch.
        if (_footerHint == null) {
            _footerHint = OverviewUi.Text(_viewport, FooterHintText, 16f);
            _footerHintLanguage = Loc.UiLanguage;
            var hintRect = _footerHint.rectTransform;
            hintRect.anchorMin = new Vector2(0, 0);
            hintRect.anchorMax = new Vector2(1, 0);
            hintRect.pivot = new Vector2(0.5f, 0);
            hintRect.anchoredPosition = new Vector2(0, FooterHintBottom);
            hintRect.sizeDelta = new Vector2(-40f, FooterHintHeight);
            _footerHint.alignment = TextAlignmentOptions.Midline;
            _footerHint.overflowMode = TextOverflowModes.Ellipsis;
            _footerHint.raycastTarget = false;
            var hintColor = OverviewUi.Muted;
            hintColor.a = 0.6f;
            _footerHint.color = hintColor;
            _footerHint.name = "FooterHint";
        } else if (_footerHintLanguage != Loc.UiLanguage) {
            // The UI language flips after the overview was built; refresh the hint text in place.
            _footerHintLanguage = Loc.UiLanguage;
            _footerHint.text = FooterHintText;
        }
        // The active state is changed only when it differs.
        if (!_footerHint.gameObject.activeSelf) _footerHint.gameObject.SetActive(true);
    }
    private void GamepadTick() {
        // Further calls in the same frame return at once, so a press is handled a single time.
        if (_gamepadFrame == Time.frameCount) return; _gamepadFrame = Time.frameCount;
        var gamepadSelection = _root.gameObject;
        // While a modal, the group editor or typing is active, or the view is disposed, the
        // navigation hold is released and nothing else runs. The chip card is hidden only when the
        // input is no longer a gamepad.
        if (!GamepadSupport.IsGamepad || OverviewUi.HasModal || OverviewGroupEditor.AnyOpen || _disposed || TypingGuard.Active) {
            GamepadIntent.Release(gamepadSelection);
            if (!GamepadSupport.IsGamepad) HideChipCard();
            return;
        }
        GamepadIntent.HoldNavigation(gamepadSelection, GamepadIntent.WantsHold);
        var pad = Gamepad.current; if (pad == null) return;
        RecoverFocus();
        // Right stick scrolls even when no UI element is focused.
        var rightY = GamepadIntent.ScrollY; if (Mathf.Abs(rightY) > 0) { _scroll.StopMovement(); var position = _content.anchoredPosition; var speed = GamepadIntent.ScrollSpeed(650f); position.y = Mathf.Clamp(position.y - rightY * speed * Time.unscaledDeltaTime, 0, Mathf.Max(0, _content.rect.height - _viewport.rect.height)); _content.anchoredPosition = position; RefreshVirtualRows(); }
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        var selectedRow = selected != null ? RowOf(selected) : null;
        // In the layer mode: a left stick click folds all, up and down jump between group headers,
        // left and right page, and North opens the group menu for non-component rows. The early
        // return keeps the normal actions from also firing this frame.
        if (GamepadIntent.Layer) {
            if (pad.leftStickButton.wasPressedThisFrame) { FoldAllGuarded(); return; }
            switch (GamepadIntent.PressedDirection()) {
                case MoveDirection.Up: JumpGroup(selectedRow, -1); break;
                case MoveDirection.Down: JumpGroup(selectedRow, 1); break;
                case MoveDirection.Left: PageBy(selectedRow, -1); break;
                case MoveDirection.Right: PageBy(selectedRow, 1); break;
            }
            if (pad.buttonNorth.wasPressedThisFrame && selectedRow != null && !IsComponentRow(selectedRow)) GroupMenuFor(selectedRow, selected);
            return;
        }
        // Mod/Group actions and folding are only active while a row itself is selected.
        if (pad.buttonNorth.wasPressedThisFrame && selectedRow != null && selected != null) {
            // Mod rows open their row menu anchored on the focused control; rows whose key starts
            // with "group:" open the group menu.
            if (selectedRow.Mod != null) ShowGamepadRowMenu(selectedRow.Mod, (RectTransform)selected.transform);
            else if (selectedRow.Key.StartsWith("group:", StringComparison.Ordinal)) GroupMenuFor(selectedRow, selected);
        }
        if (pad.leftStickButton.wasPressedThisFrame && selectedRow != null) FoldGroupOf(selectedRow);
        // A right stick click jumps focus to the search field, but only while the field is shown.
        if (pad.rightStickButton.wasPressedThisFrame && _overviewSearch != null && _overviewSearch.gameObject.activeInHierarchy) EventSystem.current?.SetSelectedGameObject(_overviewSearch.gameObject);
    }
    private bool TryReturnFocusToView(VirtualRow row, Selectable source) {
        // Returns true, after moving focus to a visible row, only with gamepad input and a row
        // that has scrolled out of view.
        if (!GamepadSupport.IsGamepad || RowVisible(row)) return false;
        ReturnFocusToView(row, source.gameObject);
        return true;
    }
    private void RecoverFocus() {
        var eventSystem = EventSystem.current;
        if (eventSystem == null) return;
        var selected = eventSystem.currentSelectedGameObject;
        if (selected != null && selected.activeInHierarchy) {
            // The row key and column are recorded only when the selection changes to something
            // inside the content. Navigation group rows use the preferred column when one is set.
            if (selected != _lastRecoverSelection && selected.transform.IsChildOf(_content)) {
                var selectedRow = RowOf(selected);
                if (selectedRow != null && selectedRow.View != null)
                    _lastGamepadFocus = (selectedRow.Key,
                        IsNavigationGroup(selectedRow) && _preferredColumn.HasValue ? _preferredColumn.Value : ColumnOf(selectedRow.View, selected.GetComponent<Selectable>()));
            }
            _lastRecoverSelection = selected; return;
        }
        _lastRecoverSelection = null;
        // Only restore focus for a press that actually came from the gamepad, so normal mouse clicks elsewhere are not hijacked.
        if (!AnyGamepadPress()) return;
        var row = _lastGamepadFocus.HasValue ? _virtualRows.Find(r => r.Key == _lastGamepadFocus.Value.key) : null;
        if (row != null && RowVisible(row)) { FocusRow(row, _lastGamepadFocus.Value.column); return; }
        var top = _content.anchoredPosition.y;
        var fallback = _virtualRows.FirstOrDefault(r => r.Y + r.Height > top && r.Key.StartsWith("mod:", StringComparison.Ordinal))
            ?? _virtualRows.FirstOrDefault(r => r.Y + r.Height > top);
        if (fallback != null) FocusRow(fallback, fallback.Key.StartsWith("mod:", StringComparison.Ordinal) ? 1 : 0);
    }
    private static bool AnyGamepadPress() {
        var pad = Gamepad.current;
        // Counts the d-pad, South, North, or any direction GamepadIntent reports as pressed this
        // frame.
        return pad != null && (pad.dpad.up.wasPressedThisFrame || pad.dpad.down.wasPressedThisFrame ||
            pad.dpad.left.wasPressedThisFrame || pad.dpad.right.wasPressedThisFrame ||
            pad.buttonSouth.wasPressedThisFrame || pad.buttonNorth.wasPressedThisFrame ||
            GamepadIntent.PressedDirection() != MoveDirection.None);
    }
    // Controller action: hand focus back into the list at its last position.
    internal void FocusListForGamepad() {
        // Unlike RecoverFocus, this uses the remembered row even when it is scrolled out of view,
        // and its fallback considers only mod rows.
        if (!GamepadSupport.IsGamepad) return;
        var row = _lastGamepadFocus.HasValue ? _virtualRows.Find(r => r.Key == _lastGamepadFocus.Value.key) : null;
        if (row != null) { FocusRow(row, _lastGamepadFocus.Value.column); return; }
        var top = _content.anchoredPosition.y;
        var fallback = _virtualRows.FirstOrDefault(r => r.Y + r.Height > top && r.Key.StartsWith("mod:", StringComparison.Ordinal));
        if (fallback != null) FocusRow(fallback, 1);
    }
    private static Selectable[] RowControls(RectTransform view) {
        // Collects the row's active Selectables. Controls inside marker areas get navigation None,
        // so Unity's automatic navigation skips them, and are left out. The rest are sorted left
        // to right by their bottom-left world x, which defines the column order.
        var all = view.GetComponentsInChildren<Selectable>(false);
        var ordered = new List<Selectable>(all.Length);
        foreach (var control in all) {
            if (IsChipControl(control)) {
                if (control.navigation.mode != Navigation.Mode.None) {
                    var navigation = new Navigation(); navigation.mode = Navigation.Mode.None; control.navigation = navigation;
                }
                continue;
            }
            ordered.Add(control);
        }
        var corners = new Vector3[4];
        return ordered.Select(c => { ((RectTransform)c.transform).GetWorldCorners(corners); return (c, corners[0].x); })
            .OrderBy(p => p.x).Select(p => p.c).ToArray();
    }
    private static bool IsChipControl(Selectable control) {
        // Walks up the parent chain. A marker container name returns true. Reaching a row root
        // ("Mod_" or "Group_") returns false, so names above the row are never checked.
        for (var transform = control.transform; transform != null; transform = transform.parent) {
            if (transform.name == "StatusChip" || transform.name == "CompatibilityAdvice" ||
                transform.name == "NameMarkers" || transform.name == "ComponentUpdateMarkers") return true;
            if (transform.name.StartsWith("Mod_", StringComparison.Ordinal) || transform.name.StartsWith("Group_", StringComparison.Ordinal)) return false;
        }
        return false;
    }
    private static Selectable NearestCell(Selectable[] cells, RectTransform from) {
        // Picks the interactable, active cell whose centre x is closest to that of from. On equal
        // distance the earlier cell is kept, and the result is null when none qualify.
        var origin = from.TransformPoint(from.rect.center).x; Selectable best = null; var bestDistance = float.MaxValue;
        foreach (var cell in cells) {
            if (!cell.IsInteractable() || !cell.IsActive()) continue;
            var rect = (RectTransform)cell.transform;
            var distance = Mathf.Abs(rect.TransformPoint(rect.rect.center).x - origin);
            if (distance < bestDistance) { bestDistance = distance; best = cell; }
        }
        return best;
    }
    private VirtualRow RowOf(GameObject selected) {
        // IsChildOf is also true for the view itself, so a selected row root maps to its own row.
        foreach (var row in _virtualRows)
            if (row.View != null && selected.transform.IsChildOf(row.View)) return row;
        return null;
    }
    /// <summary>
    /// Content y grows downward from the scroll offset. With top 200 and a viewport height of 400,
    /// a row at Y 580 with height 40 counts as visible, while one at Y 150 with height 40 ends at
    /// 190 and does not.
    /// </summary>
    private bool RowVisible(VirtualRow row) { var top = _content.anchoredPosition.y; var bottom = top + _viewport.rect.height; return row.Y + row.Height > top && row.Y < bottom; }
    private void ReturnFocusToView(VirtualRow from, GameObject selected) {
        // The column is the preferred column if set. Otherwise it is the selected control's
        // column, or 1 when the source row has no view. Focus goes to the first realized row
        // without Layers that is not above the top and has a target in that column.
        var column = _preferredColumn ?? (from.View == null ? 1 : ColumnOf(from.View, selected.GetComponent<Selectable>()));
        var top = _content.anchoredPosition.y;
        foreach (var row in _virtualRows) {
            if (row.Y + row.Height <= top || row.View == null || row.Layers != null) continue;
            var target = ColumnTarget(row, column); if (target == null) continue;
            SelectColumn(target, column); return;
        }
    }
    private void JumpGroup(VirtualRow from,int step){
        // With no source row the walk starts just outside the list, before the first row when
        // going down and after the last when going up. It focuses column 0 of the first group or
        // infrastructure-group header met, or does nothing when there is none.
        var start=from==null?(step>0?-1:_virtualRows.Count):_virtualRows.IndexOf(from);
        for(int index=start+step;index>=0&&index<_virtualRows.Count;index+=step){var row=_virtualRows[index];if(row.Key.StartsWith("group:",StringComparison.Ordinal)||row.Key.StartsWith("infrastructure-group:",StringComparison.Ordinal)){FocusRow(row,0);return;}}
    }
}
}
