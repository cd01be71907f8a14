/*
 * Draws a settings dropdown's options as a scrollable panel inside its page instead of the game's
 * popup. Open snapshots the dropdown's value and options, measures the heading and labels to size
 * the panel, builds a shade, a panel, a title band and one button per option, and hands
 * positioning to a Placement component. A static _current records which host has a list open, so
 * AnyOpen can block a second one. Close destroys the shade and everything under it; LateUpdate,
 * OnDisable, the shade click, option choice and Placement all route through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModConfigEnhance.Overview;
using PEAKLib.ModConfig.Components;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance;

internal sealed class ModConfigDropdownHost : MonoBehaviour
{
    /// <summary>
    /// Shared across every host, so an open list on any page counts for AnyOpen.
    /// </summary>
    private static ModConfigDropdownHost? _current;
    private RectTransform? _host;
    private RectTransform? _shade;
    private TMP_Dropdown? _dropdown;
    internal static bool AnyOpen => _current != null && _current.IsOpen;
    /// <summary>
    /// Close nulls _shade, so a closed host reports false immediately even before Unity destroys
    /// the object.
    /// </summary>
    internal bool IsOpen => _shade != null && _shade.gameObject.activeInHierarchy;

    internal bool Open(TMP_Dropdown dropdown)
    {
        // Closing first means reopening replaces any earlier list rather than stacking a second
        // shade.
        Close();
        if (_host == null)
        {
            _host = OverviewUi.Rect("MCE_SettingsDropdownHost", transform);
            // The host rect is built once per page; ignoreLayout keeps a layout group on the page
            // from moving or resizing it.
            _host.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            OverviewUi.Fill(_host);
        }
        _host.SetAsLastSibling();
        RectTransform menu = _host, anchor = (RectTransform)dropdown.transform;
        // Value and options are copied now; Valid later compares the live dropdown against this
        // snapshot.
        int selected = dropdown.value;
        TMP_Dropdown.OptionData[] options = dropdown.options.ToArray();
        SettingsUICell? cell = dropdown.GetComponentInParent<SettingsUICell>();
        string heading = cell != null && cell.m_text != null && !string.IsNullOrEmpty(cell.m_text.text) ? cell.m_text.text : Loc.T("Options", "选项", "選項");
        Vector3[] corners = new Vector3[4];
        anchor.GetWorldCorners(corners);
        Vector3 lowerLeft = menu.InverseTransformPoint(corners[0]), upperRight = menu.InverseTransformPoint(corners[2]);
        // Converts the dropdown's world corners into a box measured from the host's top-left
        // corner, y growing downward: with host yMax 300 and the dropdown's top at local y 250, Y
        // is 50.
        UiGeometry.Box anchorBox = new(
            lowerLeft.x - menu.rect.xMin,
            menu.rect.yMax - upperRight.y,
            upperRight.x - lowerLeft.x,
            upperRight.y - lowerLeft.y);
        RectTransform shade = OverviewUi.Panel("MCE_SettingsDropdown", menu, ModConfigLook.Surface(new Color(0f, 0f, 0f, 0.22f)));
        OverviewUi.Fill(shade);
        shade.SetAsLastSibling();
        _shade = shade;
        _dropdown = dropdown;
        _current = this;
        // A click on the dim shade outside the panel closes the list.
        shade.gameObject.AddComponent<ClickCatcher>().Clicked = Close;

        RectTransform panel = OverviewUi.Panel("Options", shade, OverviewUi.Brown);
        panel.gameObject.AddComponent<RectMask2D>();
        // A handler with no action stops clicks on the panel background from bubbling up to the
        // shade and closing it.
        panel.gameObject.AddComponent<ClickCatcher>();
        panel.gameObject.AddComponent<FocusReturn>().Anchor = anchor;
        TextMeshProUGUI measure = OverviewUi.Text(panel, "", 16f);
        // The width is the widest option label plus 36, or the heading's width scaled by 1.25 plus
        // 36, whichever is larger; the temporary 16pt text is only for measuring.
        float contentWidth = Enumerable.Max(Enumerable.Range(0, options.Length).Select(OptionWidth).Append(measure.GetPreferredValues(heading).x * 1.25f + 36f));
        measure.gameObject.SetActive(false); Destroy(measure.gameObject);
        float available = Mathf.Max(1f, menu.rect.width - 16f);
        // The panel stays between 260 and 420 wide but never wider than the host minus 16: a host
        // 300 wide gives at most 284, even for wider content.
        float width = Mathf.Clamp(contentWidth, Mathf.Min(260f, available), Mathf.Min(420f, available));
        float contentMargin = 16f;
        // Rows are 16 narrower than the panel because the viewport is inset 8 on each side.
        float contentWidthLimit = Mathf.Max(1f, width - contentMargin);

        RectTransform viewport = OverviewUi.Rect("Viewport", panel);
        OverviewUi.Fill(viewport, 8f);
        viewport.gameObject.AddComponent<Image>().color = Color.clear; viewport.gameObject.AddComponent<RectMask2D>();
        RectTransform rows = OverviewUi.Rect("Options", viewport);
        rows.anchorMax = Vector2.one;
        ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport; scroll.content = rows; scroll.horizontal = false; scroll.inertia = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 40f;
        // y is the running downward offset of the next element inside the rows container and ends
        // as its total height.
        float y = 0f;
        TextMeshProUGUI title = OverviewUi.Text(rows, heading, 19f);
        title.color = OverviewUi.Ivory; title.fontStyle = FontStyles.Bold; title.alignment = TextAlignmentOptions.MidlineLeft;
        title.enableAutoSizing = true; title.fontSizeMin = 13f; title.fontSizeMax = 19f;
        title.textWrappingMode = TextWrappingModes.NoWrap; title.overflowMode = TextOverflowModes.Ellipsis;
        float titleHeight = Mathf.Max(34f, Mathf.Ceil(title.GetPreferredValues(heading).y) + 6f);
        title.gameObject.SetActive(heading.Length > 0);
        if (heading.Length > 0)
        {
            RectTransform band = OverviewUi.Panel("TitleBand", rows, ModConfigLook.Surface(new Color(0.03f, 0.04f, 0.05f, 0.92f)));
            band.GetComponent<Image>().raycastTarget = false;
            OverviewUi.Place(band, 0f, y, contentWidthLimit, titleHeight);
            // Placing the band at the title's sibling index draws it behind the title text.
            band.SetSiblingIndex(title.transform.GetSiblingIndex());
            RectTransform rule = OverviewUi.Panel("TitleRule", band, new(OverviewUi.Gold.r, OverviewUi.Gold.g, OverviewUi.Gold.b, .7f));
            rule.GetComponent<Image>().raycastTarget = false; OverviewUi.Place(rule, 0f, titleHeight - 2f, contentWidthLimit, 2f);
            OverviewUi.PlaceClipped(title, 12f, y, Mathf.Max(1f, contentWidthLimit - 24f), titleHeight);
            y += titleHeight + 6f;
        }

        Color normalColour = ModConfigLook.IsDark ? new Color32(62, 51, 80, 255) : new Color32(58, 71, 86, 255);
        List<Button> buttons = new();
        for (int index = 0; index < options.Length; index++)
        {
            int captured = index; TMP_Dropdown.OptionData option = options[captured];
            RectTransform rect = OverviewUi.Rect("Option_" + captured, rows);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = captured == selected ? ModConfigLook.Surface(new Color(.20f, .48f, .60f)) : Color.Lerp(ModConfigLook.Surface(new Color(.12f, .11f, .09f)), normalColour, .35f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image; button.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = button.colors;
            // A tint above 1 brightens the row on hover or gamepad selection.
            colors.normalColor = Color.white; colors.highlightedColor = new(1.15f, 1.15f, 1.15f, 1f); colors.selectedColor = colors.highlightedColor;
            button.colors = colors;
            button.onClick.AddListener(() =>
            {
                // Close runs before the value is set, so the list is already gone when the
                // dropdown's change listeners fire.
                if (!Valid()) return;
                Close();
                dropdown.value = captured;
                if (dropdown != null) dropdown.RefreshShownValue();
            });
            TextMeshProUGUI label = OverviewUi.Text(button.transform, OptionText(captured), 16f);
            label.color = OverviewUi.Ivory; label.alignment = TextAlignmentOptions.MidlineLeft;
            label.enableAutoSizing = true; label.fontSizeMin = 12f; label.fontSizeMax = 16f;
            label.margin = Vector4.zero;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Each row is at least 32 high and grows with the label's preferred height; rows are
            // spaced 2 apart.
            float rowHeight = Mathf.Max(32f, Mathf.Ceil(label.GetPreferredValues(label.text).y) + 4f);
            // Every row uses the same width, so a selected highlight and a
            // hover fill always end on the same edge and never overlap.
            OverviewUi.Place(rect, 0f, y, contentWidthLimit, rowHeight);
            y += rowHeight + 2f;
            OverviewUi.PlaceClipped(label, 16f, 0f, Mathf.Max(1f, contentWidthLimit - 32f), rowHeight);
            GamepadSupport.MarkSelectable(button.gameObject, scroll, rect, true);
            buttons.Add(button);

            // Applies a choice only while the dropdown is live and its options are the same
            // objects as when the list opened; the reference comparison catches a rebuilt option
            // list of the same length.
            bool Valid() => dropdown != null && dropdown.IsActive() && dropdown.IsInteractable() && dropdown.options.Count == options.Length && (object)dropdown.options[captured] == option;
        }
        rows.sizeDelta = new(0f, Mathf.Max(1f, y));
        // Height adds 16 for the viewport's 8-pixel inset at top and bottom.
        panel.gameObject.AddComponent<Placement>().Initialize(menu, panel, anchor, anchorBox, width, y + contentMargin, Close);
        for (int row = 0; row < buttons.Count; row++)
            buttons[row].navigation = new() { mode = Navigation.Mode.Explicit, selectOnUp = buttons[row > 0 ? row - 1 : buttons.Count - 1], selectOnDown = buttons[row + 1 < buttons.Count ? row + 1 : 0] };
        // Focus starts on the current option, or the first row if the dropdown's value is out of
        // range.
        if (buttons.Count > 0 && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(buttons[selected >= 0 && selected < buttons.Count ? selected : 0].gameObject);
        return true;

        // The current option carries a check mark, and line breaks become spaces so each label
        // fits one line.
        string OptionText(int position) => (position == selected ? "✓ " : "") + options[position].text.Replace('\r', ' ').Replace('\n', ' ');
        // Relies on measure, so it is only usable during the width calculation before that text is
        // destroyed.
        float OptionWidth(int position) => measure.GetPreferredValues(OptionText(position)).x + 36f;
    }

    internal void Close()
    {
        // Deactivating before Destroy makes IsOpen false and runs FocusReturn at once, since
        // Destroy only takes effect later in the frame.
        if (_shade != null) { _shade.gameObject.SetActive(false); Destroy(_shade.gameObject); }
        // _current is cleared only if it still points here, so closing one host cannot clear
        // another's open list.
        _shade = null; _dropdown = null; if (_current == this) _current = null;
    }

    private void LateUpdate()
    {
        if (_shade == null) return;
        // A dropdown that is destroyed, hidden or made non-interactable while listed closes the
        // list.
        if (_dropdown == null || !_dropdown.IsActive() || !_dropdown.IsInteractable()) Close();
    }
    private void OnDisable() => Close();

    private sealed class ClickCatcher : MonoBehaviour, IPointerClickHandler
    {
        internal System.Action? Clicked;
        public void OnPointerClick(PointerEventData data) => Clicked?.Invoke();
    }
    private sealed class FocusReturn : MonoBehaviour
    {
        internal RectTransform? Anchor;
        private void OnDisable()
        {
            EventSystem? current = EventSystem.current; if (Anchor == null || !Anchor.gameObject.activeInHierarchy || current == null) return;
            // Focus goes back to the dropdown only when nothing is selected or the selection was
            // inside the closing panel.
            GameObject? selected = current.currentSelectedGameObject; if (selected == null || selected.transform.IsChildOf(transform)) current.SetSelectedGameObject(Anchor.gameObject);
        }
    }
    private sealed class Placement : MonoBehaviour
    {
        RectTransform? _host, _panel, _anchor;
        UiGeometry.Box _anchorBox;
        Vector2 _hostSize;
        float _width, _height;
        Action? _close;
        /// <summary>
        /// Positions the panel immediately so it is placed correctly from the first frame.
        /// </summary>
        internal void Initialize(RectTransform host, RectTransform panel, RectTransform anchor, UiGeometry.Box anchorBox, float width, float height, Action close) { (_host, _panel, _anchor, _anchorBox, _width, _height, _close) = (host, panel, anchor, anchorBox, width, height, close); Reposition(); }
        void Reposition()
        {
            _hostSize = _host!.rect.size;
            // The panel box comes from the host size, the dropdown's box and the requested size;
            // Popover decides the final placement.
            UiGeometry.Box box = UiGeometry.Popover(_hostSize.x, _hostSize.y, _anchorBox, _width, _height);
            OverviewUi.Place(_panel!, box.X, box.Y, box.Width, box.Height);
        }
        private void LateUpdate()
        {
            // Losing the host or the dropdown's anchor closes the list through the callback from
            // Initialize.
            if (_host == null || _anchor == null || !_anchor.gameObject.activeInHierarchy) { _close!(); return; }
            // The panel is repositioned only when the host's size changes.
            if (_hostSize != _host.rect.size) Reposition();
        }
    }
}
