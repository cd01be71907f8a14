/*
 * Moves gamepad focus across the virtualized mod list, folds groups, and builds the group menus,
 * status-chip help cards and group undo checkpoints. Paging and folding both change the scroll
 * position or `_repo.State.collapsedGroups`, then rebuild the rows with `RefreshVirtualRows` or
 * `RenderFold` and call `FocusRow`. `FocusRow` either selects a control at once through
 * `ColumnTarget` and `SelectColumn`, or stores a pending `_layerFocus` when the row isn't ready.
 * `_preferredColumn` carries the column from one move to the next. The cached `Groups` tree is
 * shared by every group lookup and must be cleared with `InvalidateGroupTree` after the group
 * structure changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.ControllerSupport;
using Zorro.Settings;
using Application = UnityEngine.Application;
using File = System.IO.File;
using Logger = BepInEx.Logging.Logger;
using TMP_Dropdown = TMPro.TMP_Dropdown;
using TMP_InputField = TMPro.TMP_InputField;
using TMP_Text = TMPro.TMP_Text;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;

namespace ModConfigEnhance.Overview
{
    internal sealed partial class OverviewListView : IDisposable
    {
        // Gamepad paging: shift the scroll by ~90% of the viewport,
        // then land in the first visible mod row returned by the virtual layout.
        void PageBy(VirtualRow from, int step)
        {
            // Example: with a 500-unit viewport and step 1 the scroll moves 450 units. It is
            // clamped between 0 and the content height minus the viewport, and that upper bound
            // becomes 0 when the content is shorter than the viewport.
            float view = _viewport.rect.height;
            Vector2 p = _content.anchoredPosition;
            p.y = Mathf.Clamp(p.y + step * view * 0.9f, 0, Mathf.Max(0, _content.rect.height - view));
            _content.anchoredPosition = p;
            // The rows are rebuilt before the search below so that `_virtualRows` and their `Y`
            // values match the new scroll position.
            RefreshVirtualRows();
            int column = 0;
            if (from?.View != null)
            {
                var current = EventSystem.current?.currentSelectedGameObject;
                // A remembered `_preferredColumn` wins over the column of the current selection,
                // so repeated paging keeps the same column.
                if (current != null) column = _preferredColumn ?? ColumnOf(from.View, current.GetComponent<Selectable>());
            }
            // Only `mod:` rows are candidates, so headers and component rows are skipped. If
            // paging went past the last mod row, the fallback on the next line lands on the last
            // one.
            var target = _virtualRows.FirstOrDefault(r => r.Y >= p.y && r.Key.StartsWith("mod:", StringComparison.Ordinal));
            if (target == null) target = _virtualRows.LastOrDefault(r => r.Key.StartsWith("mod:", StringComparison.Ordinal));
            if (target != null) FocusRow(target, column);
        }

        void FocusRow(VirtualRow row, int column)
        {
            // Clears the stored pre-move scroll value, because this focus change sets its own
            // scroll position.
            _verticalScrollBeforeMove = null;
            // A group or infrastructure header has no column 0; start on its strip instead.
            if (IsNavigationGroup(row) && column == 0) column = 1;
            ScrollToVirtualRow(row);
            var previous = EventSystem.current?.currentSelectedGameObject;
            if (row.View == null || row.Layers != null)
            {
                // Layers is mounted lazily; preserve the requested column until it exists.
                _layerMoveDirection = MoveDirection.None;
                // Both the deferred column and the object selected before the move are stored, so
                // the pending focus can be completed later. The method returns without selecting
                // anything.
                _layerFocus = (row, column, previous);
                return;
            }
            var target = ColumnTarget(row, column);
            // If no control in the row is usable for that column, the current selection stays as
            // it is.
            if (target != null) SelectColumn(target, column);
        }

        static bool IsNavigationGroup(VirtualRow row) =>
            row.Key.StartsWith("group:", StringComparison.Ordinal) ||
            row.Key.StartsWith("infrastructure-group:", StringComparison.Ordinal);

        static int ColumnOf(RectTransform view, Selectable control)
        {
            // With no control, it defaults to column 1. An `OverviewRowColumn` marker overrides
            // the index position, and a control missing from `RowControls` gives -1, which is
            // raised to 0.
            if (control == null) return 1;
            var marker = control.GetComponent<OverviewRowColumn>();
            return marker != null ? marker.Column : Math.Max(0, Array.IndexOf(RowControls(view), control));
        }

        static Selectable ColumnTarget(VirtualRow row, int column)
        {
            if (row.View == null) return null;
            var controls = RowControls(row.View);
            // Builds an array parallel to `controls` that holds logical column numbers. Example:
            // three unmarked controls give [0, 1, 2], while a marker on the second one replaces
            // its 1 with its own `Column`.
            int[] columns = controls.Select((c, i) => {
                var marker = c.GetComponent<OverviewRowColumn>();
                return marker == null ? i : marker.Column;
            }).ToArray();
            // `ListColumnPolicy.Find` receives the requested column, the column map, an
            // active-and-interactable flag per control, and whether the row is a group header. It
            // returns an index into `controls`, or a negative value when nothing fits.
            int next = ListColumnPolicy.Find(column, columns, controls.Select(c => c.IsActive() && c.IsInteractable()).ToArray(), IsNavigationGroup(row));
            return next < 0 ? null : controls[next];
        }

        void SelectColumn(Selectable target, int column)
        {
            _preferredColumn = column;
            _verticalScrollBeforeMove = null;
            // `_selectingColumn` is true only during the `SetSelectedGameObject` call. The
            // `finally` block resets it even if selection throws.
            _selectingColumn = true;
            try { EventSystem.current?.SetSelectedGameObject(target.gameObject); }
            finally { _selectingColumn = false; }
        }

        void FocusMod(OverviewMod mod)
        {
            // Only rows in the current layout are searched, so mods removed by the filter or by a
            // collapsed group aren't found and the user gets the status message instead.
            var row = _virtualRows.Find(r => ReferenceEquals(r.Mod, mod));
            if (row == null) { _status(Loc.T(
                "That mod is hidden by the current filter or a collapsed group.",
                "该模组被当前筛选或折叠的分组隐藏了。",
                "該模組被目前篩選或摺疊的分組隱藏了。")); return; }
            FocusRow(row, 1);
        }

        /// <summary>
        /// The infrastructure header counts as a component row, so folding from it toggles the
        /// infrastructure section and not a user group.
        /// </summary>
        static bool IsComponentRow(VirtualRow row) =>
            row.Key.StartsWith("component:", StringComparison.Ordinal) ||
            row.Key.StartsWith("infrastructure-group:", StringComparison.Ordinal);

        /// Group id a virtual row belongs to ("" = ungrouped).
        string GroupIdOf(VirtualRow row)
        {
            // A header row yields the id after the `group:` prefix. A mod row yields its rule's
            // group only if the tree still contains that group, and every other case yields "".
            if (row.Key.StartsWith("group:", StringComparison.Ordinal)) return row.Key.Substring("group:".Length);
            return row.Mod != null && Groups.Contains(row.Mod.Rule.groupId) ? row.Mod.Rule.groupId : "";
        }

        /// Toggle the fold of the group a row belongs to, landing on its header row.
        void FoldGroupOf(VirtualRow row)
        {
            if (IsComponentRow(row))
            {
                // The infrastructure fold is a field on this view and isn't written by `SaveUi`,
                // unlike group folds.
                _infrastructureCollapsed = !_infrastructureCollapsed;
                RenderFold();
                var header = _virtualRows.Find(r => r.Key == "infrastructure-group:");
                if (header != null) FocusRow(header, 0);
                return;
            }
            string gid = GroupIdOf(row);
            if (gid.Length == 0) return;
            // `Remove` returns false when the id is absent, and the id is then added, so this line
            // toggles the fold.
            if (!_repo.State.collapsedGroups.Remove(gid)) _repo.State.collapsedGroups.Add(gid);
            SaveUi();
            // Multi-selection and the range anchor are cleared because the row list changes under
            // them.
            _selected.Clear(); _anchor = -1;
            string headerKey = "group:" + gid;
            RenderFold();
            RefreshFoldAllIcon();
            var target = _virtualRows.Find(r => r.Key == headerKey);
            // Column 0 passed to `FocusRow` is raised to 1 for a group header, so focus lands on
            // the header's strip.
            if (target != null) FocusRow(target, 0);
        }

        /// Expand every group when asked to, or when any group is collapsed;
        /// otherwise collapse them all.
        internal void SetAllFolded(bool? expand)
        {
            var ids = _repo.State.groups.Select(g => g.id).ToList();
            // The right-hand side of `??` runs only when `expand` is null, so the inner `expand ==
            // null` is always true there. Example: all groups open but infrastructure folded gives
            // `expandAll` = true.
            bool expandAll = expand ??
                             (ids.Any(_repo.State.collapsedGroups.Contains) ||
                              expand == null && _infrastructureCollapsed);
            _repo.State.collapsedGroups.Clear();
            // Collapsing replaces the set with every group id. Expanding leaves the set empty,
            // which also removes stale ids.
            if (!expandAll) _repo.State.collapsedGroups.AddRange(ids);
            // The infrastructure guide folds with everything else.
            _infrastructureCollapsed = !expandAll;
            SaveUi();
            _selected.Clear(); _anchor = -1;
            RenderFold(); RefreshFoldAllIcon();
            _status(expandAll
                ? Loc.T("All groups expanded.", "已展开全部分组。", "已展開全部分組。")
                : Loc.T("All groups collapsed.", "已收起全部分组。", "已收起全部分組。"));
        }

        void RefreshFoldAllIcon()
        {
            if (_foldAllButton == null) return;
            // A right-pointing chevron shows when at least one group is collapsed, a down-pointing
            // one when none is. `SetVerticesDirty` forces the graphic to redraw with the new kind.
            bool folded = _repo.State.groups.Any(g => _repo.State.collapsedGroups.Contains(g.id));
            var chevron = _foldAllButton.GetComponentInChildren<OverviewIconGraphic>(true);
            if (chevron != null)
            {
                chevron.Kind = folded ? "triangle-right" : "triangle-down";
                chevron.SetVerticesDirty();
            }
        }

        void FoldAllGuarded()
        {
            // Skips re-entrant calls, calls made while the list is being built, and presses within
            // 0.3 seconds of the last one, measured in unscaled time so a paused time scale
            // doesn't block it.
            if (_foldingAll || _building || !OverviewPadSteps.Cooled(Time.unscaledTime, _lastFoldAllAt, 0.3f)) return;
            _foldingAll = true;
            _lastFoldAllAt = Time.unscaledTime;
            var timer = Stopwatch.StartNew();
            try { FoldAll(); }
            finally
            {
                _foldingAll = false;
                // The warning goes out only when one fold pass takes longer than 500 ms, and it
                // includes the resulting row count.
                if (timer.ElapsedMilliseconds > 500)
                    Plugin.Log.LogWarning("[概览] 模组列表全部折叠 / 展开用了 " +
                                          timer.ElapsedMilliseconds + " ms（" + _virtualRows.Count + " 行）。");
            }
        }

        // Collapse everything when any group is open, otherwise expand everything.
        void FoldAll()
        {
            var ids = _repo.State.groups.Select(g => g.id).ToList();
            // Unlike `SetAllFolded`, this ignores the infrastructure fold. Example: three groups
            // with one collapsed give `anyOpen` = true, so all three collapse. With no groups at
            // all, `anyOpen` is false and the message says all groups were expanded.
            bool anyOpen = ids.Any(id => !_repo.State.collapsedGroups.Contains(id));
            _repo.State.collapsedGroups.Clear();
            if (anyOpen) _repo.State.collapsedGroups.AddRange(ids);
            SaveUi();
            _selected.Clear(); _anchor = -1;
            RenderFold();
            // After the rebuild, focus moves to the first group header if one is visible.
            var first = _virtualRows.FirstOrDefault(r => r.Key.StartsWith("group:", StringComparison.Ordinal));
            if (first != null) FocusRow(first, 0);
            _status(anyOpen
                ? Loc.T("All groups collapsed.", "已折叠全部分组。", "已摺疊全部分組。")
                : Loc.T("All groups expanded.", "已展开全部分组。", "已展開全部分組。"));
        }

        // Group actions: a menu anchored on the group header / ungrouped strip.
        void GroupMenuFor(VirtualRow row, GameObject anchor)
        {
            string id = GroupIdOf(row);
            // An ungrouped strip, or an id the tree no longer knows, gives a null group. The menu
            // is then titled "Ungrouped" and offers only "New group".
            var group = id.Length == 0 ? null : Groups.Get(id);
            HideAllHints();
            OverviewUi.CompactDropdown((RectTransform)anchor.transform,
                group == null ? T("Ungrouped", "未分组", "未分組") : Groups.Path(id, " › "),
                GroupMenuEntries(group), null);
        }

        /// <summary>
        /// True only while a hint anchor exists, is active in the hierarchy, and gamepad input is
        /// in use.
        /// </summary>
        bool HintFollowsFocus => _hintAnchor != null && _hintAnchor.gameObject.activeInHierarchy &&
            GamepadSupport.IsGamepad;

        void ShowFocusHint(string text, GameObject target)
        {
            _hintAnchor = (RectTransform)target.transform;
            ShowHint(text);
        }

        Vector2 FocusPoint(RectTransform anchor, out float height)
        {
            // Reuses the shared `FocusCorners` array instead of allocating a new one on each call.
            var corners = FocusCorners;
            anchor.GetWorldCorners(corners);
            Vector3 bl = _root.InverseTransformPoint(corners[0]);
            Vector3 tl = _root.InverseTransformPoint(corners[1]);
            height = tl.y - bl.y;
            // Returns the anchor's bottom-left corner as an offset from the left and top edges of
            // `_root`, so y grows downward. `height` is the top-left y minus the bottom-left y in
            // root space.
            return new Vector2(bl.x - _root.rect.xMin, _root.rect.yMax - bl.y);
        }

        void ShowChipCard(OverviewMod mod, GameObject source)
        {
            // Help cards are for gamepad use and stay hidden while a modal is open.
            if (!GamepadSupport.IsGamepad || OverviewUi.HasModal) return;
            string text = ChipLegend(mod);
            // The card is created on the first call and reused afterwards. It never takes
            // raycasts, so it can't block clicks on the rows underneath.
            if (_chipCard == null)
            {
                _chipCard = OverviewUi.Panel("ChipCard", _root.parent, OverviewUi.Brown);
                // A tooltip on the hint canvas, out of raycasts.
                HintCanvas.Attach(_chipCard);
                _chipCard.GetComponent<Image>().raycastTarget = false;
                _chipCardText = OverviewUi.Text(_chipCard, "", 17);
                OverviewUi.Fill(_chipCardText.rectTransform, FooterHintGap);
                _chipCardText.richText = true;
                _chipCardText.textWrappingMode = TMPro.TextWrappingModes.Normal;
                _chipCardText.raycastTarget = false;
            }
            _chipCardSource = source;
            _chipCardText.text = text;
            float width = 330;
            // Text is measured at the card width minus 24, then 24 of padding is added. Example:
            // text 100 units tall gives 124, and the result is clamped to between 44 and 260.
            float height = Mathf.Clamp(_chipCardText.GetPreferredValues(text, width - 24, 0).y + 24, 44, 260);
            _chipCard.sizeDelta = new Vector2(width, height);
            _chipCard.gameObject.SetActive(true);
            // Made the last sibling so it draws above the other hint objects.
            _chipCard.SetAsLastSibling();
            PositionChipCard();
        }

        void PositionChipCard()
        {
            if (_chipCard == null || _chipCardSource == null) return;
            var parent = (RectTransform)_chipCard.parent;
            float width = _chipCard.sizeDelta.x, height = _chipCard.sizeDelta.y;
            float x, y;
            if (_dependencyHints.CardBox(_chipCardSource, out var bottomLeft, out var size))
            {
                // The card is placed first to the right of the source's card box. If it would
                // cross the right margin of 8 it goes to the left, and if that falls past the left
                // margin it is aligned with the box and shifted by the box height plus 8.
                x = bottomLeft.x + size.x + FooterHintBottom;
                y = bottomLeft.y;
                if (x + width > parent.rect.width - 8) x = bottomLeft.x - width - FooterHintBottom;
                if (x < 8) { x = bottomLeft.x; y = bottomLeft.y + size.y + 8; }
            }
            else
            {
                var corners = new Vector3[4];
                ((RectTransform)_chipCardSource.transform).GetWorldCorners(corners);
                var origin = parent.InverseTransformPoint(corners[0]);
                // Without a card box, the card sits 18 units right of and 18 units down from the
                // source's bottom-left corner, in top-left-origin coordinates.
                x = origin.x - parent.rect.xMin + 18;
                y = parent.rect.yMax - origin.y + 18;
            }
            // The final position is kept 8 units inside the parent. `Mathf.Max` keeps the upper
            // bound at least 8 when the card is larger than the parent.
            x = Mathf.Clamp(x, 8, Mathf.Max(8, parent.rect.width - width - 8));
            y = Mathf.Clamp(y, 8, Mathf.Max(8, parent.rect.height - height - 8));
            HintCanvas.Position(_chipCard, x, y);
        }

        void HideChipCard()
        {
            // The source is cleared as well, so a later `PositionChipCard` call returns without
            // moving the hidden card.
            _chipCardSource = null;
            if (_chipCard != null) _chipCard.gameObject.SetActive(false);
        }

        string ChipLegend(OverviewMod mod)
        {
            // The heading is the first line, so a count of 1 afterwards means no chip matched.
            // Each chip line uses a swatch colored from the matching `StatusChip` color.
            var lines = new List<string> { "<color=#9FB3C6>" + Loc.T("Status chips", "角标", "角標") + "</color>" };
            if (mod.Outer != null)
                lines.Add($"<color=#{ColorUtility.ToHtmlStringRGBA(StatusChip.Nested)}>■</color> " +
                          Loc.T("Amber: inside another mod's folder", "琥珀色：在另一个模组的文件夹里", "琥珀色：在另一個模組的資料夾裡"));
            if (mod.ResourcePack)
                lines.Add($"<color=#{ColorUtility.ToHtmlStringRGBA(StatusChip.ResourcePack)}>■</color> " +
                          Loc.T("Teal: resource pack (no DLL)", "青色：资源包（没有 DLL）", "青色：資源包（沒有 DLL）"));
            if (mod.LooseFile)
                lines.Add($"<color=#{ColorUtility.ToHtmlStringRGBA(StatusChip.LooseFile)}>■</color> " +
                          Loc.T("Pink: loose DLL in plugins", "粉色：直接放在 plugins 里的 DLL", "粉色：直接放在 plugins 裡的 DLL"));
            if (lines.Count == 1) lines.Add(Loc.T("No status chips on this row.", "这一行没有角标。", "這一行沒有角標。"));
            // The control hint line is appended in every case, including when the row has no
            // chips.
            lines.Add("<color=#9FB3C6>" + Loc.T("A: menu · Y: more", "A：菜单 · Y：更多", "A：選單 · Y：更多") + "</color>");
            return string.Join("\n", lines);
        }

        static void SetRowFocusGlow(RectTransform view, bool on)
        {
            if (view == null) return;
            // Reuse the glow child when the row already has one.
            var glow = view.Find("GamepadRowGlow") as RectTransform;
            if (on && GamepadSupport.IsGamepad && glow == null)
            {
                glow = OverviewUi.Rect("GamepadRowGlow", view);
                OverviewUi.Fill(glow, 0);
                // Placed as the first sibling with raycasts off, so it renders behind the row
                // content and never catches clicks.
                glow.SetAsFirstSibling();
                var image = glow.gameObject.AddComponent<Image>();
                image.color = new Color(1f, 0.96f, 0.86f, 0.07f);
                image.raycastTarget = false;
                glow.gameObject.AddComponent<OverviewRowFocusGlow>();
            }
            // Turning the glow off, or leaving gamepad mode, only deactivates an existing glow. A
            // glow is never created just to hide it.
            if (glow != null) glow.gameObject.SetActive(on && GamepadSupport.IsGamepad);
        }

        void BindGamepadName(GameObject title, OverviewMod mod)
        {
            // The `Submit` handler is assigned rather than added, so binding the same title again
            // replaces the earlier mod's action.
            var submit = title.GetComponent<OverviewGamepadSubmit>() ?? title.AddComponent<OverviewGamepadSubmit>();
            submit.Submit = () =>
            {
                if (GamepadSupport.IsGamepad) ShowGamepadRowMenu(mod, (RectTransform)title.transform);
            };
            var name = title.GetComponent<OverviewHotkeyFocus>() ?? title.AddComponent<OverviewHotkeyFocus>();
            name.Selected += () => { if (GamepadSupport.IsGamepad) ShowChipCard(mod, title); };
            // The card is hidden only while it still belongs to this title, so it stays up if
            // another name has already taken it over.
            name.Deselected += () => { if (_chipCardSource == title) HideChipCard(); };
        }

        void BindGamepadDescription(GameObject description, OverviewMod mod)
        {
            // Text is not a focus target, but the filled row can still carry the action.
            if (description.GetComponent<Selectable>() == null)
            {
                // Adds a `Selectable` with no transition, so the description can take gamepad
                // focus without changing how it looks.
                var selection = description.AddComponent<Selectable>();
                selection.transition = Selectable.Transition.None;
                selection.targetGraphic = description.GetComponent<Graphic>();
            }
            var submit = description.GetComponent<OverviewGamepadSubmit>() ?? description.AddComponent<OverviewGamepadSubmit>();
            submit.Submit = () =>
            {
                if (!GamepadSupport.IsGamepad) return;
                HideAllHints();
                OverviewUi.CompactDropdown((RectTransform)description.transform,
                    OverviewLanguageBridge.GetDisplayName(mod), new List<UiMenuEntry>
                {
                    new UiMenuEntry {
                        Label = Loc.T("Edit description", "编辑简介", "編輯簡介"),
                        Role = UiActionRole.Edit, Invoke = () => EditDescription(mod) },
                    new UiMenuEntry {
                        Label = Loc.T("Show full description", "查看完整简介", "檢視完整簡介"),
                        Role = UiActionRole.Neutral,
                        Invoke = () => OverviewUi.ShowText(
                            OverviewLanguageBridge.GetDisplayName(mod),
                            OverviewLanguageBridge.GetDescription(mod)) }
                }, null);
            };
        }

        /// <summary>
        /// The group tree is built lazily from `_repo.State.groups` and cached. Any change to the
        /// group structure must call `InvalidateGroupTree`, or lookups keep using the stale tree.
        /// </summary>
        GroupTree Groups => _groupTree ?? (_groupTree = new GroupTree(_repo.State.groups));
        void InvalidateGroupTree() => _groupTree = null;

        int GroupSortKey(string groupId) => Groups.RowKey(groupId);

        /// <summary>
        /// `&amp;&amp;` binds tighter than `||`. A mod whose group id is unknown to the tree counts
        /// as ungrouped, so it is hidden when "" is in the collapsed set.
        /// </summary>
        bool RowHiddenByCollapse(string groupId) =>
            Groups.HiddenByCollapse(groupId, _repo.State.collapsedGroups)
            || !Groups.Contains(groupId ?? "") && _repo.State.collapsedGroups.Contains("");

        /// <summary>
        /// Depth 1 or less uses `GroupHeight`, deeper headers use `FooterHintHeight`. Font size
        /// falls from 20 to 18, and to 17 for depth 3 and beyond.
        /// </summary>
        static float HeaderHeight(int depth) => depth > 1 ? FooterHintHeight : GroupHeight;
        static float HeaderFont(int depth) => depth <= 1 ? 20 : depth == 2 ? 18 : 17;

        /// Draw every ancestor line in a row, so a subgroup keeps its parents visible.
        float DrawRails(RectTransform row, string groupId, float height)
        {
            var chain = Groups.Chain(groupId);
            // An id with no chain, such as an ungrouped strip, gets one full-height rail in that
            // id's color.
            if (chain.Count == 0)
            {
                OverviewUi.Place(OverviewUi.Rail("GroupRail", row, GroupColor(groupId)), 0, 0, RailWidth, height);
                return RailWidth;
            }
            float x = 0, end = 0;
            for (int i = 0; i < chain.Count; i++)
            {
                float width = GroupRailShape.Width(RailWidth, i);
                var (top, railHeight) = GroupRailShape.Vertical(0, height, i);
                OverviewUi.Place(OverviewUi.Rail("GroupRail", row, GroupColor(chain[i].id)), x, top, width, railHeight);
                end = x + width;
                // Each level starts at its depth times `GroupIndent`. Example: a chain of two puts
                // rails at 0 and `GroupIndent`, and the method returns `GroupIndent` plus the
                // width of the second rail, which is where the row content can begin.
                x = (i + 1) * GroupIndent;
            }
            return end;
        }

        /// Group headers to show, in tree order: the groups (and their ancestors) of the
        /// laid-out mods, every group when nothing is filtered, then "" for ungrouped mods.
        List<string> HeaderOrder(IReadOnlyList<OverviewMod> layoutRows)
        {
            var visible = new HashSet<string>(layoutRows.Select(m => m.Rule.groupId ?? ""), StringComparer.Ordinal);
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            // Ids the tree doesn't contain are skipped here. For the rest, every ancestor is
            // added, so a subgroup header never appears without its parents.
            foreach (string id in visible.Where(Groups.Contains)) foreach (var g in Groups.Chain(id)) wanted.Add(g.id);
            // With no search text and no related-mods filter, every group gets a header, even
            // empty ones.
            if (_searchQuery.Length == 0 && _relatedMods == null)
                foreach (var g in Groups.Flat) wanted.Add(g.id);
            var order = Groups.Flat.Where(g => wanted.Contains(g.id)).Select(g => g.id).ToList();
            // Ungrouped mods, including those whose group id the tree doesn't know, get the ""
            // header, which always comes after all groups.
            if (visible.Any(id => !Groups.Contains(id))) order.Add("");
            return order;
        }

        /// Capture the entire group structure as one undoable checkpoint; the returned
        /// action restores it.
        Action GroupEditCheckpoint()
        {
            var state = _repo.State;
            // Each object's parent, group and order values are stored as separate tuples, because
            // restoring writes those values back into the same objects.
            var groups = state.groups.Select(g => (g, g.parentId, g.order)).ToList();
            var list = state.groups.ToList();
            var rules = state.mods.Select(r => (r, r.groupId, r.order)).ToList();
            var ruleList = state.mods.ToList();
            var collapsed = state.collapsedGroups.ToList();
            // Each row's current `Rule` reference is saved as well, because edits may replace a
            // mod's rule object.
            var rows = _mods.Select(m => (m, m.Rule)).ToList();
            return () =>
            {
                foreach (var (group, parentId, order) in groups) { group.parentId = parentId; group.order = order; }
                // The lists are refilled from the snapshot, so objects added after the checkpoint
                // drop out and removed ones come back in their old order.
                state.groups.Clear(); state.groups.AddRange(list);
                foreach (var (rule, groupId, order) in rules) { rule.groupId = groupId; rule.order = order; }
                state.mods.Clear(); state.mods.AddRange(ruleList);
                state.collapsedGroups.Clear(); state.collapsedGroups.AddRange(collapsed);
                foreach (var (mod, rule) in rows) mod.Rule = rule;
                _repo.RefindMods();
                // The tree is rebuilt on next use, because the restore changed parents and
                // membership.
                InvalidateGroupTree();
            };
        }

        // Group actions as a menu at the pointer.
        void ShowGroupMenu(OverviewGroup group, PointerEventData data)
        {
            HideAllHints();
            // Same entries as `GroupMenuFor`, but placed at the pointer position using the camera
            // of the press event.
            OverviewUi.PointerDropdown(data.position, data.pressEventCamera,
                group == null ? T("Ungrouped", "未分组", "未分組") : Groups.Path(group.id, " › "),
                GroupMenuEntries(group).ToArray());
        }

        List<UiMenuEntry> GroupMenuEntries(OverviewGroup group)
        {
            var entries = new List<UiMenuEntry>();
            if (group == null)
            {
                entries.Add(new UiMenuEntry { Label = T("New group", "新建分组", "新建分組"), Role = UiActionRole.Edit,
                    Invoke = () => NewGroupIn("") });
                return entries;
            }
            // Depth 3 is the limit. A group at depth 3 or deeper keeps the "New subgroup" entry,
            // but it is disabled and shows the reason.
            bool tooDeep = Groups.Depth(group.id) >= 3;
            entries.Add(new UiMenuEntry { Label = T("New subgroup", "新建子分组", "新增子分組"), Role = UiActionRole.Edit,
                Enabled = !tooDeep, DisabledReason = T("Groups nest at most three levels.", "分组最多嵌套三层。", "分組最多巢狀三層。"),
                Invoke = () => NewGroupIn(group.id) });
            entries.Add(new UiMenuEntry { Label = T("Edit group", "编辑分组", "編輯分組"), Role = UiActionRole.Neutral, Invoke = () => EditGroup(group) });
            // An empty parent id means the group is already top-level, so the move entry is
            // disabled.
            entries.Add(new UiMenuEntry { Label = T("Move to top level", "移到顶层", "移到頂層"), Role = UiActionRole.Neutral,
                Enabled = Groups.Parent(group.id).Length > 0, DisabledReason = T("Already a top-level group.", "已经是顶层分组。", "已經是頂層分組。"),
                Invoke = () => AttachGroup(group.id, "") });
            entries.Add(new UiMenuEntry { Label = T("Delete group", "删除分组", "刪除分組"), Role = UiActionRole.Danger,
                Invoke = () => ConfirmDeleteGroup(group) });
            return entries;
        }
    }
}
