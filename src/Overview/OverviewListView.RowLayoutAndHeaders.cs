using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

/// <summary>Fixed x positions shared by the list's section headers.</summary>
internal static class OverviewLayout
{
    /// <summary>Left edge of a header's fold arrow; a title that carries its own arrow starts here.</summary>
    internal const float ToggleLeft = 7;
}

internal sealed partial class OverviewListView
{
    /// <summary>Font size of a section heading, as on top-level group headers.</summary>
    private const float GroupHeading = 21;
    /// <summary>When set, a selection target registered on a gamepad takes the focus at once.</summary>
    private bool _gamepadSelectedRow;
    private Action<OverviewMod> OpenHome => Home;
    private Action PlayRowSound => _cascade.PlayLoadedRowSound;

    private struct Tip { internal List<string> lines; }
    private struct ModGuide { internal List<string> lines; }

    /// <summary>Column positions of one render, read by the rows that are built later.</summary>
    private sealed class ModRowLayout
    {
        internal OverviewListView view;
        internal HashSet<string> configurable;
        internal float width, xEnable, goalWidth, xIndex, xName, xState, xSettings, xHome, homeWidth,
            xFolder, folderWidth, xVersion, xAuthor, authorWidth, xDescription;
        internal bool compact;
    }

    private sealed class ModScope
    {
        internal ModRowLayout layout;
        internal OverviewMod mod;
        internal Action<PointerEventData> DescriptionClicked;
    }

    private sealed partial class ModRowScope
    {
        internal ModScope modScope;
        internal string groupId = "";
        internal int capturedIndex;

        // A drop on a mod row puts the dragged mods before it, in its group.
        private void DropOnRow() => modScope.layout.view.MoveSelected(groupId, modScope.mod);
    }

    private IEnumerator BuildModRow(RectTransform row, OverviewMod mod, string group, int index, HashSet<string> configurable)
    {
        // Render keeps the column starts in _columnStarts: name, settings, home, folder, after the
        // folder, version, author, description.
        var c = _columnStarts;
        var layout = new ModRowLayout
        {
            view = this, configurable = configurable, width = _lastWidth, compact = _lastWidth < 1000,
            xEnable = 8, goalWidth = _fixedGoalWidth, xIndex = 8 + _fixedGoalWidth,
            xName = c[0], xState = c[1], xSettings = c[1], xHome = c[2], homeWidth = c[3] - c[2],
            xFolder = c[3], folderWidth = c[4] - c[3], xVersion = c[5], xAuthor = c[6],
            authorWidth = c[7] - c[6], xDescription = c[7]
        };
        var scope = new ModScope
        {
            layout = layout, mod = mod,
            DescriptionClicked = data =>
            {
                if (data.button == PointerEventData.InputButton.Left && data.clickCount >= 2) EditDescription(mod);
                else ClickModRow(mod, index, data);
            }
        };
        return new ModRowScope { modScope = scope, groupId = group, capturedIndex = index }.BuildRow(row);
    }

    /// <summary>
    /// A click on a mod row: the right button opens its actions, a double click edits its name,
    /// and a left click selects it (Shift extends the selection, Ctrl toggles the mod).
    /// </summary>
    private void ClickModRow(OverviewMod mod, int index, PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Right) { ShowModActions(mod, data); return; }
        if (data.button == PointerEventData.InputButton.Left && data.clickCount >= 2) { EditName(mod); return; }
        Select(mod, index, data);
    }

    private void BeginModDrag(OverviewMod mod)
    {
        // Only author mode reorders; otherwise the row forwards the drag to the scroll view.
        if (_authorMode) BeginDragFeedback(mod);
    }

    /// <summary>
    /// The overview never enables or disables mods (see its note): the box goes back to the mod's
    /// state and the status line says so.
    /// </summary>
    private void SetModRequest(OverviewMod mod, bool value)
    {
        RefreshEnablementRows();
        _status(EnablementHint);
    }

    /// <summary>
    /// Draws, in tree order, every header that comes before the row of this group: its ancestors,
    /// empty groups before it and its own. Unknown groups and "" sort last, as Position does.
    /// </summary>
    private void MaterializeGroupHeaders(string groupId, List<string> headers, ref int next, ref float y,
        float width, IReadOnlyList<OverviewMod> layoutRows)
    {
        var position = Groups.Position(groupId);
        while (next < headers.Count && Groups.Position(headers[next]) <= position)
            AddGroupHeader(headers[next++], ref y, width, layoutRows);
    }

    private void AddGroupHeader(string groupId, ref float y, float width, IReadOnlyList<OverviewMod> layoutRows)
    {
        // A folded ancestor hides the header; a folded group keeps its own. Search and the
        // related view show every header.
        if (_relatedMods == null && _searchQuery.Length == 0
            && Groups.HeaderHidden(groupId, _repo.State.collapsedGroups)) return;
        y += GroupGapBefore;
        BuildGroupHeader(groupId, y, width, layoutRows);
        y += HeaderHeight(Math.Max(1, Groups.Depth(groupId))) + GroupGapAfter;
    }

    /// <summary>A label named "Title" across the row, from x to the row's end.</summary>
    private TextMeshProUGUI CreateTitle(RectTransform row, float x, string text, float size)
    {
        var title = Label(row, text, x, 0, Mathf.Max(40, _lastWidth - 15 - x - 8), GroupHeight, size);
        title.name = "Title";
        return title;
    }

    /// <summary>
    /// Makes the whole row one button: a click, or A on a pad, runs activate. refresh brings the
    /// row's text up to date now.
    /// </summary>
    private void AddSelectionTarget(RectTransform row, bool selected, string? hint, Action activate, Action? refresh = null)
    {
        var button = row.GetComponent<Button>() ?? row.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        button.targetGraphic = row.GetComponent<Image>();
        button.onClick.AddListener(() => activate());
        if (!string.IsNullOrWhiteSpace(hint)) AddHint(row.gameObject, hint);
        refresh?.Invoke();
        if ((selected || _gamepadSelectedRow) && GamepadSupport.IsGamepad)
            EventSystem.current?.SetSelectedGameObject(row.gameObject);
    }

    private IEnumerator BuildInfrastructureRow(RectTransform row, InfrastructureOverviewModel component,
        float xEnable, float goalWidth, float xName, float nameWidth, float xSettings, float xHome, float xFolder,
        float xVersion, float versionWidth, float xAuthor, float authorWidth, float xDescription, bool compact)
    {
        var section = new InfrastructureSection
        {
            owner = this, collapsed = _infrastructureCollapsed, rows = _infrastructure.ToArray(), width = _lastWidth,
            xEnable = xEnable, goalWidth = goalWidth, nameWidth = nameWidth, xName = xName, xVersion = xVersion,
            versionWidth = versionWidth, xAuthor = xAuthor, authorWidth = authorWidth, compact = compact,
            xDescription = xDescription, xSettings = xSettings, xHome = xHome, xFolder = xFolder
        };
        return new InfrastructurePackageRow { package = component, section = section }.BuildRow(row);
    }
}
