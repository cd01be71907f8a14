/*
 * Edits the group tree (delete, reparent and reorder by dragging headings), builds the mod
 * component section from a background scan, offers per-mod action menus, filters rows by a
 * debounced search or a related-mods set, and manages virtual rows, including parking built mod
 * rows for reuse. Each group edit takes a checkpoint, changes the repository state, saves,
 * invalidates the group tree, queues a render and reports status. If any of that throws, the
 * checkpoint is restored, and _headersChanged runs only after success. The component refresh tags
 * its work with a generation number and an inventory revision, so results from an older scan are
 * dropped. Parked rows are picked up again only inside RenderFold, which turns _reuseRows on for
 * one render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ModConfigEnhance.Mod;
using System.Collections;
using ModConfigEnhance.Updating;


namespace ModConfigEnhance.Overview
{
    internal sealed partial class OverviewListView : IDisposable
    {
        /// <summary>
        /// Asks for confirmation before deleting a group, and tells the user where its contents
        /// will go.
        /// </summary>
        private void ConfirmDeleteGroup(OverviewGroup group)
        {
            // Only direct children are counted, and only to decide whether the message mentions
            // subgroups.
            var subgroups = Groups.Children(group.id).Count;
            // An empty parent id means the group is top level, so its contents go to the ungrouped
            // section; otherwise the message shows the parent's full path.
            var up = Groups.Parent(group.id).Length == 0 ? T("Ungrouped", "未分组", "未分組") : Groups.Path(Groups.Parent(group.id), " › ");
            OverviewUi.ConfirmText(T("Delete group", "删除分组", "刪除分組") + " · " + group.name,
                T("Its mods", "它的模组", "它的模組") + (subgroups > 0 ? T(" and its subgroups", "和子分组", "和子分組") : "") +
                T(" move up to ", "会上移到「", "會上移到「") + up + T(".", "」。", "」。") + "\n" + T("No files are changed.", "不会改动任何文件。", "不會變更任何檔案。"),
                () =>
                {
                    // The checkpoint is a delegate that restores the state from before the edit;
                    // only the catch block calls it.
                    var checkpoint = GroupEditCheckpoint();
                    try
                    {
                        // Removal touches the groups, the mods' assignments and the collapsed set,
                        // so all three come from the repository state.
                        GroupTree.Remove(_repo.State.groups, _repo.State.mods, group.id, _repo.State.collapsedGroups);
                        // Each in-memory mod reloads its rule from the repository so it reflects
                        // the assignments after the removal.
                        foreach (var mod in _mods) mod.Rule = _repo.GetRule(mod.Guid);
                        _repo.Save();
                        InvalidateGroupTree();
                        _pump.Enqueue(Render);
                        _status(T("Group deleted; its contents moved up one level.", "分组已删除，内容已上移一层。", "分組已刪除，內容已上移一層。"));
                    }
                    catch (Exception error)
                    {
                        // Undoes the in-memory removal, so a failed save leaves the tree as it
                        // was.
                        checkpoint();
                        _status(T("Unable to save group: ", "分组保存失败：", "分組保存失敗：") + error.Message);
                        return;
                    }
                    // Runs outside the try block, so an exception here is not mistaken for a save
                    // failure and does not roll back a saved edit.
                    _headersChanged();
                }, UiActionRole.Danger, T("Delete", "删除", "刪除"));
        }

        // One edit which changes nesting only.
        private void AttachGroup(string childId, string parentId)
        {
            var checkpoint = GroupEditCheckpoint();
            try
            {
                // Attach reports failure through reason: "depth", "cycle", or any other value,
                // which is shown as group not found.
                if (!GroupTree.Attach(_repo.State.groups, childId, parentId, out var reason))
                {
                    _status(reason == "depth" ? T("Groups nest at most three levels; this move would go deeper.", "分组最多嵌套三层，这样移动会超过三层。", "分組最多巢狀三層，這樣移動會超過三層。") :
                        reason == "cycle" ? T("A group cannot go inside its own subgroup.", "分组不能放进它自己的子分组里。", "分組不能放進它自己的子分組裡。") : T("Group not found.", "找不到该分组。", "找不到該分組。"));
                    // Nothing was changed, so there is no save, no render and no header
                    // notification.
                    return;
                }
                _repo.Save();
                InvalidateGroupTree();
                _pump.Enqueue(Render);
                // An empty parentId means the group was moved to the top level.
                _status(parentId.Length == 0 ? T("Moved to the top level.", "已移到顶层。", "已移到頂層。") : T("Now a subgroup of ", "已挂到「", "已掛到「") + Groups.Path(parentId, " › ") + T(".", "」下。", "」下。"));
            }
            catch (Exception error)
            {
                checkpoint();
                _status(T("Unable to save group: ", "分组保存失败：", "分組保存失敗：") + error.Message);
                return;
            }
            _headersChanged();
        }

        private void BeginGroupDrag(OverviewGroup group)
        {
            // Group dragging is available only in author mode.
            if (!_authorMode) return;
            _draggedGroup = group;
            HideAllHints();
            // Clearing the last status ensures the first feedback message of this drag is posted
            // even if it matches the previous drag's last message.
            _groupDropStatus = "";
            _dragCaption.text = Groups.Path(group.id, " › ");
            _dragGhost.gameObject.SetActive(true);
            // Making the ghost the last sibling draws it above the rows.
            _dragGhost.SetAsLastSibling();
            _status(GroupDragIntro);
        }

        /// <summary>
        /// Shared by BeginGroupDrag and GroupDragFeedback; feedback falls back to this text when
        /// the pointer is not over a valid target.
        /// </summary>
        private string GroupDragIntro =>
            T("Drop on another group heading: top or bottom edge = before / after it (same level), middle = make it a subgroup.", "拖到另一个分组标题上松开：靠上缘 / 下缘 = 排到它前面 / 后面（同一层），中间 = 成为它的子分组。", "拖到另一個分組標題上放開：靠上緣 / 下緣 = 排到它前面 / 後面（同一層），中間 = 成為它的子分組。");

        private void EndGroupDrag()
        {
            _draggedGroup = null;
            _groupDropStatus = "";
            _dragGhost.gameObject.SetActive(false);
            _dropLine.gameObject.SetActive(false);
            _dropHighlight.gameObject.SetActive(false);
        }

        // Body centre is the reparent band; the top/bottom bands reorder.
        private static GroupSteps.DropZone ZoneOnHeader(RectTransform row, Vector2 screen, Camera camera)
        {
            // If the point cannot be mapped into the row, or the row has no height, the drop
            // counts as Inside.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(row, screen, camera, out var local) || row.rect.height <= 0) return GroupSteps.DropZone.Inside;
            // The fraction runs from 0 at the top edge to 1 at the bottom edge. For example, a
            // 36-high row with the pointer 9 below yMax gives 0.25, which GroupSteps.Zone turns
            // into a zone.
            return GroupSteps.Zone(Mathf.Clamp01((row.rect.yMax - local.y) / row.rect.height));
        }

        // The zone of the given group's header under the current pointer position.
        private GroupSteps.DropZone GroupDropZoneFor(string groupId)
        {
            foreach (var area in _dropAreas)
            {
                // Entries with a Before mod are mod rows, so only visible group header rows are
                // considered.
                if (area.Value.Before != null || area.Value.Id != groupId || area.Key == null || !area.Key.gameObject.activeInHierarchy) continue;
                return ZoneOnHeader(area.Key, PointerPosition, EventCamera);
            }
            // If no visible header for the group is found, the drop is treated as Inside.
            return GroupSteps.DropZone.Inside;
        }

        private void GroupDragFeedback(PointerEventData data, Camera camera)
        {
            var dragged = _draggedGroup;
            if (dragged == null) return;
            RectTransform target = null;
            var targetId = "";
            foreach (var area in _dropAreas)
            {
                // Only active header rows under the pointer count, and the first match wins.
                if (area.Value.Before != null || area.Key == null || !area.Key.gameObject.activeInHierarchy ||
                    !RectTransformUtility.RectangleContainsScreenPoint(area.Key, data.position, camera)) continue;
                target = area.Key; targetId = area.Value.Id;
                break;
            }
            var line = GroupDragIntro;
            // A pointer over the dragged group itself, or over an unknown id, leaves the intro
            // text.
            if (target != null && Groups.Contains(targetId) && targetId != dragged.id)
            {
                var zone = ZoneOnHeader(target, data.position, camera);
                var targetName = Groups.Get(targetId)?.name ?? "";
                // Dropping Inside makes the target the new parent. Dropping on an edge makes the
                // dragged group a sibling, so the target's parent is checked for depth and cycles.
                var referenceId = zone == GroupSteps.DropZone.Inside ? targetId : Groups.Parent(targetId);
                if (!Groups.CanAttach(dragged.id, referenceId, out var denied))
                {
                    line = GroupMoveReason(denied);
                }
                else if (zone == GroupSteps.DropZone.Inside)
                {
                    // anchoredPosition.y is negated to get the top offset from the row's position.
                    OverviewUi.Place(_dropHighlight, target.anchoredPosition.x, -target.anchoredPosition.y, target.rect.width, target.rect.height);
                    _dropHighlight.SetAsLastSibling();
                    _dropHighlight.gameObject.SetActive(true);
                    line = T("Release to make it a subgroup of \"", "松开后成为「", "放開後成為「") + targetName + T("\".", "」的子分组。", "」的子分組。");
                }
                else
                {
                    var after = zone == GroupSteps.DropZone.After;
                    // Indents the line by depth: depth 1 gives 0, depth 3 gives 2 × GroupIndent.
                    // Max(1, …) keeps depth 0 from giving a negative offset.
                    var rowX = (Math.Max(1, Groups.Depth(targetId)) - 1) * GroupIndent;
                    var topY = -target.anchoredPosition.y;
                    // For After, the line goes at the row's bottom edge minus 1; for Before, 2
                    // above the top, clamped at 0 for the first row.
                    var lineY = after ? topY + target.rect.height - 1f : Mathf.Max(0f, topY - 2f);
                    OverviewUi.Place(_dropLine, 4f + rowX, lineY,
                        Mathf.Max(30f, _viewport.rect.width - 8f - rowX), 3f);
                    _dropLine.SetAsLastSibling();
                    _dropLine.gameObject.SetActive(true);
                    line = after ? T("Release to place it after \"", "松开后排到「", "放開後排到「") + targetName + T("\" (same level).", "」后面（同一层）。", "」後面（同一層）。")
                        : T("Release to place it before \"", "松开后排到「", "放開後排到「") + targetName + T("\" (same level).", "」前面（同一层）。", "」前面（同一層）。");
                }
            }
            // Feedback runs on every pointer move, so status is posted only when the text changes.
            if (line == _groupDropStatus) return;
            _groupDropStatus = line;
            _status(line);
        }

        /// <summary>
        /// Maps the reason strings from GroupTree and CanAttach to messages; an unknown reason
        /// means the group was not found.
        /// </summary>
        private string GroupMoveReason(string reason) =>
            reason == "depth" ? T("Groups nest at most three levels; it cannot go here.", "分组最多嵌套三层，不能放在这里。", "分組最多巢狀三層，不能放在這裡。") :
            reason == "cycle" ? T("A group cannot go inside its own subgroup.", "分组不能放进它自己的子分组里。", "分組不能放進它自己的子分組裡。") : T("Group not found.", "找不到该分组。", "找不到該分組。");

        // Dropped on a group's heading: same-level moves reorder, the middle band reparents.
        private void DropGroupOn(string id, string targetId, GroupSteps.DropZone zone)
        {
            // The Inside case goes through AttachGroup, which has its own checkpoint, save and
            // notification.
            if (zone == GroupSteps.DropZone.Inside) { AttachGroup(id, targetId); return; }
            var after = zone == GroupSteps.DropZone.After;
            var checkpoint = GroupEditCheckpoint();
            try
            {
                // PlaceBeside keeps the same level as the target; on failure nothing is saved.
                if (!GroupTree.PlaceBeside(_repo.State.groups, id, targetId, after, out var reason))
                {
                    _status(GroupMoveReason(reason));
                    return;
                }
                _repo.Save();
                InvalidateGroupTree();
                _pump.Enqueue(Render);
                var targetName = Groups.Get(targetId)?.name ?? "";
                _status(after ? T("Moved after \"", "已排到「", "已排到「") + targetName + T("\".", "」后面。", "」後面。")
                    : T("Moved before \"", "已排到「", "已排到「") + targetName + T("\".", "」前面。", "」前面。"));
            }
            catch (Exception error)
            {
                checkpoint();
                _status(T("Unable to save group: ", "分组保存失败：", "分組保存失敗：") + error.Message);
                return;
            }
            _headersChanged();
        }

        private void RefreshInfrastructure(bool force = false)
        {
            // Unless forced, rescan only while the list is visible and the inventory changed.
            if (!force && !ListVisible) return;
            // The inventory revision is captured now, so each later callback can tell whether the
            // mods changed during the scan.
            var revision = OverviewPageCache.Inventory;
            if (!force && revision == _infrastructureRevision) return;
            _infrastructureRevision = revision;
            // Bumping the generation makes callbacks from any earlier, still-running scan discard
            // their results.
            var generation = ++_infrastructureGeneration;
            _infrastructureLoading = true;
            _infrastructureRedraw = false;
            // The old graph and its cache are cleared before scanning, and the protection
            // refreshers are told the graph is gone.
            _infrastructureGraph = null;
            OverviewDependencyGraphCache.Invalidate();
            foreach (var refresh in _componentProtectionRefresh) refresh();

            var root = BepInEx.Paths.BepInExRootPath;
            var confirmedFiles = Array.Empty<ComponentDependencyCollector.ConfirmedFile>();
            // Work is split into two phases: package rows are published from the worker through
            // the pump first, then the dependency graph arrives through the continuation.
            Task.Run(() =>
                {
                    // Render the component list as soon as packages are scanned, and let
                    // the dependency graph follow as its own publish pass.
                    var rows = InfrastructureOverviewModel.Create(InfrastructurePackages.Scan(root));
                    _pump.Enqueue(() =>
                    {
                        // Stops if the view was disposed or a newer refresh has started.
                        if (_disposed || generation != _infrastructureGeneration) return;
                        // If the inventory changed during the scan, a forced refresh starts over
                        // instead of showing outdated rows.
                        if (revision != OverviewPageCache.Inventory) { RefreshInfrastructure(force: true); return; }
                        _infrastructure = rows;
                        _infrastructureLoading = false; _infrastructureError = ""; _infrastructureRedraw = true;
                        _status(Loc.T("Reading dependency graph…", "正在读取依赖关系……", "正在讀取相依關係……"));
                    });
                    // The collected graph becomes the task result that the continuation reads.
                    return InfrastructureDependencyCollector.Collect(root, confirmedFiles);
                }).ContinueWith(task => _pump.Enqueue(() =>
                {
                    if (_disposed || generation != _infrastructureGeneration) return;
                    if (revision != OverviewPageCache.Inventory) { RefreshInfrastructure(force: true); return; }
                    // wasLoading stays true when the first phase never published, for example when
                    // Scan threw, so a redraw is needed to replace the loading text.
                    var wasLoading = _infrastructureLoading;
                    _infrastructureLoading = false;
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        // The base exception's message is shown; a cancelled task, which has no
                        // exception, gets fixed text instead.
                        _infrastructureError = task.Exception?.GetBaseException().Message
                            ?? "Component scan cancelled";
                        if (wasLoading) _infrastructureRedraw = true;
                    }
                    else
                    {
                        _infrastructureGraph = task.Result;
                        _infrastructureError = "";
                        // The revision was captured before the scan started.
                        OverviewDependencyGraphCache.Publish(task.Result, revision, _infrastructure);
                    }
                    // Hints are hidden and marked stale so they are rebuilt against the new graph.
                    _dependencyHints.HideNow();
                    _dependencyHints.InvalidateDisplay();
                    foreach (var refresh in _componentProtectionRefresh) refresh();
                    // Success clears the status message, replacing the "Reading dependency graph"
                    // notice.
                    _status(_infrastructureError.Length == 0 ? "" : Loc.T("Could not read components: ", "组件读取失败：", "組件讀取失敗：") + _infrastructureError);
                }), TaskScheduler.Default);
        }

        private void FlushInfrastructureRedraw()
        {
            // The redraw waits while the user is typing, dragging or scrolling (speed above 1), or
            // while a build or load is in progress. It stays pending until the next call.
            if (!_infrastructureRedraw || _infrastructureLoading || !_opened || _building || IsEditingText ||
                _dragged != null || _scroll.velocity.sqrMagnitude > 1f) return;
            Render();
        }

        private void BindDependencyCard(GameObject target, InfrastructureOverviewModel component)
        {
            // The binding gets getters rather than values, so hints read the graph and rows
            // current when they open.
            _dependencyHints.Bind(target, component, () => _infrastructureGraph, () => _infrastructure, () => _hint.gameObject.SetActive(false));
        }

        /// <summary>
        /// Uses the same "component:" prefix as the component row keys in BuildInfrastructure.
        /// </summary>
        internal static string ComponentRuleId(InfrastructureOverviewModel package) => "component:" + package.Key;

        internal static string ComponentStorePage(InfrastructureOverviewModel package)
        {
            // Store links are offered only for packages whose identity is confirmed.
            if (!package.IdentityConfirmed) return "";
            var dash = package.Key.IndexOf('-');
            // Splits the key at its first dash: "Team-Pack" gives namespace "Team" and name
            // "Pack". A key with no dash, or one starting with a dash, gives no link.
            return dash < 1 ? "" : OverviewCatalogue.StorePageUrl(package.Key[..dash], package.Key[(dash + 1)..]);
        }

        private float BuildInfrastructure(float y, float width, float xEnable, float goalWidth, float xName,
            float nameWidth, float xSettings, float xHome, float xFolder,
            float xVersion, float versionWidth, float xAuthor, float authorWidth, float xDescription, bool compact)
        {
            _infrastructureRedraw = false;
            // Cleared so that only refreshers registered during this build are called after the
            // next scan.
            _componentProtectionRefresh.Clear();
            // With an empty query every component is kept; otherwise the query is matched against
            // names, ids, versions, origin and tooltip.
            var rows = _infrastructure.Where(row => _searchQuery.Length == 0 ||
                OverviewSearchText.Matches(_searchQuery, [row.DisplayName, row.RuleKey, row.DisplayVersion, row.DisplayDescription,
                    ComponentRegistry.StoreName(row.KnownId) ?? row.Id, row.Id, row.PackageVersion, row.Origin, row.OriginUrl, row.ToolTip])).ToArray();
            // While showing related mods, an empty component section is left out entirely.
            if (_relatedMods != null && rows.Length == 0) return y;
            y += 2f;
            // Collapsing is ignored while searching or showing related mods, so matching
            // components are never hidden.
            var collapsed = _infrastructureCollapsed && _searchQuery.Length == 0 && _relatedMods == null;
            AddVirtualRow("infrastructure-group:", "InfrastructureGroup", y, GroupHeight, width - 15f,
                header =>
                {
                    CreateTitle(header, OverviewLayout.ToggleLeft, "▾  " + T("Mod Components", "模组组件", "模組元件"), GroupHeading);
                    var arrow = (RectTransform)header.Find("Title");
                    // The selected-row flag is saved, forced off while the header registers as a
                    // selection target, and then restored for later rows.
                    var previous = _gamepadSelectedRow;
                    _gamepadSelectedRow = false;
                    AddSelectionTarget(header, false, null, () =>
                    {
                        _infrastructureCollapsed = !_infrastructureCollapsed;
                        // The collapsed state is saved, and RenderFold then rebuilds with parked
                        // rows reused.
                        _repo.SaveSilently();
                        PlayRowSound();
                        RenderFold();
                    }, () => OverviewUi.SetText(arrow, GroupSteps.HeaderLabel("▾  " + T("Mod Components", "模组组件", "模組元件"), collapsed)));
                    _gamepadSelectedRow = previous;
                });
            // Moves past the header; the component rows start 34 below it.
            y += 34f;
            if (collapsed) return y;
            var order = 0;
            foreach (var component in rows)
            {
                // The key prefix matches ComponentRuleId.
                var rowKey = "component:" + component.Key;
                var index = order++;
                AddLayeredRow(rowKey, "Infrastructure_" + index, y, 36f, width - 15f, view =>
                    BuildInfrastructureRow(view, component, xEnable, goalWidth, xName, nameWidth, xSettings,
                        xHome, xFolder, xVersion, versionWidth, xAuthor, authorWidth, xDescription, compact));
                // Each row advances by RowHeight, while the row itself is 36 high.
                y += RowHeight;
            }
            if (rows.Length == 0)
            {
                // The placeholder shows loading first, then any scan error, and otherwise "no
                // matching components".
                var status = _infrastructureLoading ?
                    Loc.T("Reading components…", "正在读取组件……", "正在讀取組件……") :
                    _infrastructureError.Length > 0 ? Loc.T("Could not read components: ", "组件读取失败：", "組件讀取失敗：") + _infrastructureError :
                    Loc.T("No matching components.", "没有匹配的组件。", "沒有符合的組件。");
                var label = Label(_content, status, FooterHintGap, y, width - 40f, 36f, 17f);
                AddHint(label.gameObject, EscapeRich(status));
                y += RowHeight;
            }
            return y;
        }

        private void ShowModActions(OverviewMod mod, PointerEventData data)
        {
            // Only the left and right buttons open the menu; other buttons are ignored.
            if (data.button != PointerEventData.InputButton.Left && data.button != PointerEventData.InputButton.Right) return;
            HideAllHints();
            OverviewUi.PointerDropdown(data.position, data.pressEventCamera, mod.Name, ModActionEntries(mod, false).ToArray());
        }

        internal void ShowGamepadRowMenu(OverviewMod mod, RectTransform anchor)
        {
            HideAllHints();
            OverviewUi.CompactDropdown(anchor, OverviewLanguageBridge.GetDisplayName(mod), ModActionEntries(mod, true));
        }

        // Right-click always targets the exact mod row under the pointer. No menu target or row-selection state participates in mouse targeting.
        private List<UiMenuEntry> ModActionEntries(OverviewMod mod, bool gamepad)
        {
            var entries = new List<UiMenuEntry>();
            // The jump-to-outer-mod entry appears only in the gamepad menu, and only when the mod
            // has an outer mod.
            if (gamepad && mod.Outer != null)
            {
                var outer = mod.Outer;
                entries.Add(new UiMenuEntry { Label = Loc.T("Amber · Go to the outer mod", "琥珀色 · 跳到外层模组", "琥珀色 · 跳到外層模組"), Role = UiActionRole.Neutral,
                    Invoke = () => FocusMod(outer) });
            }
            entries.Add(new UiMenuEntry { Label = Loc.T("Edit name", "编辑名称", "編輯名稱"), Role = UiActionRole.Edit, Invoke = () => EditName(mod) });
            entries.Add(new UiMenuEntry { Label = Loc.T("Edit description", "编辑简介", "編輯簡介"), Role = UiActionRole.Edit, Invoke = () => EditDescription(mod) });
            entries.Add(new UiMenuEntry { Label = Loc.T("Move to group…", "移动到分组…", "移動到分組…"), Role = UiActionRole.Edit, Invoke = () => AssignGroup(mod) });
            entries.Add(new UiMenuEntry { Label = Loc.T("View mod dependencies", "查看模组依赖项", "檢視模組依賴項"), Role = UiActionRole.Neutral,
                Invoke = () => ComponentDetailsView.Open(_repo, _mods, null, OverviewDependencies.Identity(mod), _infrastructureGraph, _infrastructure) });
            entries.Add(new UiMenuEntry { Label = Loc.T("Version information", "版本信息", "版本資訊"), Role = UiActionRole.Neutral,
                Invoke = () => ShowVersion(mod) });
            return entries;
        }

        /// <summary>
        /// 38% of the width, clamped to 240–500: width 1000 gives 380, width 400 gives 240, width
        /// 2000 gives 500.
        /// </summary>
        private float SearchWidth => Mathf.Clamp(Width * 0.38f, 240f, 500f);
        private void BuildOverviewSearch(float width)
        {
            _overviewSearch = OverviewUi.Input(_tools, _searchInput, false,
                Loc.T("Search name, package ID, author, version, description…", "搜索名称、包 ID、作者、版本、描述……", "搜尋名稱、套件 ID、作者、版本、描述……"));
            _overviewSearch.characterLimit = 256;
            _overviewSearch.textComponent.fontSize = 18f;
            OverviewUi.Place((RectTransform)_overviewSearch.transform, 8f, 0f,
                SearchWidth, GroupHeight);
            _overviewSearch.onValueChanged.AddListener(value =>
            {
                _searchInput = value;
                // Let a typing burst settle before filtering.
                _searchAfter = Time.unscaledTime + 0.25f;
                _searchRefreshPending = true;
            });
            GamepadSupport.MarkSelectable(_overviewSearch.gameObject);
        }

        private void FlushOverviewSearch()
        {
            // Filtering waits for the debounce deadline and for any IME composition to finish, and
            // is held off during builds, loading and modals.
            if (!_searchRefreshPending || !ListVisible || _building || _infrastructureLoading || OverviewUi.HasModal
                || Time.unscaledTime < _searchAfter || !string.IsNullOrEmpty(Input.compositionString)) return;
            _searchQuery = _searchInput.Trim();
            // Running a search ends any related-mods filter.
            _relatedMods = null;
            Render();
        }

        private void ClearOverviewSearch()
        {
            // Clearing both fields and the pending flag stops a queued flush from reapplying the
            // old query.
            _searchQuery = _searchInput = "";
            _searchRefreshPending = false;
            // SetTextWithoutNotify keeps the change listener from marking a new refresh as
            // pending.
            if (_overviewSearch != null) _overviewSearch.SetTextWithoutNotify("");
        }

        /// <summary>
        /// Matches raw, localized and display forms of names, descriptions and versions, plus ids,
        /// author and the "namespace-name" package form.
        /// </summary>
        private bool MatchesOverviewSearch(OverviewMod mod) =>
            OverviewSearchText.Matches(_searchQuery, [mod.Name, mod.RawName, mod.SettingDisplayName, OverviewLanguageBridge.GetDisplayName(mod),
                mod.DisplayName, mod.Guid, mod.Id, mod.PackageNamespace + "-" + mod.PackageName, mod.PackageName, mod.Author,
                mod.PackageNamespace, mod.PluginVersion, mod.PackageVersion, mod.DisplayVersion, mod.PreparedVersion,
                mod.Description, mod.RawDescription, mod.DisplayDescription, OverviewLanguageBridge.GetDescription(mod)]);

        internal void ShowRelatedMods(IEnumerable<OverviewMod> mods)
        {
            var matches = mods.ToArray();
            // Each mod is keyed by Id, or by Guid when Id is empty, ignoring case, just as
            // MatchesRelated looks it up.
            _relatedMods = new HashSet<string>(matches.Select(m => m.Id.Length > 0 ? m.Id : m.Guid),
                StringComparer.OrdinalIgnoreCase);
            _relatedPackages = new HashSet<string>(
                matches.SelectMany(m => m.PackageDependencies).Select(d =>
                {
                    // Drops the text after the last dash: "Team-Pack-1.2.0" becomes "Team-Pack".
                    // Without a dash, or with a dash at index 0, the string is kept unchanged.
                    var dash = d.LastIndexOf('-');
                    return dash <= 0 ? d : d.Substring(0, dash);
                }), StringComparer.OrdinalIgnoreCase);
            ClearOverviewSearch();
            // Disabled mods are shown so that every related mod can appear.
            _repo.State.hideDisabled = false;
            Render();
        }

        private bool MatchesRelated(OverviewMod mod)
        {
            if (_relatedMods != null) return _relatedMods.Contains(mod.Id.Length > 0 ? mod.Id : mod.Guid);
            return true;
        }

        private void PresentBuiltRow(VirtualRow row)
        {
            _cascade.RegisterBuiltRow(row.View);
            // Each row key plays its load sound once, until ResetVirtualRows clears the set.
            if (ListVisible && _loadedRowSounds.Add(row.Key)) _cascade.PlayLoadedRowSound();
        }

        // Fixes the residency order once per render, starting from the first row at the
        // current scroll position.
        private void CaptureBuildOrder()
        {
            if (_buildOrderCaptured) return;
            _buildOrderCaptured = true;
            _buildOrder.Clear();
            // The scroll offset is clamped at 0, and the build order starts at the first row whose
            // bottom lies below it.
            var top = Mathf.Max(0f, _content.anchoredPosition.y);
            var start = _virtualRows.FindIndex(row => row.Y + row.Height > top);
            foreach (var i in ResidentBuildOrder.Create(_virtualRows.Count, start))
                _buildOrder.Add(_virtualRows[i]);
        }

        private bool ListVisible => _opened && _root.gameObject.activeInHierarchy;

        private void CompleteLayerFocus(VirtualRow row)
        {
            // Only the row that owns the pending focus request completes it; the request is
            // cleared before the checks below.
            if (!_layerFocus.HasValue || _layerFocus.Value.Owner != row) return;
            var request = _layerFocus.Value;
            var move = _layerMoveDirection;
            _layerFocus = null;
            _layerMoveDirection = MoveDirection.None;
            // The focus is abandoned if the selection has moved since the request, the list
            // closed, or a modal opened.
            if (!_opened || OverviewUi.HasModal || EventSystem.current == null ||
                EventSystem.current.currentSelectedGameObject != request.Selection) return;
            var resumed = ColumnTarget(row, request.Column);
            if (resumed != null) { SelectColumn(resumed, request.Column); return; }
            // If the column has no target in the new row, only vertical moves go on to the next
            // row.
            if (move == MoveDirection.Up || move == MoveDirection.Down) MoveVirtualColumn(row, request.Selection, request.Column, move);
        }

        private void AddLayeredRow(string key, string name, float y, float height, float width,
            Func<RectTransform, IEnumerator> layers, OverviewMod mod = null)
        {
            // AddLayeredRow passes no mod, so AddVirtualRow always appends a new entry, and the
            // last entry is the one given layers.
            AddVirtualRow(key, name, y, height, width, _ => { }, mod);
            _virtualRows[_virtualRows.Count - 1].BuildLayers = layers;
        }

        private void AddVirtualRow(string key, string name, float y, float height, float width, Action<RectTransform> bind,
            OverviewMod mod = null)
        {
            // The content height tracks the lowest row's bottom plus 8 of padding.
            _virtualHeight = Mathf.Max(_virtualHeight, y + height + 8f);
            VirtualRow row;
            // Reuse happens only during RenderFold, and only for mod rows.
            if (_reuseRows && mod != null && _parkedRows.TryGetValue(key, out row))
            {
                _parkedRows.Remove(key);
                // A parked row is reused only if it belongs to the same mod, still has a view, has
                // no layers pending and its display stamp is unchanged; otherwise it is released.
                if (row.Mod == mod && row.View != null && row.Layers == null && row.DisplayStamp == RowUpdateStamp(row))
                {
                    // Keep the already-built row and move it into place.
                    row.Name = name;
                    row.Y = y; row.Height = height; row.Width = width; row.Bind = bind;
                    var view = row.View;
                    view.SetParent(_content, false);
                    OverviewUi.Place(view, 0f, y, width, height);
                    _virtualRows.Add(row);
                    return;
                }
                ReleaseRow(row);
            }
            _virtualRows.Add(new VirtualRow { Key = key, Name = name, Y = y, Height = height, Width = width,
                Bind = bind, Mod = mod });
        }

        // Reuse of parked rows is scoped to this render pass.
        private void RenderFold()
        {
            // The finally block turns reuse off even if Render throws.
            _reuseRows = true;
            try { Render(); }
            finally { _reuseRows = false; }
        }

        /// <summary>
        /// The signature changes with the rounded width, the language revision or author mode; for
        /// example width 812.4 in author mode gives "812|rev|True".
        /// </summary>
        private string RowsSignature(float width) =>
            Mathf.RoundToInt(width) + "|" + OverviewLanguageBridge.Revision + "|" + _authorMode;

        private void ParkBuiltModRows()
        {
            if (_parking == null)
            {
                _parking = OverviewUi.Rect("ParkedRows", _root);
                _parking.gameObject.SetActive(false);  // Child activity remains independent.
            }
            // Iterates backwards so RemoveAt does not shift entries not yet visited.
            for (var index = _virtualRows.Count - 1; index >= 0; index--)
            {
                var row = _virtualRows[index];
                // Only fully built mod rows with keys starting "mod:" are parked; the row that
                // owns a pending focus request and rows with stale stamps stay.
                if (row.Mod == null || row.View == null || row.Layers != null || !row.Key.StartsWith("mod:", StringComparison.Ordinal)) continue;
                if (_layerFocus.HasValue && _layerFocus.Value.Owner == row) continue;
                if (row.DisplayStamp != RowUpdateStamp(row)) continue;
                _virtualRows.RemoveAt(index);
                // A different row already parked under the same key is released before being
                // replaced.
                if (_parkedRows.TryGetValue(row.Key, out var previous) && previous != row) ReleaseRow(previous);
                row.View.SetParent(_parking, false);
                _parkedRows[row.Key] = row;
            }
        }

        private void DestroyParkedRows()
        {
            foreach (var row in _parkedRows.Values) ReleaseRow(row);
            _parkedRows.Clear();
        }

        private void RebindReusedModRow(RectTransform view, OverviewMod mod, string groupId)
        {
            _dropAreas[view] = (groupId, mod);
            var index = view.Find("RowIndex")?.GetComponent<TMP_Text>();
            // Display numbers are 1-based and VisibleIndex subtracts one, so adding one shows the
            // stored number; a mod without a number shows 1.
            if (index != null) index.text = (VisibleIndex(mod) + 1).ToString();
            view.GetComponent<OverviewEnablementBinding>()?.Refresh();
        }

        private int VisibleIndex(OverviewMod mod) => _displayNumbers.TryGetValue(mod, out var number) ? number - 1 : 0;

        private void ResetVirtualRows()
        {
            // Releases every row and resets the build cursor, order and height, so the next render
            // lays out from scratch and load sounds can play again.
            _dependencyHints.HideNow();
            foreach (var row in _virtualRows) ReleaseRow(row);
            _virtualRows.Clear();
            _buildOrder.Clear();
            _buildCursor = 0;
            _buildOrderCaptured = false;
            _virtualHeight = 0f;
            _residentPending = true;
            _loadedRowSounds.Clear();
        }
    }
}
