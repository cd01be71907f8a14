/*
 * Adds extra UI to each mod setting row in the config menu: a right-aligned default-value caption
 * with key chips beside the title, a resized key box on key-binding rows, and an orange conflict
 * badge. The badge replaces the native duplicate-key warning and can jump to the clashing row and
 * flash it. Apply finds the row's BepInEx property through its input cell and binds one CellExtras
 * component per row, reusing any that is already attached. CellExtras lays out the default caption
 * in LateUpdate only when the title's width or text changes, and refreshes the badge from a dirty
 * flag. Static helpers decide what counts as a key setting and format default values, and a failed
 * bind is logged only once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using ModConfigEnhance.Overview;
using PEAKLib.ModConfig;
using PEAKLib.ModConfig.Components;
using PEAKLib.ModConfig.SettingOptions;
using PEAKLib.ModConfig.SettingOptions.SettingUI;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Settings;

namespace ModConfigEnhance;

internal static class SettingCellExtras
{
    /// <summary>
    /// Hovering over or selecting the conflict badge shows the owning row's conflict explanation in
    /// the shared description panel. Nothing happens when either the owner or the panel is missing.
    /// </summary>
    private sealed class ConflictHover : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        internal CellExtras Owner;
        public void OnPointerEnter(PointerEventData eventData) => Show();

        public void OnSelect(BaseEventData eventData) => Show();

        private void Show()
        {
            ModConfigDescriptionPanel.Panel panel =
                ModConfigDescriptionPanel.Current;
            if (Owner != null && panel != null)
                panel.ShowNotice(Owner.Explanation(), true);
        }
    }

    /// <summary>
    /// Pulses a row's first child Image toward the conflict colour for a short time. Each row keeps
    /// one instance of this component, and the original colour is captured only on the first Play.
    /// A second Play during a flash therefore restarts the timer without storing the tinted colour
    /// as the original.
    /// </summary>
    private sealed class ConflictFlash : MonoBehaviour
    {
        private Image _image;
        private Color _original;
        private float _until;

        internal static void Play(SettingsUICell cell)
        {
            Image image = cell.GetComponentInChildren<Image>();
            if (image == null) return;
            ConflictFlash flash = cell.GetComponent<ConflictFlash>()
                                  ?? cell.gameObject.AddComponent<ConflictFlash>();
            if (flash._image == null)
            {
                flash._image = image;
                flash._original = image.color;
            }

            // Unscaled time keeps the flash independent of Time.timeScale, so it still runs while
            // the game is paused.
            flash._until = Time.unscaledTime + 0.9f;
            flash.enabled = true;
        }

        private void Update()
        {
            if (_image == null) { enabled = false; return; }
            float remaining = _until - Time.unscaledTime;
            // When time runs out, the original colour is restored and the component disables
            // itself, which stops Update until the next Play.
            if (remaining <= 0f)
            {
                _image.color = _original;
                enabled = false;
                return;
            }

            // PingPong(remaining * 4, 1) sweeps 0→1→0 every half second, and the 0.45 factor keeps
            // the tint at most 45% of the way to ConflictColor. For example, remaining 0.9 gives
            // PingPong(3.6, 1) = 0.4, which is a blend of 0.18.
            _image.color = Color.Lerp(_original, ConflictColor,
                Mathf.PingPong(remaining * 4f, 1f) * 0.45f);
        }
    }

    /// <summary>
    /// Selects the vertical slot of a stacked button in PlaceButton: Default sits above the row
    /// centre and Clear sits below it.
    /// </summary>
    internal enum Column { Default, Clear }

    private const float LabelGap = 8f;
    private const float DefaultGap = 10f;
    private const float ButtonWidth = 76f;
    private const float ButtonHeight = 18f;
    /// <summary>
    /// X position, relative to the row centre, where the button column ends. The buttons therefore
    /// span 231 - 76 = 155 up to 231.
    /// </summary>
    private const float RightEdge = 231f;

    private static readonly Color DefaultColor = new(0.72f, 0.72f, 0.7f, 0.78f);
    private static readonly Color ConflictColor = new(0.95f, 0.62f, 0.3f, 1f);
    private static bool _warned;

    /// <summary>
    /// Evaluates to 231 - 38 = 193 for either column, so the columns differ only in the y offset
    /// that PlaceButton sets.
    /// </summary>
    internal static float ColumnCentre(Column column) => RightEdge - ButtonWidth / 2f;

    internal static float ButtonsLeft => RightEdge - ButtonWidth;

    /// <summary>
    /// Centre-anchors the button at x 193. An unstacked button is 24 high at y 0. Stacked buttons
    /// are 18 high, with Default at y +10 (spanning 1 to 19) and Clear at y -10 (spanning -19 to
    /// -1), which leaves a 2-unit gap between them.
    /// </summary>
    internal static void PlaceButton(RectTransform button, Column column, bool stacked = false)
    {
        button.pivot = button.anchorMax = button.anchorMin = new Vector2(0.5f, 0.5f);
        button.sizeDelta = new Vector2(ButtonWidth, stacked ? ButtonHeight : 24f);
        float y = !stacked ? 0f : column == Column.Default ? DefaultGap : -10f;
        button.anchoredPosition = new Vector2(ColumnCentre(column), y);
    }

    /// <summary>
    /// Moves the control's right edge to 8 units left of the button column (155 - 8 = 147 from the
    /// parent centre) and leaves its left edge alone. For example, with a parent width of 600,
    /// anchorMax.x 1 and offsetMax.x -20, the current right edge is 300 - 20 = 280, so offsetMax.x
    /// becomes -20 + (147 - 280) = -153.
    /// </summary>
    internal static void FitControl(RectTransform control)
    {
        RectTransform parent = control.parent as RectTransform;
        // Skips the control when it has no RectTransform parent or the parent has not been
        // measured yet (width under 1).
        if (parent == null || parent.rect.width < 1f) return;
        float half = parent.rect.width / 2f;
        float target = ButtonsLeft - LabelGap;
        float right = half * (control.anchorMax.x * 2f - 1f) + control.offsetMax.x;
        control.offsetMax = new Vector2(control.offsetMax.x + (target - right), control.offsetMax.y);
    }

    /// <summary>
    /// Entry point for each row. Any exception is caught and reported through WarnOnce, so one bad
    /// row does not stop the others and the log is not flooded.
    /// </summary>
    internal static void Apply(SettingsUICell cell)
    {
        try
        {
            // Rows without a content parent, and rows whose input is not backed by a BepInEx
            // property, are left untouched.
            if (cell == null || cell.m_settingsContentParent == null) return;
            IBepInExProperty property = Property(cell);
            // An existing CellExtras is rebound rather than duplicated, so calling Apply again on
            // a reused row only refreshes its state.
            if (property == null) return;
            (cell.GetComponent<CellExtras>() ?? cell.gameObject.AddComponent<CellExtras>())
                .Bind(cell, property);
        }
        catch (Exception e)
        {
            WarnOnce("[设置格] 默认值/冲突标记挂载失败：" + e.Message);
        }
    }

    /// <summary>
    /// Looks for the first SettingInputUICell under the content parent, inactive ones included, and
    /// casts the setting it listens to. Returns null for non-BepInEx settings or on any exception.
    /// Rows are matched elsewhere by comparing these property references.
    /// </summary>
    internal static IBepInExProperty Property(SettingsUICell cell)
    {
        try
        {
            SettingInputUICell input = cell.m_settingsContentParent != null
                ? cell.m_settingsContentParent.GetComponentInChildren<SettingInputUICell>(true)
                : null;
            return input != null ? input._listeningSetting as IBepInExProperty : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Per-row state for the default caption, the key box and the conflict badge. Bind may run
    /// repeatedly, and the created objects are built only once.
    /// </summary>
    internal sealed class CellExtras : MonoBehaviour
    {
        private SettingsUICell _cell;
        private IBepInExProperty _property;
        private TextMeshProUGUI _default;
        private RectTransform _chip;
        private TextMeshProUGUI _nativeWarning;
        /// <summary>
        /// Default key combination as chips for key settings, or null for other settings, in which
        /// case LayoutDefault falls back to one chip holding _defaultValue.
        /// </summary>
        private List<(string name, bool duplicate)> _defaultKeys;
        private RectTransform _defaultChips;
        /// <summary>
        /// Set once the key box has been sized, or once the row turns out to have no binding UI.
        /// </summary>
        private bool _keyBoxDone;
        /// <summary>
        /// Duplicate-key text from the native warning or from OnDuplicatesRecomputed. Empty means
        /// there is no conflict and the badge stays hidden.
        /// </summary>
        private string _conflicts = "";
        private string _defaultValue = "";
        /// <summary>
        /// -1 never matches a measured title width, so the next LateUpdate always lays out the
        /// default caption.
        /// </summary>
        private float _laidOutWidth = -1;
        private string _laidOutTitle = "";
        /// <summary>
        /// Starts true so the first RefreshConflict settles the badge's visibility.
        /// </summary>
        private bool _conflictDirty = true;

        internal void Bind(SettingsUICell cell, IBepInExProperty property)
        {
            _cell = cell;
            _property = property;
            string defaultText = DefaultText(property.ConfigBase);
            // A null default, or a row without a title text, gets no caption.
            if (defaultText != null && cell.m_text != null)
            {
                if (_default == null)
                {
                    // The caption is cloned from the title so it inherits the title's font and
                    // styling.
                    _default = Instantiate(cell.m_text, cell.m_text.transform.parent);
                    _default.name = "MCE_DefaultValue";
                    // Removes every component except the text, its RectTransform and its
                    // CanvasRenderer, so no behaviour copied from the title runs on the clone.
                    foreach (Component part in _default.GetComponents<Component>())
                        if (part is not TextMeshProUGUI &&
                            part is not RectTransform &&
                            part is not CanvasRenderer)
                            Destroy(part);
                    // The caption takes no raycasts and does not parse rich text or control
                    // characters.
                    _default.raycastTarget = false;
                    _default.richText = false;
                    _default.parseCtrlCharacters = false;
                    _default.color = DefaultColor;
                    _default.fontStyle = FontStyles.Normal;
                    _default.alignment = TextAlignmentOptions.Right;
                    _default.textWrappingMode = TextWrappingModes.NoWrap;
                    _default.overflowMode = TextOverflowModes.Ellipsis;
                    _default.enableAutoSizing = false;
                }

                // The label holds only the caption. The value itself is drawn as chips by
                // LayoutDefault.
                _default.text = Loc.Get("META_DEFAULT") + "：";
                _defaultValue = defaultText;
                _defaultKeys = KeyValues(property.ConfigBase);
            }

            // Only key-binding rows get a conflict badge.
            InputBindingSettingUI binding = cell.m_settingsContentParent
                .GetComponentInChildren<InputBindingSettingUI>(true);
            if (binding != null) BindConflicts(binding);
            // Forces a relayout on the next frame, since the default text may have changed.
            _laidOutWidth = -1;
        }

        /// <summary>Sizes the key box once to the free area left of the row's buttons.</summary>
        private void FitKeyBox()
        {
            if (_keyBoxDone || _cell?.m_settingsContentParent == null) return;
            InputBindingSettingUI binding = _cell.m_settingsContentParent
                .GetComponentInChildren<InputBindingSettingUI>(true);
            if (binding == null) { _keyBoxDone = true; return; }
            RectTransform row = (RectTransform)binding.transform;
            RectTransform keyBox = row.Find("Key Button Input") as RectTransform;
            // The early return leaves _keyBoxDone false, so LateUpdate keeps retrying until the
            // layout has been measured.
            if (keyBox == null || row.rect.width < 1 || keyBox.rect.width < 1)
                return; // layout not measured yet; retry next frame

            // The right bound is the left edge of the leftmost active menu button or save button
            // in the row. It is computed as anchoredPosition minus half the width, which is the
            // left edge of a centre-pivoted button.
            float rightBound = float.MaxValue;
            foreach (Transform child in row)
            {
                if (child is not RectTransform button) continue;
                bool isSaveButton = child.name == "MCE_SaveSetting";
                if (!isSaveButton &&
                    child.GetComponent<PeakMenuButton>() == null) continue;
                if (!child.gameObject.activeSelf) continue;
                rightBound = Mathf.Min(rightBound,
                    button.anchoredPosition.x - button.rect.width / 2f);
            }
            // With no buttons found, the key box ends at 155 - 14 = 141.
            if (rightBound == float.MaxValue) rightBound = ButtonsLeft - 14f;

            Vector3[] corners = new Vector3[4];
            keyBox.GetWorldCorners(corners);
            // The key box keeps its current left edge, converted to the row's space relative to
            // the row centre.
            float left = row.InverseTransformPoint(corners[0]).x - row.rect.center.x;
            float right = rightBound - 8f;
            // The box is at least 60 wide even if that reaches past the buttons. For example, left
            // 100 and rightBound 150 give right 142 and a width of 42, so right is moved to 160.
            if (right - left < 60f) right = left + 60f;

            // Re-anchoring at the centre makes the box's centre (left + right) / 2 in the same
            // centre-relative space.
            keyBox.pivot = keyBox.anchorMax = keyBox.anchorMin = new Vector2(0.5f, 0.5f);
            keyBox.sizeDelta = new Vector2(right - left, 36f);
            keyBox.anchoredPosition = new Vector2((left + right) / 2f, 0f);
            if (binding.KeyText != null)
            {
                // The key label may auto-size between 12 and 18.
                binding.KeyText.fontSizeMax = ButtonHeight;
                binding.KeyText.fontSizeMin = 12f;
            }

            _keyBoxDone = true;
        }

        private void LateUpdate()
        {
            // Runs every frame, but does nothing once _keyBoxDone is set.
            FitKeyBox();
            if (_cell == null || _cell.m_text == null) return;
            TextMeshProUGUI title = _cell.m_text;
            float titleWidth = ((RectTransform)title.transform).rect.width;
            // Skips the layout unless the title width has changed by at least half a unit or its
            // text has changed. The conflict badge is refreshed on both paths.
            if (Mathf.Abs(titleWidth - _laidOutWidth) < 0.5f && title.text == _laidOutTitle)
            {
                RefreshConflict();
                return;
            }

            _laidOutWidth = titleWidth;
            _laidOutTitle = title.text;
            LayoutDefault(title, titleWidth);
            RefreshConflict();
        }

        /// <summary>Places the default value on the title's row, right-aligned against the
        /// left edge of the controls; hidden when it doesn't fit after the title.</summary>
        private void LayoutDefault(TextMeshProUGUI title, float width)
        {
            if (_default == null || _cell?.m_settingsContentParent == null) return;
            RectTransform host = (RectTransform)title.transform.parent;
            // Example: controlsLeft 140 gives boundary 130. With the title starting at -280 and
            // text 200 wide, titleEnd = -280 + 212 = -68 and room = 130 + 68 - 8 = 190.
            float controlsLeft = ControlsLeft(host);
            float boundary = controlsLeft - DefaultGap;
            float titleWidth = title.GetPreferredValues(title.text, float.PositiveInfinity, 0).x + 12f;
            float titleEnd = TitleLeft(title, host) + titleWidth;
            float room = boundary - titleEnd - 8f;

            // The caption and chips use the title's font size, capped at 14.
            float textSize = Mathf.Min(title.fontSize, 14f);
            _default.fontSize = textSize;
            float defaultWidth = _default.GetPreferredValues(_default.text,
                float.PositiveInfinity, 0).x + 2f;
            // The chip container is created once and parented to the title's host.
            if (_defaultChips == null)
            {
                _defaultChips = new GameObject("MCE_DefaultChips",
                    typeof(RectTransform)).GetComponent<RectTransform>();
                _defaultChips.SetParent(host, false);
            }

            List<(string, bool)> keys = _defaultKeys
                ?? new List<(string, bool)> { (_defaultValue, false) };
            // The chips get whatever width is left after the caption. Continuing the example, a
            // 60-wide caption leaves keyRoom 130.
            float keyRoom = Mathf.Max(0f, room - defaultWidth);
            List<(string, bool)> fitted = FitValue(keys, keyRoom, textSize);

            // The caption is shown only when the chips fit and the room exceeds the caption width
            // by more than 24. Otherwise both the caption and the chips are hidden.
            bool visible = fitted != null && room > defaultWidth + 24f;
            _default.gameObject.SetActive(visible);
            _defaultChips.gameObject.SetActive(visible);
            if (!visible) return;

            _defaultChips.anchorMin = _defaultChips.anchorMax = new Vector2(0f, 0.5f);
            _defaultChips.pivot = new Vector2(1f, 0.5f);
            _defaultChips.sizeDelta = new Vector2(0f, 24f);
            // The container is right-pivoted at the boundary. Subtracting host.rect.xMin converts
            // the centre-relative boundary into an offset from the left-edge anchor; for a
            // 600-wide host, 130 becomes 430.
            _defaultChips.anchoredPosition = new Vector2(boundary - host.rect.xMin, 0f);
            // The width returned by the build step places the caption 6 units to the left of the
            // chips.
            float chipWidth = KeyChips.Build(_defaultChips, fitted, title.font, 22f,
                false, false, 13f, false, false);

            RectTransform defaultRect = (RectTransform)_default.transform;
            defaultRect.anchorMin = defaultRect.anchorMax = new Vector2(0f, 0.5f);
            defaultRect.pivot = new Vector2(1f, 0.5f);
            defaultRect.sizeDelta = new Vector2(defaultWidth, 28f);
            defaultRect.anchoredPosition = new Vector2(
                boundary - host.rect.xMin - chipWidth - 6f, 0f);
            _default.margin = Vector4.zero;
            _default.alignment = TextAlignmentOptions.Right;
        }

        /// <summary>Left edge of the title text in the host's space (margin included).</summary>
        private static float TitleLeft(TextMeshProUGUI title, RectTransform host)
        {
            Vector3[] corners = new Vector3[4];
            title.rectTransform.GetWorldCorners(corners);
            // Converts the title's bottom-left corner into host space and adds the title's left
            // margin.
            return host.InverseTransformPoint(corners[0]).x + title.margin.x;
        }

        /// <summary>The left edge of the mod's own control row: the leftmost interactive
        /// element that isn't part of the game's page chrome.</summary>
        private float ControlsLeft(RectTransform host)
        {
            float left = float.MaxValue;
            Vector3[] corners = new Vector3[4];
            foreach (Selectable s in
                _cell.m_settingsContentParent.GetComponentsInChildren<Selectable>(false))
            {
                if (s is Scrollbar) continue;
                if (s.GetComponent<PeakMenuButton>() != null) continue; // tab / reset buttons
                if (s.name == "MCE_SaveSetting" || s.name == "MCE_KeyConflict") continue;
                TMP_Dropdown dropdown = s.GetComponentInParent<TMP_Dropdown>();
                if (dropdown != null && dropdown != s) continue; // dropdown item copies
                // For key-binding rows, the inner key box is measured rather than the whole
                // binding row, when the key box exists.
                InputBindingSettingUI binding = s.GetComponent<InputBindingSettingUI>();
                RectTransform rect = binding != null
                    ? binding.transform.Find("Key Button Input") as RectTransform
                      ?? (RectTransform)s.transform
                    : (RectTransform)s.transform;
                rect.GetWorldCorners(corners);
                left = Mathf.Min(left, host.InverseTransformPoint(corners[0]).x);
            }

            // With no qualifying control, the left edge falls back to 300 units left of the host's
            // right edge.
            return left != float.MaxValue ? left : host.rect.xMax - 300f;
        }

        /// <summary>
        /// Estimates each chip as characters × size × 0.62 + 10, with 3 units between chips. The
        /// whole list is returned if it fits. A multi-key combination that does not fit returns
        /// null, which hides the caption. A single value is cut short with an ellipsis, and any
        /// room under 24 also returns null.
        /// </summary>
        private static List<(string, bool)> FitValue(List<(string name, bool duplicate)> keys,
            float room, float size)
        {
            if (room < 24f) return null;
            float Chip(string text) => text.Length * size * 0.62f + DefaultGap;
            if (keys.Sum(k => Chip(k.name)) + 3f * (keys.Count - 1) <= room)
                return keys.Select(k => (k.name, k.duplicate)).ToList();
            if (keys.Count > 1) return null;

            string name = keys[0].name;
            // The -1 reserves space for the ellipsis. At size 14 each character is 8.68 wide, so a
            // room of 60 allows floor(50 / 8.68) - 1 = 4 characters followed by "…".
            int allowed = Mathf.FloorToInt((room - DefaultGap) / (size * 0.62f)) - 1;
            if (allowed < 2) return null;
            return new List<(string, bool)> { (name.Substring(0, Math.Min(name.Length, allowed)) + "…",
                keys[0].duplicate) };
        }

        /// <summary>
        /// The native warning is re-captured on every Bind, but the badge is built only once. The
        /// badge is a transparent clickable Image with a centred 9×9 rounded dot. Clicking it jumps
        /// to the conflicting row, hovering explains the conflict, gamepads can select it, and it
        /// starts hidden.
        /// </summary>
        private void BindConflicts(InputBindingSettingUI binding)
        {
            _nativeWarning = binding.DuplicateWarningText;
            if (_chip != null || _cell?.m_text == null) return;
            // The badge is parented to the key box, or to the binding row when there is no key
            // box.
            RectTransform host = (RectTransform)(binding.transform.Find("Key Button Input")
                                                 ?? binding.transform);
            GameObject go = new("MCE_KeyConflict", typeof(RectTransform), typeof(Image),
                typeof(Button));
            _chip = (RectTransform)go.transform;
            _chip.SetParent(host, false);
            Image image = go.GetComponent<Image>();
            // The transparent image still serves as the Button's target graphic, while only the
            // dot is visible.
            image.color = Color.clear;
            RoundedChip dot = new GameObject("Badge", typeof(RectTransform))
                .AddComponent<RoundedChip>();
            dot.transform.SetParent(_chip, false);
            dot.color = ConflictColor;
            dot.raycastTarget = false;
            dot.rectTransform.pivot = dot.rectTransform.anchorMax = dot.rectTransform.anchorMin =
                new Vector2(0.5f, 0.5f);
            dot.rectTransform.sizeDelta = new Vector2(9f, 9f);
            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(JumpToConflict);
            go.AddComponent<ConflictHover>().Owner = this;
            GamepadSupport.MarkSelectable(go);
            go.SetActive(false);
        }

        /// <summary>
        /// Called with the result of a duplicate-key check. The text is kept only when a duplicate
        /// exists, and the native warning is hidden so that only the badge reports it.
        /// </summary>
        internal void OnDuplicatesRecomputed(bool duplicate, string text)
        {
            _conflicts = duplicate ? text : "";
            if (_nativeWarning != null && _nativeWarning.gameObject.activeSelf)
                _nativeWarning.gameObject.SetActive(false);
            _conflictDirty = true;
        }

        private void RefreshConflict()
        {
            if (_chip == null || _nativeWarning == null || _cell == null || _cell.m_text == null)
                return;
            // If the native warning has become visible, its text is taken over and the warning is
            // hidden again.
            if (_nativeWarning.gameObject.activeSelf)
            {
                _conflicts = _nativeWarning.text;
                _nativeWarning.gameObject.SetActive(false);
                _conflictDirty = true;
            }

            if (!_conflictDirty) return;
            _conflictDirty = false;
            bool conflicts = _conflicts.Length > 0;
            // Changing the badge's visibility also resets _laidOutWidth, so the default caption is
            // laid out again on the next frame.
            if (_chip.gameObject.activeSelf != conflicts)
            {
                _chip.gameObject.SetActive(conflicts);
                _laidOutWidth = -1;
            }
            if (!conflicts) return;
            // The badge is an 18×18 square in the key box's top-right corner, inset by one unit.
            _chip.pivot = _chip.anchorMax = _chip.anchorMin = new Vector2(1f, 1f);
            _chip.sizeDelta = new Vector2(ButtonHeight, ButtonHeight);
            _chip.anchoredPosition = new Vector2(-1f, -1f);
        }

        /// <summary>
        /// Drops everything up to the first full-width or ASCII colon and puts each comma-separated
        /// name on its own line. For example, "Duplicate: A, B" gives "A\nB" between the heading
        /// and the hint.
        /// </summary>
        internal string Explanation()
        {
            string message = _conflicts;
            int colon = message.IndexOf('：');
            if (colon < 0) colon = message.IndexOf(':');
            if (colon >= 0) message = message.Substring(colon + 1).Trim();
            return Loc.T("Same key as:", "与这些快捷键重复：", "與這些快捷鍵重複：") + "\n" +
                   message.Replace(", ", "\n").Replace("，", "\n") + "\n" +
                   Loc.T("Click or press A to jump there.", "点击或按 A 跳到对方。", "點擊或按 A 跳到對方。");
        }

        /// <summary>
        /// Focuses the conflicting row directly if it is already spawned and active. Otherwise it
        /// switches to the tab whose category matches the other property and waits for that row to
        /// appear. The coroutine runs on the menu, so deactivating this row during the tab switch
        /// does not stop it.
        /// </summary>
        internal void JumpToConflict()
        {
            if (_property == null) return;
            ModSettingsMenu menu = GetComponentInParent<ModSettingsMenu>(true)
                                   ?? FindAnyObjectByType<ModSettingsMenu>();
            if (menu == null) return;
            SettingsUICell other = FindConflictCell(menu);
            if (other != null) { Focus(other); return; }
            IBepInExProperty otherProperty = OtherProperty(menu);
            if (otherProperty == null || menu.ModTabController == null ||
                menu.ModTabs == null) return;
            ModdedTABSButton categoryButton = menu.ModTabController.Tabs
                .Select(t => t != null ? t.GetComponent<ModdedTABSButton>() : null)
                .FirstOrDefault(b => b != null && b.category == otherProperty.GetCategory());
            if (categoryButton == null) return;
            menu.ModTabs.Select(categoryButton);
            menu.StartCoroutine(FocusLater(menu, otherProperty));
        }

        /// <summary>
        /// Checks once per frame, after yielding, for up to 30 frames, and gives up without any
        /// message if the row never appears.
        /// </summary>
        private IEnumerator FocusLater(ModSettingsMenu menu, IBepInExProperty otherProperty)
        {
            for (int frame = 0; frame < 30; frame++)
            {
                yield return null;
                foreach (SettingsUICell cell in menu.m_spawnedCells)
                {
                    if (cell == null || !cell.gameObject.activeInHierarchy) continue;
                    if (Property(cell) != otherProperty) continue;
                    Focus(cell);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Returns the first active spawned row whose property is the same object as the
        /// conflicting property.
        /// </summary>
        private SettingsUICell FindConflictCell(ModSettingsMenu menu)
        {
            IBepInExProperty other = OtherProperty(menu);
            if (other == null) return null;
            foreach (SettingsUICell cell in menu.m_spawnedCells)
            {
                if (cell == null || !cell.gameObject.activeInHierarchy) continue;
                IBepInExProperty p = Property(cell);
                if (p == other) return cell;
            }

            return null;
        }

        /// <summary>
        /// Treats two settings as clashing when their displayed binding text is equal, and returns
        /// the first such setting other than this one. An unbound setting has empty text and never
        /// matches.
        /// </summary>
        private IBepInExProperty OtherProperty(ModSettingsMenu menu)
        {
            if (_property == null || menu.settings == null) return null;
            string mine = KeyText(_property);
            if (mine.Length == 0) return null;
            foreach (IBepInExProperty setting in menu.settings)
            {
                if (setting == _property) continue;
                if (KeyText(setting) == mine) return setting;
            }

            return null;
        }

        /// <summary>
        /// Only KeyCode and key-path settings produce text. Other settings, None or empty values,
        /// and any exception all give "".
        /// </summary>
        private static string KeyText(IBepInExProperty property)
        {
            try
            {
                if (property is BepInExKeyCode code)
                    return code.Value == KeyCode.None
                        ? "" : InputBindingDisplay.GetSpriteTagText(code.Value);
                if (property is BepInExKeyPath path)
                    return string.IsNullOrEmpty(path.Value)
                        ? "" : InputBindingDisplay.GetSpriteTagText(path.Value);
            }
            catch
            {
            }

            return "";
        }

        private static void Focus(SettingsUICell cell)
        {
            InputBindingSettingUI binding = cell.m_settingsContentParent != null
                ? cell.m_settingsContentParent.GetComponentInChildren<InputBindingSettingUI>(true)
                : null;
            // Selects the binding row when there is one, otherwise the cell itself.
            GameObject target =
                binding != null ? binding.gameObject : cell.gameObject;
            ScrollRect scroll = cell.GetComponentInParent<ScrollRect>();
            if (scroll != null && scroll.content != null && scroll.viewport != null)
            {
                Vector3[] cellCorners = new Vector3[4];
                ((RectTransform)cell.transform).GetWorldCorners(cellCorners);
                // Content space grows downward, so the negated y of the cell's top-left corner is
                // its distance from the top of the content.
                float cellTop = -scroll.content.InverseTransformPoint(cellCorners[1]).y;
                float scrollable = scroll.content.rect.height - scroll.viewport.rect.height;
                // Scrolls so the cell's top sits 20 units below the top of the viewport. For
                // example, content 1000 and viewport 400 give scrollable 600, and cellTop 320
                // gives 1 - 300/600 = 0.5.
                if (scrollable > 1f)
                    scroll.verticalNormalizedPosition =
                        Mathf.Clamp01(1f - (cellTop - 20f) / scrollable);
            }

            cell.GetComponentInParent<GamepadSupport.PanelFocus>()?.EnterOptions();
            EventSystem.current?.SetSelectedGameObject(target);
            ConflictFlash.Play(cell);
        }
    }

    /// <summary>The default key of a key setting as chips, one per key of the combination.</summary>
    internal static List<(string name, bool duplicate)> KeyValues(ConfigEntryBase entry)
    {
        if (!IsKeySetting(entry) || entry.DefaultValue == null) return null;
        // The text is split on '+' and trimmed, so a combination such as "LeftControl + F" becomes
        // two parts, each passed to KeyChips.Describe.
        string text = entry.DefaultValue is KeyboardShortcut shortcut
            ? shortcut.ToString()
            : Convert.ToString(entry.DefaultValue) ?? "";
        if (text.Length == 0 || text.Equals("None", StringComparison.OrdinalIgnoreCase))
            return null;
        return text.Split('+')
            .Select(part => part.Trim())
            .Where(part => part.Length > 0)
            .Select(KeyChips.Describe)
            .ToList();
    }

    /// <summary>
    /// Entries tagged "Hidden" are excluded. KeyCode, Key, GamepadButton and KeyboardShortcut types
    /// count as key settings. A string counts only when its default is an input path or every
    /// acceptable value is a key name.
    /// </summary>
    private static bool IsKeySetting(ConfigEntryBase entry)
    {
        if (entry.Description?.Tags?.Any(t => t is string s &&
                s.Equals("Hidden", StringComparison.OrdinalIgnoreCase)) == true)
            return false;
        Type type = entry.SettingType;
        if (type == typeof(KeyCode) || type == typeof(Key) ||
            type == typeof(UnityEngine.InputSystem.LowLevel.GamepadButton) ||
            type == typeof(KeyboardShortcut))
            return true;
        if (type != typeof(string)) return false;
        if (IsInputPath(Convert.ToString(entry.DefaultValue) ?? "")) return true;
        var acceptable = entry.Description?.AcceptableValues as AcceptableValueList<string>;
        if (acceptable is { AcceptableValues.Length: > 0 })
            return acceptable.AcceptableValues.All(IsNamedKey);
        return false;
    }

    /// <summary>
    /// Blank and "None" values count as key names, so a "None" option does not disqualify a list.
    /// Parsing ignores case, and IsDefined rejects numeric strings that TryParse would accept as
    /// undefined values.
    /// </summary>
    private static bool IsNamedKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Equals("None", StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (Type type in new[] { typeof(KeyCode), typeof(Key) })
            if (Enum.TryParse(type, value, true, out object key) && Enum.IsDefined(type, key)) return true;
        return Enum.TryParse(value, true, out UnityEngine.InputSystem.LowLevel.GamepadButton button) && Enum.IsDefined(typeof(UnityEngine.InputSystem.LowLevel.GamepadButton), button);
    }

    private static bool IsInputPath(string path)
    {
        // Accepts the "<Device>/control" and "/Device/control" forms, then rebuilds the
        // angle-bracket form before validating it.
        Match match = Regex.Match(path,
            @"^(?:<(?<d>[A-Za-z0-9_-]+)>|/(?<d>[A-Za-z0-9_-]+))/(?<c>[A-Za-z0-9/_-]+)$",
            RegexOptions.IgnoreCase);
        if (!match.Success) return false; // arbitrary strings are not input paths
        try { return InputBindingPath.IsValid("<" + match.Groups["d"].Value + ">/" + match.Groups["c"].Value); }
        catch { return false; }
    }

    /// <summary>
    /// Booleans map to localized on/off text. Floats and doubles keep up to three decimals, so
    /// 0.5000 becomes "0.5" and 1.23456 becomes "1.235". A shortcut without a main key shows None.
    /// Other text longer than 24 characters is cut to 23 characters plus "…".
    /// </summary>
    internal static string DefaultText(ConfigEntryBase entry)
    {
        object value = entry.DefaultValue;
        if (value == null) return null;
        if (value is bool b) return b ? Loc.Get("META_ON") : Loc.Get("META_OFF");
        if (value is float f) return f.ToString("0.###");
        if (value is double d) return d.ToString("0.###");
        if (value is KeyboardShortcut shortcut)
            return shortcut.MainKey != KeyCode.None
                ? KeyChips.LocalizeKeys(shortcut.ToString())
                : Loc.T("None", "无", "無");
        if (value is KeyCode key) return KeyChips.LocalName(key.ToString());
        string text = Convert.ToString(value) ?? "";
        if (text.Length == 0) return Loc.T("(empty)", "（空）", "（空）");
        return text.Length <= 24 ? text : text.Substring(0, 23) + "…";
    }

    /// <summary>
    /// The static flag allows only the first warning to be logged; later messages are dropped.
    /// </summary>
    internal static void WarnOnce(string message)
    {
        if (_warned) return;
        _warned = true;
        Plugin.Log.LogWarning(message);
    }
}
