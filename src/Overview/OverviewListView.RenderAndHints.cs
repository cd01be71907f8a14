/*
 * Rebuilds the overview's mod list and drives the one floating hint panel that serves it. Render
 * filters and sorts the mods, works out column positions from the current width, and emits group
 * headers and mod rows as virtual rows. Its finally block then sizes the content, restores the
 * scroll offset and row focus, and clears the _building flag. Hint requests reach ShowHint in one
 * of three ways: a timed dwell for fixed text, a factory hint whose text is built on demand, or at
 * once when a control is focused. PositionHint then measures the panel and places it near the
 * pointer or the focused control. Group headers, Select and drag feedback all share the _selected
 * set and the _anchor index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;


namespace ModConfigEnhance.Overview;

internal sealed partial class OverviewListView : IDisposable
{
    private void Render()
    {
        // Nothing is rebuilt after disposal, while infrastructure is still loading, or when the
        // cascade refuses the rebuild.
        if (_disposed || _infrastructureLoading || !_cascade.BeforeRebuild()) return;
        _infrastructureRedraw = false;
        _building = true;
        // Focus and scroll offset are captured before the content is cleared, so the finally block
        // can restore them; negative overscroll is clamped to 0.
        var rowFocus = CaptureRowFocus();
        float preservedScroll = Mathf.Max(0, _content.anchoredPosition.y);
        // This becomes true only once the old content has been cleared, so the finally block
        // resizes and animates only a list that was really rebuilt.
        var rebuilt = false;
        try
        {
            RefreshRowData();
            InvalidateGroupTree();
            float width = Width; _lastWidth = width;
            _languageRevision = OverviewLanguageBridge.Revision;
            _scroll.StopMovement();
            EventSystem eventSystem = EventSystem.current;
            GameObject selectedRow = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            // The selected object is dropped from the EventSystem if it lives under _content,
            // because it is about to be parked or destroyed.
            if (selectedRow != null && selectedRow.transform.IsChildOf(_content)) eventSystem.SetSelectedGameObject(null);
            HideAllHints();
            _dependencyHints.InvalidateDisplay();
            // Row warm-up restarts from row 0 and waits half a second after this rebuild.
            _warmRow = 0; _warmAfter = Time.unscaledTime + 0.5f;
            EndDragFeedback(); _dropAreas.Clear();
            string signature = RowsSignature(width);
            // Built mod rows are kept for reuse only when the width-dependent signature is
            // unchanged; otherwise any parked rows are destroyed.
            bool reusable = _reuseRows && signature == _rowsSignature;
            if (reusable) ParkBuiltModRows();
            else DestroyParkedRows();
            _rowsSignature = signature;
            ResetVirtualRows();
            // The drop line and highlight are moved to _root while _content is cleared, so the
            // clear leaves them alone, and then they are moved back.
            _dropLine.SetParent(_root, false); _dropHighlight.SetParent(_root, false);
            Clear(_content); _dropLine.SetParent(_content, false); _dropHighlight.SetParent(_content, false);
            rebuilt = true;
            EnsureFixedChrome();
            // With no settings-owner callback, or a null result, an empty case-insensitive set is
            // used and no mod counts as configurable.
            var configurable = SettingsOwners?.Invoke()
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With hideDisabled set, a mod stays listed if it is target-enabled, already loaded or
            // planned to be enabled. Rows sort by group key, then rule order, then name ignoring
            // case.
            var layoutRows = _mods
                .Where(m => MatchesRelated(m) && MatchesOverviewSearch(m)
                    && (!_repo.State.hideDisabled || m.TargetEnabled || m.Loaded || _repo.PlannedEnabled(m)))
                .OrderBy(m => GroupSortKey(m.Rule.groupId)).ThenBy(m => m.Rule.order)
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Collapsed groups hide rows only when no related-mods filter is active and the search
            // is empty; during a search every match is shown.
            _visible = layoutRows.Where(m => _relatedMods != null || _searchQuery.Length > 0 || !RowHiddenByCollapse(m.Rule.groupId)).ToList();
            _displayNumbers.Clear();
            // Display numbers are 1-based positions in _visible, so the third visible mod gets 3.
            for (int i = 0; i < _visible.Count; i++) _displayNumbers[_visible[i]] = i + 1;
            // Columns run left to right from x1 = 8: a goal column of _fixedGoalWidth, a 48-wide
            // index column, then the name.
            float goal = _fixedGoalWidth, x1 = 8, xIndex = x1 + goal, xName = xIndex + 48;
            bool compact = width < 1000;
            // Below 1000 px wide the author column is dropped. At 1200 wide it is clamp(144, 90,
            // 180) = 144.
            float author = compact ? 0 : Mathf.Clamp(width * .12f, 90, 180), ver = 110, toggle = 43;
            // The name column takes what is left after three 43-wide toggles, the version and
            // author columns and a margin (85, or 20 when compact), and is never narrower than 80.
            float nameWidth = Mathf.Max(80f, Mathf.Min(ModNameLayout.ColumnWidth(width), width - xName - toggle * 3f - ver - author - (compact ? 20 : 85)));
            // Settings, home and folder sit one after another in 43-wide slots starting where the
            // name ends. Version follows with 110, then author, then the description.
            float xState = xName + nameWidth, xSettings = xState, xHome = xSettings + toggle, home = 43, xFolder = xHome + home, folder = 43;
            float xAfterFolder = xFolder + folder, xVersion = xAfterFolder, xAuthor = xVersion + ver, xDescription = xAuthor + author;
            _columnStarts = new[] { xName, xSettings, xHome, xFolder, xAfterFolder, xVersion, xAuthor, xDescription };
            // BuildInfrastructure lays out the fixed rows first and returns the y at which mod
            // rows begin.
            float y = BuildInfrastructure(0, width, x1, goal, xName, nameWidth, xSettings, xHome, xFolder, xVersion, ver, xAuthor, author, xDescription, compact);

            int logicalRow = 0;
            var headers = HeaderOrder(layoutRows);
            int nextHeader = 0;
            bool collapseApplies = _relatedMods == null && _searchQuery.Length == 0;
            foreach (var mod in layoutRows)
            {
                string group = mod.Rule.groupId;
                // Headers due before this row's group are emitted first, so a collapsed group
                // still shows its header even though its rows are skipped below.
                MaterializeGroupHeaders(group, headers, ref nextHeader, ref y, width, layoutRows);
                if (collapseApplies && RowHiddenByCollapse(group)) continue;

                // logicalRow counts only the rows that are shown, under the same filter used for
                // _visible, so capturedIndex is the row's index in _visible and is what Select
                // expects.
                int capturedIndex = logicalRow++;
                float rowY = y;
                AddLayeredRow("mod:" + mod.Id, "Mod_" + mod.Id, rowY, 36, width - 15, row => BuildModRow(row, mod, group, capturedIndex, configurable), mod);
                VirtualRow built = _virtualRows[_virtualRows.Count - 1];
                // A non-null View means the row was taken from the parked pool, so it is rebound
                // to this mod's current data.
                if (built.View != null) RebindReusedModRow(built.View, mod, group);
                y += RowHeight;
            }
            // Any header not yet reached by a row is appended after the last mod row.
            while (nextHeader < headers.Count)
            {
                AddGroupHeader(headers[nextHeader], ref y, width, layoutRows);
                nextHeader++;
            }
            // The empty message depends on layoutRows, so a list where every row is only collapsed
            // shows no message.
            if (layoutRows.Count == 0)
            {
                Label(_content, T("No mods to display.", "没有可显示的模组。", "沒有可顯示的模組。"), 20, y + 15, width - 50, 45, 24);
                y += 65;
            }
            // Reused rows keep their old colours, so the selection tint is reapplied.
            if (reusable) RefreshSelectionColors();
        }
        catch (Exception exception)
        {
            // A failure is logged and shown in the status line; the finally block still sizes
            // whatever content was built.
            Plugin.Log.LogError("[概览] 列表刷新失败：" + exception);
            _status.Invoke(Loc.T("The mod list could not finish refreshing. Please refresh to retry: ", "模组列表刷新未完成，请点击刷新重试：", "模組清單重新整理未完成，請點擊重新整理重試：") + exception.Message);
        }
        finally
        {
            try
            {
                if (rebuilt)
                {
                    // Content height is at least 60 and at least the virtual height. It also grows
                    // to the bottom of every active child plus 8, leaving out the drop line and
                    // highlight.
                    float height = Mathf.Max(60, _virtualHeight);
                    foreach (RectTransform child in _content)
                    {
                        if (child != _dropLine && child != _dropHighlight && child.gameObject.activeSelf)
                            height = Mathf.Max(height, -child.anchoredPosition.y + child.rect.height + 8);
                    }
                    _content.sizeDelta = new Vector2(0, height);
                    Vector2 position = _content.anchoredPosition;
                    // The saved offset is clamped to the new scroll range, so a shorter list does
                    // not stay scrolled past its end.
                    position.y = Mathf.Clamp(preservedScroll, 0, Mathf.Max(0, _content.rect.height - _viewport.rect.height));
                    _content.anchoredPosition = position;
                    _scroll.StopMovement();
                }
            }
            finally
            {
                // The nested finally resets _building even if the sizing above throws.
                _building = false;
            }
            RefreshVirtualRows(null);
            // Focus is not restored while the search field has focus, so typing is not
            // interrupted.
            if (_overviewSearch == null || !_overviewSearch.isFocused) RestoreRowFocus(rowFocus);
            // A pending search jumps to the top only once the rebuilt query equals the trimmed
            // input and the search delay has passed.
            if (rebuilt && _searchRefreshPending && _searchQuery == _searchInput.Trim() && Time.unscaledTime >= _searchAfter)
            {
                _searchRefreshPending = false;
                _scroll.verticalNormalizedPosition = 1;
            }
            if (rebuilt && _opened) PlayAppearance();
        }
    }

    private TextMeshProUGUI Label(Transform parent, string text, float x, float y, float width, float height, float size)
    {
        TextMeshProUGUI label = OverviewUi.Text(parent, text, size);
        OverviewUi.Place(label.rectTransform, x, y, width, height);
        // Labels in the header or in Group_ rows may overflow; every other label is cut off with
        // an ellipsis.
        label.overflowMode = parent == _header || parent.name.StartsWith("Group_", StringComparison.Ordinal) ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.raycastTarget = true;
        return label;
    }

    private float Measure(string text, float size)
    {
        // The width is measured at the hint font size and scaled to the requested size. For
        // example, 200 wide at font size 20 gives 300 at size 30. Max(1) guards against a zero
        // font size.
        return _hintText.GetPreferredValues(text, 1000, 40).x * size / Mathf.Max(1, _hintText.fontSize);
    }

    private static string EscapeRich(string value)
    {
        // Angle brackets become their full-width forms, so TextMeshPro rich-text parsing cannot
        // treat user text as tags.
        return value.Replace("<", "＜").Replace(">", "＞");
    }

    private static void Tint(Button button, Color color)
    {
        // The true argument makes inactive child labels and icons take the colour as well.
        foreach (TextMeshProUGUI text in button.GetComponentsInChildren<TextMeshProUGUI>(true)) text.color = color;
        foreach (OverviewIconGraphic icon in button.GetComponentsInChildren<OverviewIconGraphic>(true)) icon.color = color;
    }

    /// <summary>
    /// Fixed-text hint: hovering starts the dwell timer, while keyboard or gamepad selection shows
    /// the hint at once next to the target. Blank text attaches nothing.
    /// </summary>
    private void AddHint(GameObject target, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        OverviewHover hover = target.GetComponent<OverviewHover>() ?? target.AddComponent<OverviewHover>();
        hover.Enter = () =>
        {
            _hintAnchor = null;
            _factoryHint.Cancel();
            // A hover also pushes row warm-up back by a quarter second.
            _warmAfter = Time.unscaledTime + 0.25f;
            _hintDwell.Enter(text, Time.unscaledTime);
            // Any visible hint is hidden until the new dwell has passed.
            _hint.gameObject.SetActive(false);
        };
        hover.Exit = HideExternalHint;
        OverviewHotkeyFocus focus = target.GetComponent<OverviewHotkeyFocus>() ?? target.AddComponent<OverviewHotkeyFocus>();
        focus.Selected += () =>
        {
            _factoryHint.Cancel();
            _hintDwell.Cancel();
            ShowFocusHint(text, target);
        };
        focus.Deselected += HideExternalHint;
    }

    /// <summary>
    /// Factory hint: hover queues a delayed hint with no anchor, while selection anchors the hint
    /// to the target and shows it at once.
    /// </summary>
    private void AddHint(GameObject target, Func<string> factory)
    {
        OverviewHover hover = target.GetComponent<OverviewHover>() ?? target.AddComponent<OverviewHover>();
        hover.Enter = () =>
        {
            _hintAnchor = null;
            QueueExternalHint(target, factory, false);
        };
        hover.Exit = HideExternalHint;
        OverviewHotkeyFocus focus = target.GetComponent<OverviewHotkeyFocus>() ?? target.AddComponent<OverviewHotkeyFocus>();
        focus.Selected += () =>
        {
            _hintAnchor = (RectTransform)target.transform;
            QueueExternalHint(target, factory, true);
        };
        focus.Deselected += HideExternalHint;
    }

    private void ShowHint(string text)
    {
        // No hint is shown while a modal is open. Dependency hints and any pending dwell are
        // dropped first, so only one hint is visible.
        if (_disposed || OverviewUi.HasModal) return;
        _dependencyHints.HideNow();
        _hintDwell.Cancel();
        _shownHint = text;
        _hintText.richText = true;
        _hintText.text = text;
        // NaN never equals itself, so the pointer check in PositionHint cannot skip placement of
        // this new hint.
        _lastHintPointer = new Vector2(float.NaN, float.NaN);
        PositionHint();
        // Made the last sibling so the hint draws above the rows.
        _hint.SetAsLastSibling();
        _hint.gameObject.SetActive(true);
    }

    internal bool TryCloseLayer()
    {
        return _dependencyHints.TryCloseLayer();
    }

    internal void HideAllHints()
    {
        _factoryHint.Cancel();
        _hintDwell.Cancel();
        _hint.gameObject.SetActive(false);
        _hintAnchor = null;
        _dependencyHints.HideNow();
        HideChipCard();
    }

    internal void BindDependencyHint(GameObject target, OverviewMod mod)
    {
        _dependencyHints.Bind(target, mod);
    }

    internal int? GetDisplayNumber(OverviewMod mod)
    {
        // Null for any mod that is not in the current _visible list.
        return _displayNumbers.TryGetValue(mod, out int number) ? number : (int?)null;
    }

    internal void QueueExternalHint(object target, Func<string> factory, bool immediate = false)
    {
        // When the view is disposed, closed or under a modal, any hint is hidden rather than
        // queued.
        if (_disposed || !_opened || OverviewUi.HasModal)
        {
            HideExternalHint();
            return;
        }
        _hintDwell.Cancel();
        if (immediate)
        {
            // Immediate requests show the factory's text at once; others enter the factory dwell
            // and appear after its delay.
            ShowHint(_factoryHint.Focus(target, factory, Time.unscaledTime));
            return;
        }
        _factoryHint.Enter(target, factory, Time.unscaledTime);
    }

    internal void RefreshExternalHint(object target, Func<string> factory)
    {
        if (_disposed || !_opened || OverviewUi.HasModal)
        {
            HideExternalHint();
            return;
        }
        string text = _factoryHint.Refresh(target, factory);
        // Only shown when Refresh returns text; a null result leaves the panel as it is.
        if (text != null) ShowHint(text);
    }

    internal void ShowExternalHint(string text)
    {
        // Returns early when this same text is already on screen.
        if (_disposed || OverviewUi.HasModal || _hint.gameObject.activeSelf && _shownHint == text) return;
        // On gamepad, when a list control is selected, the hint is pinned to it at once instead of
        // waiting for a dwell at the pointer.
        if (GamepadSupport.IsGamepad)
        {
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            if (selected is not null && selected.transform.IsChildOf(_content))
            {
                _factoryHint.Cancel();
                _hintDwell.Cancel();
                ShowFocusHint(text, selected);
                return;
            }
        }
        _hintAnchor = null;
        _factoryHint.Cancel();
        _hintDwell.Enter(text, Time.unscaledTime);
    }

    /// <summary>
    /// Unlike HideAllHints, this leaves dependency hints and the chip card open.
    /// </summary>
    internal void HideExternalHint()
    {
        _factoryHint.Cancel();
        _hintDwell.Cancel();
        _hint.gameObject.SetActive(false);
        _hintAnchor = null;
    }

    private void PositionHint()
    {
        // The hint is at most 700 wide and 30 narrower than the view.
        float width = Mathf.Min(700, Width - 30);
        // The hint is measured again only when its text, width, font, language revision or font
        // size changed since the last measure.
        if (_measuredHint != _shownHint || _hintWidth != width || _hintFont != _hintText.font || _hintLanguage != Loc.TranslationRevision || _hintFontSize != _hintText.fontSize)
        {
            // Cached heights depend on revision, font, width and size, so a change to any of them
            // empties the cache.
            if (_hintMetricRevision != Loc.TranslationRevision || _hintMetricFont != _hintText.font || _hintMetricWidth != width || _hintMetricSize != _hintText.fontSize)
            {
                _hintMetrics.Clear();
                _hintMetricRevision = Loc.TranslationRevision;
                _hintMetricFont = _hintText.font;
                _hintMetricWidth = width;
                _hintMetricSize = _hintText.fontSize;
            }
            if (!_hintMetrics.TryGet(_shownHint, out _hintHeight))
            {
                // Height is the preferred text height at width minus 24, plus 24 padding, clamped
                // to 45..300. A 100-tall text gives 124.
                _hintHeight = Mathf.Clamp(_hintText.GetPreferredValues(_shownHint, width - 24, 0).y + 24, 45, 300);
                _hintMetrics.Set(_shownHint, _hintHeight);
            }
            _hint.sizeDelta = new Vector2(width, _hintHeight);
            _lastHintPointer = new Vector2(float.NaN, float.NaN);
            _measuredHint = _shownHint;
            _hintWidth = width;
            _hintFont = _hintText.font;
            _hintLanguage = Loc.TranslationRevision;
            _hintFontSize = _hintText.fontSize;
        }
        float height = _hintHeight;
        // In focus mode the hint sits 8 right of and 6 below the anchor. If it would pass the
        // bottom edge it moves above the anchor, and it is clamped inside the root either way.
        if (HintFollowsFocus)
        {
            Vector2 focus = FocusPoint(_hintAnchor, out float anchorHeight);
            float focusX = focus.x + 8, focusY = focus.y + 6;
            if (focusY + height > _root.rect.height - 5) focusY = focus.y - anchorHeight - height - 6;
            focusX = Mathf.Clamp(focusX, 5, Mathf.Max(5, Width - width - 20));
            focusY = Mathf.Clamp(focusY, 5, Mathf.Max(5, _root.rect.height - height - 5));
            HintCanvas.Position(_hint, focusX, focusY);
            _lastHintPointer = new Vector2(float.NaN, float.NaN);
            return;
        }
        Vector2 pointer = PointerPosition;
        Vector2 rootSize = _root.rect.size;
        // Repositioning is skipped when neither the pointer nor the root size has changed.
        if (pointer == _lastHintPointer && rootSize == _lastHintRootSize) return;
        _lastHintPointer = pointer;
        _lastHintRootSize = rootSize;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, pointer, EventCamera, out Vector2 local)) return;
        // Coordinates are taken from the root's top-left corner. The hint goes 18 right of and 22
        // below the pointer, and moves above it when it would pass the bottom.
        float x = local.x - _root.rect.xMin + 18;
        float top = _root.rect.yMax - local.y;
        float y = top + 22;
        if (y + height > _root.rect.height - 5) y = top - height - 18;
        x = Mathf.Clamp(x, 5, Mathf.Max(5, Width - width - 20));
        y = Mathf.Clamp(y, 5, Mathf.Max(5, _root.rect.height - height - 5));
        HintCanvas.Position(_hint, x, y);
    }

    private int GroupOrder(string id)
    {
        return GroupSortKey(id);
    }

    private Color GroupColor(string id)
    {
        // An empty id gets the muted colour; an unknown group or an unparseable colour falls back
        // to blue.
        if (string.IsNullOrEmpty(id)) return OverviewUi.Muted;
        return ColorUtility.TryParseHtmlString(_repo.State.groups.FirstOrDefault(g => g.id == id)?.color ?? "", out Color color) ? color : OverviewUi.Blue;
    }

    /// <summary>
    /// Builds a group header as a virtual row: a tinted background, rails, a fold button, a title,
    /// a count and an optional description. It also wires drop, drag, context-menu and double-click
    /// handling.
    /// </summary>
    private void BuildGroupHeader(string groupId, float y, float width, IReadOnlyList<OverviewMod> layoutRows)
    {
        OverviewGroup group = Groups.Get(groupId);
        // Depth is at least 1, so the ungrouped header is sized like a top-level group.
        int depth = Math.Max(1, Groups.Depth(groupId));
        float height = HeaderHeight(depth);
        float font = HeaderFont(depth);
        Color groupTint = GroupColor(groupId);
        // The ungrouped header counts rows whose group id is not a known group; a real group
        // counts every listed row in its subtree.
        int count = group == null
            ? layoutRows.Count(m => !Groups.Contains(m.Rule.groupId))
            : Groups.SubtreeCount(groupId, layoutRows, m => m.Rule.groupId);
        AddVirtualRow("group:" + groupId, "Group_" + groupId, y, height, width - 15, row =>
        {
            // Top-level headers mix in 14% of the group colour, deeper ones 9%.
            row.GetComponent<Image>().color = Color.Lerp(ModConfigLook.Surface(new Color(0.1f, 0.11f, 0.12f, 0.95f)), new Color(groupTint.r, groupTint.g, groupTint.b, 0.95f), depth <= 1 ? 0.14f : 0.09f);
            _dropAreas[row] = (groupId, null);
            float railsEnd = DrawRails(row, groupId, height);
            float indent = (depth - 1) * GroupIndent;
            float foldX = Mathf.Max(railsEnd + 4, indent + 7);
            bool collapsed = _repo.State.collapsedGroups.Contains(groupId);
            OverviewUi.Place((RectTransform)OverviewUi.IconButton(row, collapsed ? "triangle-right" : "triangle-down", () =>
            {
                // Remove fails only when the group was expanded, in which case it is added, so
                // each click toggles the state. Selection and anchor are cleared because row
                // indices change.
                if (!_repo.State.collapsedGroups.Remove(groupId)) _repo.State.collapsedGroups.Add(groupId);
                SaveUi();
                _selected.Clear();
                _anchor = -1;
                RenderFold();
            }, 22, 26).transform, foldX, (height - 26) / 2, 22, 26);
            string title = group?.name ?? T("Ungrouped", "未分组", "未分組");
            float titleX = foldX + 28;
            // The title width fits the text plus 12, capped at 45% of the row.
            float titleWidth = Mathf.Min(width * 0.45f, Measure(title, font) + 12);
            TextMeshProUGUI titleLabel = Label(row, EscapeRich(title), titleX, 0, titleWidth, height, font);
            titleLabel.fontStyle = FontStyles.Normal;
            titleLabel.color = groupTint;
            titleLabel.characterSpacing = depth <= 1 ? 1.5f : 1f;
            OverviewUi.ReadableName(titleLabel, titleWidth);
            OverviewUi.PlaceClipped(titleLabel, titleX, 0, titleWidth, height);
            AddHint(titleLabel.gameObject, group == null ? title : Groups.Path(groupId, " › "));
            OverviewEditableFrame.Set(titleLabel.rectTransform, _authorMode);
            TextMeshProUGUI countLabel = Label(row, count.ToString(), titleX + titleWidth + 6, 0, 60, height, font - 4);
            countLabel.color = OverviewUi.Muted;
            OverviewUi.PlaceClipped(countLabel, titleX + titleWidth + 6, 0, 60, height);
            // The description starts after the count, with the count's space capped at 60.
            float descriptionX = titleX + titleWidth + 6 + Mathf.Min(60, Measure(count.ToString(), font - 4) + 14);
            if (!string.IsNullOrWhiteSpace(group?.description))
            {
                TextMeshProUGUI description = Label(row, group.description, descriptionX, 0, Mathf.Max(0, width - descriptionX - 21), height, 17);
                description.color = OverviewUi.Muted;
                OverviewUi.PlaceClipped(description, descriptionX, 0, Mathf.Max(0, width - descriptionX - 21), height);
                AddHint(description.gameObject, group.description);
            }
            OverviewRowInteraction interaction = row.gameObject.AddComponent<OverviewRowInteraction>();
            interaction.NativeScroll = _scroll;
            // Scrolling is passed to the scroll view except on real groups in author mode, where
            // dragging the header takes over.
            interaction.ForwardScroll = () => !_authorMode || group == null;
            interaction.Dropped = () =>
            {
                // The dragged group and its drop zone are read before EndGroupDrag runs. A drop
                // onto itself or onto the ungrouped header does nothing.
                if (_draggedGroup != null)
                {
                    OverviewGroup dragged = _draggedGroup;
                    GroupSteps.DropZone zone = GroupDropZoneFor(groupId);
                    EndGroupDrag();
                    if (group != null && dragged.id != groupId) DropGroupOn(dragged.id, groupId, zone);
                }
                else MoveSelected(groupId, null, false);
            };
            if (group != null)
            {
                interaction.DragStarted = () => BeginGroupDrag(group);
                interaction.DragMoved = MoveDragFeedback;
                interaction.DragFinished = EndGroupDrag;
            }
            // Right-click opens the group menu. A double-click edits the group, or opens group
            // management for the ungrouped header.
            Action<PointerEventData> clicked = data =>
            {
                if (data.button == PointerEventData.InputButton.Right)
                {
                    ShowGroupMenu(group, data);
                    return;
                }
                if (data.clickCount >= 2)
                {
                    if (group != null) EditGroup(group);
                    else ManageGroups();
                }
            };
            interaction.Clicked = clicked;
            titleLabel.gameObject.AddComponent<OverviewTextClick>().Clicked = clicked;
        }, null);
    }

    private void Select(OverviewMod mod, int index, PointerEventData data)
    {
        // Only left clicks change the selection.
        if (data.button != PointerEventData.InputButton.Left) return;
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        // With Shift and a valid anchor, the range from anchor to index is selected, replacing the
        // selection unless Ctrl is also held. The anchor stays put. Anchor 2 with a Shift-click on
        // 5 selects rows 2 to 5.
        if (shift && _anchor >= 0 && _anchor < _visible.Count)
        {
            if (!control) _selected.Clear();
            for (int i = Math.Min(index, _anchor); i <= Math.Max(index, _anchor); i++) _selected.Add(_visible[i].Id);
        }
        else if (control)
        {
            // Ctrl toggles this mod alone and moves the anchor to it.
            if (!_selected.Add(mod.Id)) _selected.Remove(mod.Id);
            _anchor = index;
        }
        else
        {
            _selected.Clear();
            _selected.Add(mod.Id);
            _anchor = index;
        }
        _status.Invoke(T("Selected ", "已选 ", "已選 ") + _selected.Count + T(" mods", " 个模组", " 個模組")
            + (_authorMode
                ? T("; drag to reorder or change group.", "；可拖动排序或移动分组。", "；可拖動排序或移動分組。")
                : T("; double-click a name or description to edit it.", "；双击名称或简介可修改。", "；雙擊名稱或簡介可修改。")));
        RefreshSelectionColors();
    }

    private Vector2 PointerPosition
    {
        get
        {
            // Uses the Input System mouse and falls back to the legacy mouse position when no
            // mouse device exists.
            if (Mouse.current == null) return Input.mousePosition;
            return Mouse.current.position.ReadValue();
        }
    }

    private Camera EventCamera => _eventCamera;

    private void BeginDragFeedback(OverviewMod mod)
    {
        // Dragging a mod outside the selection makes it the only selected mod, so the drag carries
        // just that row.
        if (!_selected.Contains(mod.Id))
        {
            _selected.Clear();
            _selected.Add(mod.Id);
            RefreshSelectionColors();
        }
        _dragged = mod;
        HideAllHints();
        // The caption names the dragged mod plus how many others come with it. With three selected
        // it reads "Name + 2".
        _dragCaption.text = OverviewLanguageBridge.GetDisplayName(mod) + (_selected.Count > 1 ? " + " + (_selected.Count - 1) : "");
        _dragGhost.gameObject.SetActive(true);
        _dragGhost.SetAsLastSibling();
        _status.Invoke(T("Drag to the blue insertion line, or to a group heading.", "拖到蓝色插入线或分组标题处松开。", "拖到藍色插入線或分組標題處松開。"));
    }
}
