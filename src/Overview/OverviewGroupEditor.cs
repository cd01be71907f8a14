/*
 * Builds and runs the form for creating, editing or removing one overview group: name, parent,
 * description, theme colour and which mods belong to it. Show builds the whole form from the
 * repository state and records a baseline of every editable value, and HasDirty compares the live
 * values against that baseline. Swatch edits, member checkboxes and parent picks only change
 * fields on this instance. Commit writes them into the repository state, restores a snapshot if
 * anything throws, and then closes or reopens the form. Secondary confirmation panels lock the
 * main form while open and give back its focus when closed. A static registry lets other code ask
 * whether any editor is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

// Edit an existing group, create a new group, or select its theme. Every change is held
// until this group's Save commits.
internal sealed class OverviewGroupEditor : IDisposable
{
    private readonly OverviewRepository _repository;
    private readonly IReadOnlyList<OverviewMod> _mods;
    /// <summary>
    /// Callback that shows user-facing messages, such as validation errors, save results and
    /// failure text.
    /// </summary>
    private readonly Action<string> _status;
    /// <summary>
    /// Invoked only after a commit has succeeded and the form has closed, so the caller can
    /// re-render.
    /// </summary>
    private readonly Action _saved;
    /// <summary>
    /// When set, the form fills this host instead of a dimmed full-screen modal, Cancel becomes
    /// "Reset draft", and after a commit the editor reopens inside it.
    /// </summary>
    private readonly RectTransform _embeddedHost;
    /// <summary>
    /// Root object of the open form; IsOpen, HasDirty and the close paths all key off whether it is
    /// null.
    /// </summary>
    private GameObject _modal;
    private GameObject _secondary;
    /// <summary>
    /// CanvasGroup on the main dialog panel; switched off while a secondary panel is shown so
    /// clicks and navigation cannot reach the form underneath.
    /// </summary>
    private CanvasGroup _formCanvas;
    /// <summary>
    /// CanvasGroup of the nearest PublicationNavigation ancestor, disabled while a secondary panel
    /// is open; _secondaryWasInteractive holds its earlier state so CloseSecondary can restore it
    /// exactly.
    /// </summary>
    private CanvasGroup _secondaryBase;
    private bool _secondaryWasInteractive;
    /// <summary>
    /// Set only by the add-colour panel; reports whether its input differs from its starting text,
    /// and feeds both HasDirty and RequestCloseSecondary.
    /// </summary>
    private Func<bool> _secondaryDirty;
    /// <summary>
    /// The control that had focus before a secondary panel opened, given focus again when that
    /// panel closes normally.
    /// </summary>
    private GameObject _secondarySelection;
    /// <summary>
    /// Registry behind AnyOpen; Show adds the instance and Close removes it, so a disposed editor
    /// drops out.
    /// </summary>
    private static readonly HashSet<OverviewGroupEditor> OpenEditors = new();
    private OverviewGroup _group;
    private TMP_InputField _name;
    private TMP_InputField _description;
    /// <summary>
    /// Always kept as a normalised "#RRGGBB" string when set through Show, the picker or the
    /// add-colour panel; it is compared case-insensitively everywhere.
    /// </summary>
    private string _color = "#7CC7E6";
    private string _parentId = "";
    private string _initialParentId = "";
    /// <summary>
    /// One-shot parent for the next new group: Show reads it when no group is passed and then
    /// clears it, so a later Show without a group starts at the top level.
    /// </summary>
    internal string NewGroupParent = "";
    private TextMeshProUGUI _colorCaption;
    private RectTransform _palette;
    private Image _colorPreview;
    private TextMeshProUGUI _parentCaption;
    /// <summary>
    /// Working copy of the repository's custom colours; it is written back only on commit.
    /// </summary>
    private readonly List<string> _custom = new();
    /// <summary>
    /// Candidate ids whose checkbox is ticked; keys match _candidates.
    /// </summary>
    private readonly HashSet<string> _checked = new(StringComparer.Ordinal);
    /// <summary>
    /// Mods the member lists can show, keyed by Id or, when that is empty, Guid; only current
    /// members and mods whose group id is empty or points at no existing group qualify.
    /// </summary>
    private readonly Dictionary<string, OverviewMod> _candidates = new(StringComparer.Ordinal);
    /// <summary>
    /// Baseline values captured at the end of Show; HasDirty compares the live form against them.
    /// </summary>
    private string _initialName = "";
    private string _initialDescription = "";
    private string _initialColor = "";
    private readonly HashSet<string> _initialCustom = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _initialChecked = new(StringComparer.Ordinal);

    public bool IsOpen => _modal != null;
    /// <summary>
    /// True when any registered editor still has its modal; editors that were closed but not yet
    /// removed are skipped by the IsOpen check.
    /// </summary>
    internal static bool AnyOpen
    {
        get
        {
            foreach (var editor in OpenEditors)
                if (editor.IsOpen) return true;
            return false;
        }
    }
    /// <summary>
    /// The &amp;&amp; terms bind before ?:, so when the editor is open and any field differs from
    /// its baseline, the result is true. When every field matches, the result comes from the
    /// secondary panel's dirty check. When the editor is closed, it is false. Example: an untouched
    /// form with "#abc" typed into the add-colour box reports dirty through _secondaryDirty.
    /// </summary>
    public bool HasDirty => IsOpen && (_name?.text ?? "") == _initialName &&
                            (_description?.text ?? "") == _initialDescription &&
                            string.Equals(_color, _initialColor, StringComparison.OrdinalIgnoreCase) &&
                            _initialCustom.SetEquals(_custom) && _initialChecked.SetEquals(_checked) &&
                            string.Equals(_parentId, _initialParentId, StringComparison.Ordinal) ? _secondaryDirty?.Invoke() == true : IsOpen;

    internal OverviewGroupEditor(OverviewRepository repository, IReadOnlyList<OverviewMod> mods, Action<string> status, Action saved)
    {
        _repository = repository; _mods = mods; _status = status; _saved = saved;
    }

    /// <summary>
    /// Rebuilds the form for the given group, or for a new group when it is null. An already open
    /// modal is reused and emptied rather than destroyed, which keeps its position in the
    /// navigation tree and skips the initial input focus. The repository state is read fresh each
    /// time.
    /// </summary>
    internal void Show(OverviewGroup group)
    {
        // Children are deactivated before Destroy because Unity destroys them only at the end of
        // the frame; without that, the old and new forms would both be visible and navigable for
        // one frame.
        var existing = _modal == null ? null : _modal.transform as RectTransform;
        var keepEmbeddedHost = existing != null;
        if (existing != null)
        {
            PublicationNavigation.Preserve(existing);
            CloseSecondary(false);
            foreach (Transform child in existing)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
        else Close();
        // A fresh standalone modal first closes whatever modal OverviewUi currently shows, so two
        // overlays never stack.
        if (_embeddedHost == null && !keepEmbeddedHost) OverviewUi.CloseModal();
        var parent = _embeddedHost ?? OverviewUi.ModalParent;
        // With no place to attach the form, nothing is built and the editor stays closed.
        if (parent == null) return;
        _group = group;
        // The group's own parent wins; for a new group the one-shot NewGroupParent is used and
        // then cleared.
        _parentId = group?.parentId ?? NewGroupParent;
        NewGroupParent = "";
        // The id may have been deleted between the list render and this edit, which would
        // then silently move the group to a top-level position on save.
        if (_parentId.Length > 0 && !new GroupTree(_repository.State.groups).Contains(_parentId))
            _parentId = "";
        // Colour order: the group's stored colour, else the palette suggestion for a new group
        // under _parentId. If normalisation rejects the value, the hard-coded default is used.
        _color = NormalizeColor(group?.color ?? GroupPalette.ForNewGroup(_repository.State.groups, _parentId)) ?? "#7CC7E6";
        _custom.Clear();
        // Stored custom colours are normalised, unparsable entries are dropped and
        // case-insensitive duplicates are removed, so "#aabbcc" and "#AABBCC" become one swatch.
        _custom.AddRange((_repository.State.customColors ?? new List<string>()).Select(NormalizeColor)
            .Where(c => c != null).Distinct(StringComparer.OrdinalIgnoreCase));
        _checked.Clear(); _candidates.Clear();
        foreach (var mod in _mods)
        {
            var currentMember = group != null && mod.Rule.groupId == group.id;
            // A group pointer may outlive its target (manual edit, version skew). Such drift
            // is not visible in the browse-mode grid, so its members must have an actionable
            // place: the modal, where saving this group takes them over.
            var orphaned = string.IsNullOrEmpty(mod.Rule.groupId) ||
                !_repository.State.groups.Any(g => g.id == mod.Rule.groupId);
            if (!currentMember && !orphaned) continue;
            // Mods with neither Id nor Guid cannot be addressed by GetRule on commit, so they are
            // skipped. When two mods share an id, only the first one is kept.
            var id = string.IsNullOrEmpty(mod.Id) ? mod.Guid : mod.Id;
            if (string.IsNullOrEmpty(id) || _candidates.ContainsKey(id)) continue;
            _candidates.Add(id, mod); if (currentMember) _checked.Add(id);
        }
        // The standalone form sits on a 78% black backdrop; inside an embedded host the modal
        // itself takes the dialog brown.
        var modal = existing ?? OverviewUi.Panel("MCE_GroupEditor", parent, _embeddedHost == null
                ? ModConfigLook.Surface(new Color(0, 0, 0, 0.78f)) : OverviewUi.Brown);
        OverviewUi.Fill(modal);
        modal.SetAsLastSibling();
        _modal = modal.gameObject;
        OpenEditors.Add(this);
        // The modal root is forced interactive because a reused modal may still carry a
        // CanvasGroup state from an earlier secondary panel.
        var modalGroup = modal.GetComponent<CanvasGroup>() ?? modal.gameObject.AddComponent<CanvasGroup>();
        modalGroup.blocksRaycasts = true;
        modalGroup.interactable = true;
        PublicationNavigation.Attach(modal);
        var panel = OverviewUi.Panel("GroupDialog", modal, OverviewUi.Brown);
        _formCanvas = panel.gameObject.AddComponent<CanvasGroup>();
        // The standalone dialog fills 76% of the width and 86% of the height, centred; embedded,
        // it fills the host exactly.
        panel.anchorMin = _embeddedHost == null ? new Vector2(0.12f, 0.07f) : Vector2.zero;
        panel.anchorMax = _embeddedHost == null ? new Vector2(0.88f, 0.93f) : Vector2.one;
        panel.offsetMin = panel.offsetMax = Vector2.zero;
        TopStretch(OverviewUi.Text(panel, group == null ? T("Create group", "创建分组", "創建分組") : T("Edit group", "编辑分组", "編輯分組"), 34).rectTransform,
            20, 15, 42, 40);
        // Controls must never extend under the separate button row; without a scroll region the
        // palette and footer overlap and obscure every button.
        var scrollHost = OverviewUi.Rect("GroupScroll", panel);
        OverviewUi.Fill(scrollHost);
        // The 66px insets at the top and bottom keep the scroll area clear of the title and the
        // bottom button row.
        scrollHost.offsetMin = new Vector2(22, 66);
        scrollHost.offsetMax = new Vector2(-22, -66);
        var scroll = scrollHost.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false; scroll.vertical = true; scroll.scrollSensitivity = 40f;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        var viewport = OverviewUi.Rect("Viewport", scrollHost);
        OverviewUi.Fill(viewport);
        // Leave room for the visible scroll track.
        viewport.offsetMax = new Vector2(-18, 0);
        viewport.gameObject.AddComponent<Image>().color = Color.clear;
        viewport.gameObject.AddComponent<RectMask2D>();
        scroll.viewport = viewport;
        var content = OverviewUi.Rect("Content", viewport);
        // The content is pinned to the top edge with a top-left pivot, so the ContentSizeFitter
        // grows it downward and a scroll position of 1 shows its top.
        content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one; content.pivot = new Vector2(0, 1);
        content.sizeDelta = Vector2.zero;
        scroll.content = content;
        var contentLayout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        contentLayout.childControlWidth = true; contentLayout.childControlHeight = true;
        contentLayout.childForceExpandHeight = false; contentLayout.childForceExpandWidth = true;
        contentLayout.spacing = 10;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        BuildScrollbar(scrollHost, scroll);
        // The quick switch to another group only appears when creating a group in a standalone
        // modal and some group already exists.
        if (_embeddedHost == null && group == null && _repository.State.groups.Count > 0)
        {
            Heading(content, T("Edit an existing group", "编辑现有分组", "編輯現有分組"));
            var gridHost = Grid(content, "ExistingGroups", new Vector2(150, 36));
            // Tooltips are not available, so hovering or keyboard-focusing a group shows its
            // full name here.
            var nameHint = T("Hover or focus a group to see its full name.", "悬停或聚焦分组，可在此查看完整名称。", "懸停或聚焦分組，可在此檢視完整名稱。");
            var fullName = OverviewUi.Text(content, nameHint, 18);
            fullName.color = OverviewUi.Muted;
            fullName.textWrappingMode = TextWrappingModes.Normal;
            fullName.margin = Vector4.zero;
            Height(fullName.gameObject, 32);
            // Replaces the hint text and grows its row to fit the wrapped text, with a floor of
            // 32px and 6px of padding. The width is clamped to at least 1 so measuring before
            // layout never divides into a zero-width box.
            void ShowHint(string value)
            {
                if (fullName == null) return;
                fullName.text = value;
                var width = Mathf.Max(1f, content.rect.width);
                var layout = fullName.GetComponent<LayoutElement>();
                layout.minHeight = layout.preferredHeight = Mathf.Max(32f,
                    Mathf.Ceil(fullName.GetPreferredValues(value, width, float.PositiveInfinity).y) + 6f);
            }
            var gridTree = new GroupTree(_repository.State.groups);
            foreach (var choice in gridTree.Flat)
            {
                // Each button is labelled with the full path joined by " › " and goes through
                // RequestChangeGroup, so an unsaved draft asks before it is replaced.
                var button = OverviewUi.Button(gridHost, gridTree.Path(choice.id, " › "), () => RequestChangeGroup(choice), 150, 36, UiActionRole.Edit);
                var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
                label.textWrappingMode = TextWrappingModes.NoWrap; label.overflowMode = TextOverflowModes.Ellipsis;
                label.margin = new Vector4(12, 0, 12, 0); label.alignment = TextAlignmentOptions.Midline;
                var hover = button.gameObject.AddComponent<OverviewHover>();
                hover.Enter = () => ShowHint(gridTree.Path(choice.id, " › "));
                // Leaving the button with the mouse keeps the hint while the same button still
                // holds keyboard or gamepad focus; focus loss always resets it.
                hover.Exit = () => { if (EventSystem.current?.currentSelectedGameObject != button.gameObject) ShowHint(nameHint); };
                var focus = button.gameObject.AddComponent<OverviewHotkeyFocus>();
                focus.Selected = hover.Enter; focus.Deselected = () => ShowHint(nameHint);
                GamepadSupport.MarkSelectable(button.gameObject, scroll, button.transform as RectTransform, true);
            }
        }
        Heading(content, group == null ? T("New group name", "新建分组名称", "新建分組名稱") : T("Group name", "分组名称", "分組名稱"));
        // A new group starts with a numbered suggestion. ChooseParent later rewrites it only while
        // it still equals the suggestion for the current parent.
        _name = OverviewUi.Input(content, group?.name ?? SuggestedName(_parentId));
        _name.characterLimit = 80;
        Height(_name.gameObject, 45);
        Heading(content, T("Parent group", "上级分组", "上級分組"));
        var parentRow = OverviewUi.Rect("ParentRow", content); Height(parentRow.gameObject, 40);
        // The parent is chosen through a picker, never typed, so only ids offered by ChooseParent
        // can enter _parentId.
        var parentButton = OverviewUi.Button(parentRow, "", ChooseParent, 320, 36, UiActionRole.Neutral);
        OverviewUi.Place(parentButton.transform as RectTransform, 0, 2, 320, 36);
        _parentCaption = parentButton.GetComponentInChildren<TextMeshProUGUI>(true);
        _parentCaption.overflowMode = TextOverflowModes.Ellipsis; _parentCaption.textWrappingMode = TextWrappingModes.NoWrap;
        var parentHelp = OverviewUi.Text(parentRow, T("Groups nest at most three levels.", "分组最多嵌套三层。", "分組最多巢狀三層。"), 16);
        parentHelp.color = OverviewUi.Muted;
        // Clip the hint to the space right of the 320px picker so it never overlaps its label.
        OverviewUi.PlaceClipped(parentHelp, 332, 10, 400, 24);
        RefreshParentCaption();
        Heading(content, T("Group description (optional)", "分组描述（可选，显示为浅色小字）", "分組描述（可選，顯示為淺色小字）"));
        _description = OverviewUi.Input(content, group?.description ?? "");
        Height(_description.gameObject, 45);
        Heading(content, T("Theme color", "主题颜色", "主題顏色"));
        _palette = Grid(content, "Palette", new Vector2(42, 42));
        RebuildPalette();
        var selected = OverviewUi.Rect("SelectedColor", content); Height(selected.gameObject, 32);
        // The preview swatch and caption are kept in step by SelectColor and by ChooseParent's
        // colour-following branch.
        var preview = OverviewUi.Panel("ColorPreview", selected, Parse(_color)); OverviewUi.Place(preview, 0, 2, 25, 25);
        _colorPreview = preview.GetComponent<Image>();
        _colorCaption = OverviewUi.Text(selected, _color, 21);
        TopStretch(_colorCaption.rectTransform, 38, 1, 30, 42);
        var help = OverviewUi.Text(content, T("Changes apply only when saved.", "保存后才会提交；取消勾选的当前成员会移到未分组。", "保存後才會提交；取消勾選的當前成員會移到未分組。"), 18);
        Height(help.gameObject, 46); help.textWrappingMode = TextWrappingModes.Normal;
        // Existing groups get two lists, current members and unassigned mods; a new group only
        // gets the second.
        if (group != null) Members(content, group, true);
        Members(content, group, false);
        OverviewUi.Bottom(OverviewUi.Button(panel, T("Save", "保存", "儲存"), () => Save(), 130, 38, UiActionRole.Commit).transform as RectTransform, 20, 17);
        // Inside a host the second button reloads the last saved state of the group instead of
        // closing, as RequestClose's discard action shows.
        OverviewUi.Bottom(OverviewUi.Button(panel, _embeddedHost == null ? T("Cancel", "取消", "取消") : T("Reset draft", "撤销修改", "撤銷修改"), RequestClose, 130, 38, UiActionRole.Neutral).transform as RectTransform, 160, 17);
        if (group != null)
        {
            var removeGroup = OverviewUi.Button(panel, T("Remove group", "删除分组", "刪除分組"), ConfirmRemoveGroup, 140, 38, UiActionRole.Danger).transform as RectTransform;
            removeGroup.anchorMin = removeGroup.anchorMax = removeGroup.pivot = new Vector2(1, 0);
            removeGroup.anchoredPosition = new Vector2(-20, 17);
        }
        // Layout is rebuilt immediately so the content height is known before the scroll position
        // is reset to the top.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        scroll.verticalNormalizedPosition = 1f;
        // Baselines are read from the built controls after construction, so values that Show
        // itself put in place, such as a suggested name, do not count as edits.
        _initialName = _name.text; _initialDescription = _description.text; _initialColor = _color; _initialParentId = _parentId;
        _initialCustom.Clear(); _initialCustom.UnionWith(_custom); _initialChecked.Clear(); _initialChecked.UnionWith(_checked);
        PublicationNavigation.Invalidate(modal);
        // A reused modal keeps its current focus; a fresh one puts the cursor in the name field.
        if (!keepEmbeddedHost) OverviewUi.FocusInput(_name);
    }

    /// <summary>
    /// Recreates every swatch, so the check mark and delete buttons always match _color and
    /// _custom. The built-in palette comes first, then custom colours, with case-insensitive
    /// duplicates removed. A trailing tile opens the add-colour panel.
    /// </summary>
    private void RebuildPalette()
    {
        if (_palette == null) return;
        PublicationNavigation.Preserve(_palette);
        // The old swatches are deactivated before deferred destruction, so the grid does not
        // briefly lay out old and new tiles together.
        foreach (Transform child in _palette)
        {
            child.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(child.gameObject);
        }
        foreach (var value in OverviewUi.Palette.Concat(_custom).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var swatch = OverviewUi.Panel("ColorSwatch_" + value, _palette, Parse(value));
            var b = swatch.gameObject.AddComponent<Button>();
            b.targetGraphic = swatch.GetComponent<Image>();
            b.onClick.AddListener(() => SelectColor(value));
            if (_custom.Contains(value, StringComparer.OrdinalIgnoreCase) &&
                !OverviewUi.Palette.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                // Only custom swatches may be deleted; the button stays hidden until hover.
                var remove = OverviewUi.Button(swatch, "×", () => ConfirmRemoveColor(value), 21, 21, UiActionRole.Danger);
                // Swatches are only 42px; keep the deletion affordance visibly small.
                foreach (var label in remove.GetComponentsInChildren<TMP_Text>(true)) label.gameObject.SetActive(false);
                // The button's own labels are hidden and replaced by a single glyph that fills it,
                // so the cross stays centred in the 21px square.
                var glyph = OverviewUi.Text(remove.transform, "×", 19);
                OverviewUi.Fill(glyph.rectTransform);
                glyph.alignment = TextAlignmentOptions.Center;
                var rt = remove.transform as RectTransform;
                rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.one;
                // Anchored to the top-right corner and pushed 5px outward, the delete button sits
                // partly over the swatch edge.
                rt.anchoredPosition = new Vector2(5, 5);
                // The button starts hidden, and the hover component is handed the object it should
                // reveal.
                remove.gameObject.SetActive(false);
                swatch.gameObject.AddComponent<OverviewGroupEditorSwatchHover>().Remove = remove.gameObject;
            }
            if (string.Equals(value, _color, StringComparison.OrdinalIgnoreCase))
            {
                var mark = OverviewUi.Text(swatch, "✓", 25);
                OverviewUi.Fill(mark.rectTransform);
                mark.alignment = TextAlignmentOptions.Center;
                // The check mark colour is picked for contrast: swatches brighter than 0.55 in
                // grayscale get the dark brown mark and darker ones get ivory.
                mark.color = Parse(value).grayscale > 0.55f ? OverviewUi.Brown : OverviewUi.Ivory;
            }
        }
        var add = OverviewUi.Panel("AddColor", _palette, ModConfigLook.Surface(new Color(.11f, .10f, .08f, .98f)));
        var addButton = add.gameObject.AddComponent<Button>();
        addButton.targetGraphic = add.GetComponent<Image>();
        addButton.onClick.AddListener(AskColor);
        // A compact pencil, drawn with the same UI renderer as other overview icons.
        var pencil = OverviewUi.Rect("AddColorPencil", add);
        pencil.anchorMin = pencil.anchorMax = pencil.pivot = Vector2.one;
        pencil.anchoredPosition = new Vector2(-2, -2);
        pencil.sizeDelta = new Vector2(15, 15);
        var pencilGraphic = pencil.gameObject.AddComponent<OverviewIconGraphic>();
        pencilGraphic.Kind = "pencil";
        pencilGraphic.color = OverviewUi.Ivory;
        // The pencil ignores raycasts, so clicks on it fall through to the add tile's button.
        pencilGraphic.raycastTarget = false;
        // The adaptive grid is refreshed after the children change so its height follows the new
        // swatch count.
        _palette.GetComponent<OverviewGroupEditorGrid>().Refresh();
    }

    /// <summary>
    /// Only the local draft changes; nothing reaches the repository until a commit.
    /// </summary>
    private void SelectColor(string value)
    {
        _color = value;
        if (_colorCaption != null) _colorCaption.text = value;
        if (_colorPreview != null) _colorPreview.color = Parse(value);
        RebuildPalette();
    }

    /// <summary>
    /// Opens a secondary panel to enter a colour. A valid entry is added to the working custom list
    /// when neither the palette nor the list already has it, and is then selected. An invalid entry
    /// keeps the panel open and shows the accepted formats.
    /// </summary>
    private void AskColor()
    {
        var panel = Secondary(T("Add color", "新增颜色", "新增顏色"));
        Size(panel, 760, 330);
        var help = OverviewUi.Text(panel, T("Enter a color like #RRGGBB or 255,255,255.\nExample: #7CC7E6 (RRGGBB stands for hex digits).", "请输入类似 #RRGGBB 或 255,255,255 格式的颜色值。\n真实示例：#7CC7E6；RRGGBB 是格式占位，不是色值。", "請輸入類似 #RRGGBB 或 255,255,255 格式的顏色值。\n真實示例：#7CC7E6；RRGGBB 是格式占位，不是色值。"), 19);
        TopStretch(help.rectTransform, 20, 68, 88, 40);
        help.textWrappingMode = TextWrappingModes.Normal;
        var input = OverviewUi.Input(panel, "");
        input.characterLimit = 40;
        TopStretch(input.transform as RectTransform, 20, 162, 42, 40);
        var initialColor = input.text;
        // The panel counts as dirty as soon as the input differs from its starting text, so Escape
        // or Cancel asks before discarding a typed value.
        _secondaryDirty = () => !string.Equals(input.text, initialColor, StringComparison.Ordinal);
        var validation = OverviewUi.Text(panel, "", 17);
        TopStretch(validation.rectTransform, 20, 210, 46, 40);
        validation.textWrappingMode = TextWrappingModes.Normal;
        OverviewUi.Bottom(OverviewUi.Button(panel, T("Add", "添加", "添加"), () =>
        {
            // Example: "rgb(255, 128, 0)" and "255，128，0" both normalise to "#FF8000"; "256,0,0"
            // returns null because 256 does not fit in a byte.
            var value = NormalizeColor(input.text);
            if (value == null)
            {
                validation.text = T("Invalid color. Try #7CC7E6 or 255,255,255; each RGB value is 0–255.", "颜色值无效，请填写 #7CC7E6 或 255,255,255；每个 RGB 数值为 0–255。", "顏色值無效，請填寫 #7CC7E6 或 255,255,255；每個 RGB 數值為 0–255。");
                return;
            }
            if (!OverviewUi.Palette.Contains(value, StringComparer.OrdinalIgnoreCase) &&
                !_custom.Contains(value, StringComparer.OrdinalIgnoreCase)) _custom.Add(value);
            // The panel is closed before selecting so the palette rebuild happens with the main
            // form interactive again.
            CloseSecondary(); SelectColor(value);
        }, 125, 36, UiActionRole.Commit).transform as RectTransform, 20, 18);
        OverviewUi.Bottom(OverviewUi.Button(panel, T("Cancel", "取消", "取消"), RequestCloseSecondary, 125, 36).transform as RectTransform, 155, 18);
        OverviewUi.FocusInput(input);
    }
    /// <summary>
    /// Deleting a custom swatch only removes it from the working list; _color is left as is, even
    /// when it is the colour being removed.
    /// </summary>
    private void ConfirmRemoveColor(string color)
    {
        var panel = Secondary(T("Remove this custom color?", "确认删除此自定义颜色？", "確認刪除此自定義顏色？"));
        var help = OverviewUi.Text(panel, T("Only the palette entry is removed. Groups retain their color values.", "只移除色盘中的颜色，不删除分组或模组；已使用的色值保持不变。", "只移除色盤中的顏色，不刪除分組或模組；已使用的色值保持不變。"), 21);
        TopStretch(help.rectTransform, 20, 75, 78, 40); help.textWrappingMode = TextWrappingModes.Normal;
        OverviewUi.Bottom(OverviewUi.Button(panel, T("Remove", "删除", "刪除"), () =>
        {
            // The removal is case-insensitive, matching how swatches were deduplicated.
            _custom.RemoveAll(c => string.Equals(c, color, StringComparison.OrdinalIgnoreCase));
            CloseSecondary(); RebuildPalette();
        }, 125, 36, UiActionRole.Danger).transform as RectTransform, 20, 18);
        var cancel = OverviewUi.Button(panel, T("Cancel", "取消", "取消"), CloseSecondary, 125, 36);
        OverviewUi.Bottom(cancel.transform as RectTransform, 155, 18);
        // Focus starts on Cancel, so an accidental confirm key does not delete.
        EventSystem.current?.SetSelectedGameObject(cancel.gameObject);
    }
    private void ConfirmRemoveGroup()
    {
        var panel = Secondary(T("Remove this group?", "确认删除此分组？", "確認刪除此分組？"));
        var help = OverviewUi.Text(panel, T("Its mods and subgroups move up one level (to Ungrouped when it is a top-level group). No plugin files are removed.", "组内模组和子分组会上移一层（顶层分组的模组移到未分组），不删除任何插件文件。", "組內模組和子分組會上移一層（頂層分組的模組移到未分組），不刪除任何插件檔案。"), 21);
        TopStretch(help.rectTransform, 20, 75, 78, 40); help.textWrappingMode = TextWrappingModes.Normal;
        // Removal goes straight through Commit, so a name change or other edits made in the same
        // session are not applied.
        OverviewUi.Bottom(OverviewUi.Button(panel, T("Remove", "删除", "刪除"), () => Commit(true), 125, 36, UiActionRole.Danger).transform as RectTransform, 20, 18);
        var cancel = OverviewUi.Button(panel, T("Cancel", "取消", "取消"), CloseSecondary, 125, 36);
        OverviewUi.Bottom(cancel.transform as RectTransform, 155, 18);
        EventSystem.current?.SetSelectedGameObject(cancel.gameObject);
    }
    private void Save() => Commit(false);

    /// <summary>
    /// Applies the draft to the repository state and saves it when persist is true. Any exception
    /// inside rolls the in-memory state back and ends in a status message instead of propagating.
    /// With remove set, the group is deleted and its members move to its former parent. Otherwise
    /// the group is created or updated and membership follows the checkboxes.
    /// </summary>
    private void Commit(bool remove, bool persist = true)
    {
        var name = _name?.text.Trim() ?? "";
        // A blank or whitespace-only name blocks saving but not removal.
        if (!remove && name.Length == 0) { _status(T("Enter a group name.", "请填写分组名称。", "請填寫分組名稱。")); return; }
        try
        {
            // Groups are copied field by field so the restore is unaffected by later mutation of
            // the live objects. The rule list is copied as a list, and each rule's groupId is
            // recorded separately because rules are mutated in place.
            var previousGroups = _repository.State.groups.Select(g => new OverviewGroup { id = g.id, name = g.name, description = g.description, color = g.color, order = g.order, parentId = g.parentId }).ToList();
            var previousCustom = new List<string>(_repository.State.customColors ?? new List<string>());
            var previousRules = new List<OverviewModRule>(_repository.State.mods);
            var previousRuleValues = previousRules.Select(r => (r, r.groupId)).ToList();
            // The mod views' Rule references are also recorded, since the membership loop below
            // reassigns them.
            var previousViews = _mods.Select(m => (m, m.Rule, m.Rule.groupId)).ToList();
            try
            {
            // A null _group means a new group, which gets a fresh GUID in 32-character "N" format.
            var groupId = _group?.id ?? Guid.NewGuid().ToString("N");
            string nextParent;
            if (remove)
            {
                // The parent is read before GroupTree.Remove runs, because the group is gone from
                // the tree afterwards.
                nextParent = new GroupTree(_repository.State.groups).Parent(groupId);
                GroupTree.Remove(_repository.State.groups, _repository.State.mods, groupId, _repository.State.collapsedGroups);
                // Members move up to the parent; the mod views must follow immediately.
                foreach (var m in _mods.Where(m => m.Rule.groupId == groupId)) m.Rule.groupId = nextParent;
            }
            else
            {
                // When the edited group has been deleted meanwhile, it is recreated under its old
                // id. A parent change on an existing group must pass GroupTree.Attach, whose
                // failure reason is turned into a message by ParentReason.
                var group = _repository.State.groups.FirstOrDefault(g => g.id == groupId);
                if (group == null)
                {
                    group = new OverviewGroup { id = groupId, parentId = _parentId, order = GroupTree.NextOrder(_repository.State.groups, _parentId) };
                    _repository.State.groups.Add(group);
                }
                else if (!string.Equals(group.parentId ?? "", _parentId, StringComparison.Ordinal) &&
                         !GroupTree.Attach(_repository.State.groups, groupId, _parentId, out var reason))
                    // Picker options are depth-filtered, but defend against stale options and
                    // imports loaded after the modal was built.
                    throw new InvalidOperationException(ParentReason(reason));
                // Field values are applied only after the parent check, so a rejected move leaves
                // the name, description and colour untouched even before rollback.
                group.name = name;
                group.description = _description?.text.Trim() ?? "";
                group.color = _color;
                // The initial set is only the baseline: the current members are re-derived from the rules
                // here, so rows the dialog could not show stay put while shown ones honour the checkbox.
                foreach (var pair in _candidates)
                {
                    // GetRule is asked for every candidate; the assignment back to pair.Value.Rule
                    // keeps the view pointing at the same rule object the repository holds.
                    var rule = _repository.GetRule(pair.Key);
                    // Unticking only clears mods that currently belong to this group; an orphan
                    // left unticked keeps its dangling group id.
                    if (_checked.Contains(pair.Key)) rule.groupId = groupId;
                    else if (rule.groupId == groupId) rule.groupId = "";
                    pair.Value.Rule = rule;
                }
            }
            // The custom colour list is replaced wholesale on both save and removal.
            _repository.State.customColors = new List<string>(_custom);
            if (persist) _repository.Save();
            }
            catch
            {
                // The snapshots are restored in the same order they were taken, and the exception
                // is rethrown so the outer handler reports it.
                _repository.State.groups = previousGroups;
                _repository.State.customColors = previousCustom;
                _repository.State.mods = previousRules;
                foreach (var (r, g) in previousRuleValues) r.groupId = g;
                foreach (var (m, r, g) in previousViews) { m.Rule = r; r.groupId = g; }
                throw;
            }
            // The host is captured before Close because Close clears the modal state.
            var host = _embeddedHost;
            // Remember the edited group so an embedded host can reopen it.
            var selectedId = remove ? null : _group?.id;
            if (_modal != null) PublicationNavigation.Preserve(_modal.transform);
            Close();
            _saved(); _status(!persist ? T("Group draft retained; save configuration to commit.", "分组草稿已保留，保存配置后提交。", "分組草稿已保留，儲存設定後提交。") : remove ? T("Group removed; its contents moved up one level.", "分组已删除，内容已上移一层。", "分組已刪除，內容已上移一層。") : T("Group saved.", "分组已保存。", "分組已保存。"));
            // In an embedded host the form reopens on the saved group. After a removal or a new
            // group, selectedId is null, so it falls back to the first group; with no groups left,
            // it opens an empty create form.
            if (host != null) Show(_repository.State.groups.FirstOrDefault(g => g.id == selectedId) ?? _repository.State.groups.FirstOrDefault());
        }
        catch (Exception ex) { _status(T("Unable to save group: ", "分组保存失败：", "分組保存失敗：") + ex.Message); }
    }

    /// <summary>
    /// Opens a secondary panel above the form, replacing any that is already open, and returns its
    /// body for the caller to fill. Callers that need another size call Size on the returned body.
    /// </summary>
    private RectTransform Secondary(string title)
    {
        CloseSecondary();
        _secondarySelection = EventSystem.current?.currentSelectedGameObject;
        // An input field that holds focus is deactivated so keystrokes meant for the secondary
        // panel do not keep editing it.
        _secondarySelection?.GetComponent<TMP_InputField>()?.DeactivateInputField(false);
        if (_formCanvas != null) _formCanvas.interactable = false;
        var boundary = _modal.GetComponentInParent<PublicationNavigation>();
        if (boundary != null)
        {
            // Disabling the nearest navigation boundary also blocks controls outside this form
            // within that boundary; the earlier interactable value is kept for the restore.
            _secondaryBase = boundary.GetComponent<CanvasGroup>() ?? boundary.gameObject.AddComponent<CanvasGroup>();
            _secondaryWasInteractive = _secondaryBase.interactable;
            _secondaryBase.interactable = false;
        }
        var panel = OverviewUi.Panel("GroupConfirmation", _modal.transform, ModConfigLook.Surface(new Color(0, 0, 0, .72f)));
        OverviewUi.Fill(panel);
        panel.SetAsLastSibling();
        _secondary = panel.gameObject;
        // ignoreParentGroups lets this overlay stay interactive even though the CanvasGroups above
        // it were just disabled.
        panel.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;
        PublicationNavigation.AttachBoundary(panel);
        var body = OverviewUi.Panel("Confirmation", panel, OverviewUi.Brown);
        // 760×250 is only the default request; Size shrinks it to fit the modal.
        Size(body, 760, 250);
        var label = OverviewUi.Text(body, title, 27); TopStretch(label.rectTransform, 20, 18, 43, 40); label.textWrappingMode = TextWrappingModes.Normal;
        return body;
    }

    // The panel is clamped to the modal's laid-out rect.
    private void Size(RectTransform panel, float width, float height)
    {
        // Each dimension is the requested value, capped at the modal size minus 60 but never below
        // 380 wide or 220 high. Example: a 700px-wide modal gives min(760, max(380, 640)) = 640; a
        // 300px-wide modal still gets 380.
        var modal = ((RectTransform)_modal.transform).rect;
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, .5f);
        panel.anchoredPosition = Vector2.zero;
        panel.sizeDelta = new Vector2(Mathf.Min(width, Mathf.Max(380, modal.width - 60)),
                                      Mathf.Min(height, Mathf.Max(220, modal.height - 60)));
    }

    // Priority order: a confirmation strip is closed first, then the group modal.
    public bool TryCloseTop()
    {
        // Returns false when closed, so callers can pass Escape on to other layers.
        if (!IsOpen) return false;
        if (_secondary != null) RequestCloseSecondary(); else RequestClose();
        return true;
    }

    // For hosts where this instance only dresses a persistent draft panel: Escape may close
    // the confirmation strip but must not tear the panel down (and with it the draft).
    internal bool TryCloseSecondaryLayer()
    {
        if (_secondary == null) return false;
        RequestCloseSecondary();
        return true;
    }

    public void RequestClose()
    {
        // A secondary panel is always closed first, so one Cancel or Escape peels one layer.
        if (_secondary != null) { RequestCloseSecondary(); return; }
        if (!IsOpen) return;
        // Standalone, discarding closes the modal; embedded, it rebuilds the form from the group's
        // saved state. A new group's null id finds nothing, so a fresh create form is shown.
        Action discard = _embeddedHost == null ? (Action)Close : () =>
            Show(_repository.State.groups.FirstOrDefault(g => g.id == _group?.id));
        if (HasDirty)
            OverviewUi.ConfirmDiscard(T("Discard unsaved group changes?", "放弃未保存的分组修改？", "放棄未保存的分組修改？"), discard);
        else discard();
    }

    /// <summary>
    /// The prefix depends on whether a parent is set. All existing group names are passed in so
    /// GroupSteps can pick the number.
    /// </summary>
    private string SuggestedName(string parentId) =>
        GroupSteps.NumberedName(parentId.Length == 0
            ? Loc.T("New group ", "新分组", "新分組") : Loc.T("New subgroup ", "新子分组", "新子分組"),
            _repository.State.groups.Select(g => g.name));

    private void RefreshParentCaption()
    {
        if (_parentCaption == null) return;
        // The caption shows the parent's full path with " › " separators, or the top-level label
        // when no parent is set.
        _parentCaption.text = _parentId.Length == 0
            ? T("None (top level)", "无（顶层）", "無（頂層）")
            : new GroupTree(_repository.State.groups).Path(_parentId, " › ");
    }

    /// <summary>
    /// Maps GroupTree.Attach failure codes to messages; any code other than "depth" or "cycle" is
    /// reported as a parent that no longer exists.
    /// </summary>
    private string ParentReason(string reason) => reason switch
    {
        "depth" => T("Groups nest at most three levels; this parent would go deeper.", "分组最多嵌套三层，选这个上级会超过三层。", "分組最多巢狀三層，選這個上級會超過三層。"),
        "cycle" => T("A group cannot go inside its own subgroup.", "分组不能放进它自己的子分组里。", "分組不能放進它自己的子分組裡。"),
        _ => T("That parent group no longer exists.", "该上级分组已不存在。", "該上級分組已不存在。"),
    };

    /// <summary>
    /// Offers only parents that keep the whole subtree within three levels. The group's own subtree
    /// is excluded so it cannot be placed under itself.
    /// </summary>
    private void ChooseParent()
    {
        var tree = new GroupTree(_repository.State.groups);
        var id = _group?.id ?? "";
        // A new group counts as height 1. An existing group uses its subtree height so deeper
        // children are accounted for.
        int height = id.Length == 0 ? 1 : tree.Height(id);
        var barred = id.Length == 0 ? new HashSet<string>() : tree.Subtree(id);
        var options = new List<(string, string)> { (T("None (top level)", "无（顶层）", "無（頂層）"), "") };
        foreach (var group in tree.Flat)
        {
            // Example: a group of height 2 cannot go under a depth-2 parent (2 + 2 = 4 > 3), but a
            // height-1 group can (2 + 1 = 3).
            if (barred.Contains(group.id) || tree.Depth(group.id) + height > 3) continue;
            // Indent by depth so same-named groups in different branches stay distinguishable.
            options.Add((new string(' ', (tree.Depth(group.id) - 1) * 2) + tree.Path(group.id, " › "), group.id));
        }
        OverviewUi.Choose(T("Parent group", "上级分组", "上級分組"), options, _parentId, value =>
        {
            // A follower value (suggested name, new-group palette colour) tracks a parent
            // change, but only while still untouched; typed or deliberately chosen values
            // are never overwritten.
            var colorFollows = _group == null && string.Equals(_color,
                GroupPalette.ForNewGroup(_repository.State.groups, _parentId), StringComparison.OrdinalIgnoreCase);
            // Both follow checks are evaluated against the old parent, so they must run before
            // _parentId is reassigned below.
            var nameFollows = _group == null && _name != null && string.Equals(_name.text, SuggestedName(_parentId), StringComparison.Ordinal);
            _parentId = value ?? "";
            // An untouched suggested name is renumbered for the new parent's prefix.
            if (nameFollows) _name.text = SuggestedName(_parentId);
            if (colorFollows)
            {
                // The preview and caption are updated by hand here because the colour is not set
                // through SelectColor.
                _color = GroupPalette.ForNewGroup(_repository.State.groups, _parentId);
                if (_colorCaption != null) _colorCaption.text = _color;
                if (_colorPreview != null) _colorPreview.color = Parse(_color);
                RebuildPalette();
            }
            RefreshParentCaption();
        });
    }
    /// <summary>Open another group's editor, asking first when this draft has unsaved work.</summary>
    private void RequestChangeGroup(OverviewGroup group)
    {
        // Confirming discards the draft and rebuilds the form for the other group; cancelling
        // keeps the current draft.
        if (HasDirty) OverviewUi.ConfirmDiscard(T("Discard the current group draft?", "放弃当前未保存的分组修改？", "放棄當前未保存的分組修改？"), () => Show(group));
        else Show(group);
    }
    /// <summary>
    /// Asks before closing only when the open secondary panel reports unsaved input. Only the
    /// add-colour panel sets that check, so the confirmation panels close directly.
    /// </summary>
    private void RequestCloseSecondary()
    {
        // An accidental Escape with a colour entered must not silently throw that away.
        if (_secondaryDirty?.Invoke() == true)
            OverviewUi.ConfirmDiscard(T("Discard the color you entered?", "放弃尚未添加的颜色输入？", "放棄尚未添加的顏色輸入？"), CloseSecondary);
        else CloseSecondary();
    }
    /// <summary>
    /// The parameterless form restores the earlier focus; Show and Close use the false overload
    /// because the form being focused is about to be rebuilt or removed.
    /// </summary>
    private void CloseSecondary() => CloseSecondary(true);
    private void CloseSecondary(bool restoreSelection)
    {
        // This is safe to call with no secondary panel open: every step is guarded or just resets
        // a field.
        if (_secondary != null) { _secondary.SetActive(false); UnityEngine.Object.Destroy(_secondary); }
        _secondary = null;
        _secondaryDirty = null;
        // The boundary's previous interactable state is restored rather than forced on, so a
        // boundary that was already disabled stays disabled.
        if (_secondaryBase != null) _secondaryBase.interactable = _secondaryWasInteractive;
        _secondaryBase = null;
        if (_formCanvas != null) _formCanvas.interactable = true;
        // Focus only returns to a control still active in the hierarchy, which skips controls
        // destroyed or hidden while the panel was open.
        if (restoreSelection && _secondarySelection != null && _secondarySelection.activeInHierarchy)
        {
            if (_secondarySelection.GetComponent<TMP_InputField>() is TMP_InputField input) OverviewUi.FocusInput(input);
            else EventSystem.current?.SetSelectedGameObject(_secondarySelection);
        }
        _secondarySelection = null;
    }
    /// <summary>Close owned UI without a close-vs-save decision: swapping a draft layer
    /// after an explicit Save, and whole-page teardown once unsaved drafts are resolved.</summary>
    internal void Close()
    {
        // Closes without asking; unsaved drafts are lost. Clearing the control references makes
        // IsOpen false and stops later refresh calls from touching destroyed objects.
        CloseSecondary(false);
        if (_modal != null) { _modal.SetActive(false); UnityEngine.Object.Destroy(_modal); }
        _modal = null; _name = null; _description = null; _palette = null; _colorCaption = null; _colorPreview = null; _formCanvas = null;
        // Removal from the registry keeps AnyOpen from counting a closed editor.
        OpenEditors.Remove(this);
    }
    public void Dispose() => Close();
    private static string T(string english, string chinese, string traditional) => Loc.T(english, chinese, traditional);

    /// <summary>
    /// An unparsable string falls back to the overview blue rather than failing.
    /// </summary>
    private static Color Parse(string color) => ColorUtility.TryParseHtmlString(color, out var value) ? value : OverviewUi.Blue;
    /// <summary>
    /// Accepts "#RRGGBB" or three 0–255 values separated by commas, spaces or semicolons,
    /// optionally wrapped in "rgb(...)". It returns uppercase "#RRGGBB", or null for anything else,
    /// including blank input.
    /// </summary>
    private static string NormalizeColor(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Wide-width (FULLWIDTH) digits and commas — standard Chinese input mode — normalise
        // to ASCII, as do the ideographic separators those mode switches also produce.
        var value = text.Normalize(NormalizationForm.FormKC).Trim();
        // Every whitespace character, including ideographic spaces, becomes a plain space so the
        // split below treats them alike.
        value = new string(value.Select(c => char.IsWhiteSpace(c) ? ' ' : c).ToArray());
        // Exactly seven characters are required: "#abc" or "#AABBCCDD" fall through to the RGB
        // branch and then fail there.
        if (value.Length == 7 && value[0] == '#' && value.Skip(1).All(System.Uri.IsHexDigit))
            return value.ToUpperInvariant();
        // RGB may be full-width too ("ＲＧＢ（…）"), and styled as HTML as well as bare triples.
        if (value.StartsWith("rgb", StringComparison.OrdinalIgnoreCase)) value = value[3..].Trim();
        // Commas, ideographic commas and full-width semicolons all become separators; empty
        // entries are dropped, so "255,, 0 ,0" still yields three parts.
        value = value.Trim(' ', '(', ')')
                     .Replace('，', ',').Replace('、', ',').Replace('；', ';');
        var parts = value.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
        // byte.TryParse rejects negatives, decimals and values above 255, so out-of-range triples
        // return null.
        return parts.Length == 3 && byte.TryParse(parts[0], out var r) && byte.TryParse(parts[1], out var g) && byte.TryParse(parts[2], out var b)
            ? $"#{r:X2}{g:X2}{b:X2}" : null;
    }

    /// <summary>
    /// Adds one member section. currentMembers true lists candidates already in the group; false
    /// lists the rest, which for a new group is every candidate. Rows are sorted by display name,
    /// ignoring case.
    /// </summary>
    private void Members(RectTransform content, OverviewGroup group, bool currentMembers)
    {
        var rows = _candidates.Where(p => (group != null && p.Value.Rule.groupId == group.id) == currentMembers)
            .OrderBy(p => OverviewLanguageBridge.GetDisplayName(p.Value), StringComparer.OrdinalIgnoreCase).ToList();
        Heading(content, currentMembers
            ? Loc.F("Current group members ({0})", "当前分组成员（{0}）", "目前分組成員（{0}）", rows.Count)
            : Loc.F("Ungrouped mods available to add ({0})", "未分组，可加入（{0}）", "未分組，可加入（{0}）", rows.Count));
        // An empty section still shows its heading with a count of 0, followed by a muted
        // placeholder line.
        if (rows.Count == 0)
        {
            var empty = OverviewUi.Text(content, currentMembers ? Loc.T("This group has no members.", "当前分组暂无成员。", "目前分組尚無成員。") : Loc.T("No ungrouped mods are available.", "没有可加入的未分组模组。", "沒有可加入的未分組模組。"), 18);
            empty.color = OverviewUi.Muted; Height(empty.gameObject, 32); return;
        }
        // The list is a table: the same four columns per row as the browser, shown as labelled
        // headings.
        var list = OverviewUi.Rect("MemberRows", content);
        var listLayout = list.gameObject.AddComponent<VerticalLayoutGroup>();
        listLayout.childControlWidth = true; listLayout.childControlHeight = true;
        listLayout.childForceExpandHeight = false; listLayout.childForceExpandWidth = true;
        listLayout.spacing = 2;
        // The header row reuses the member row builder, so both share the same column widths.
        BuildMemberColumns(list, new[] {
            T("Name", "名称", "名稱"), T("Version", "版本", "版本"),
            T("Author", "作者", "作者"), T("Description", "说明", "說明") }, true);
        foreach (var row in rows)
        {
            var id = row.Key; var view = row.Value;
            var description = OverviewLanguageBridge.GetDescription(view);
            var item = BuildMemberColumns(list, new[] {
                OverviewLanguageBridge.GetDisplayName(view), view.DisplayVersion,
                string.IsNullOrWhiteSpace(view.Author) ? "—" : view.Author, description }, false);
            // The checkbox updates _checked directly; its initial state comes from _checked, not
            // from the rule, so redrawn lists keep ticks that have not been saved yet.
            var check = OverviewUi.Check(item, _checked.Contains(id), v => { if (v) _checked.Add(id); else _checked.Remove(id); });
            OverviewUi.Place(check.transform as RectTransform, 4, 7, 24, 24);
            // Clicking anywhere on the row flips the checkbox, enlarging the hit area beyond the
            // 24px box.
            item.gameObject.AddComponent<OverviewGroupEditorMemberClick>().Click = () => check.isOn = !check.isOn;
        }
    }
    /// <summary>
    /// Fixes a layout child's height: minimum and preferred are equal and it never takes extra
    /// space.
    /// </summary>
    private static void Height(GameObject go, float height)
    {
        var layout = go.AddComponent<LayoutElement>();
        layout.minHeight = layout.preferredHeight = height; layout.flexibleHeight = 0;
    }
    // Four columns matching the browser's name / version / author / description table.
    private static RectTransform BuildMemberColumns(Transform parent, string[] values, bool heading)
    {
        // Header rows are 34px on a slightly lighter surface; member rows are 38px.
        var row = OverviewUi.Panel(heading ? "MemberColumnHeader" : "GroupMember", parent,
            heading ? ModConfigLook.Surface(new Color(.16f, .19f, .16f, .85f))
                    : ModConfigLook.Surface(new Color(.12f, .15f, .12f, .72f)));
        Height(row.gameObject, heading ? 34 : 38);
        var cells = new RectTransform[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            // Line breaks become spaces so every cell stays on one ellipsised line.
            var text = OverviewUi.Text(row, (values[i] ?? "").Replace('\r', ' ').Replace('\n', ' '),
                heading ? 18 : 19);
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            cells[i] = text.rectTransform;
        }
        // The cells are handed to the column component, which positions them; Refresh runs once
        // immediately so the first layout already uses columns.
        var grid = row.gameObject.AddComponent<OverviewGroupEditorMemberColumns>();
        grid.Cells = cells;
        grid.Refresh();
        return row;
    }
    /// <summary>
    /// Every section heading is 23pt text in a fixed 32px row.
    /// </summary>
    private static void Heading(Transform parent, string text) => Height(OverviewUi.Text(parent, text, 23).gameObject, 32);
    /// <summary>
    /// Pins a rect to the parent's top edge: x and right are the left and right insets, y is the
    /// distance from the top, and height is fixed. Example: x 20, right 40 gives a width of the
    /// parent's width minus 60.
    /// </summary>
    private static void TopStretch(RectTransform rect, float x, float y, float height, float right)
    {
        rect.anchorMin = new Vector2(0, 1); rect.anchorMax = Vector2.one; rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(-x - right, height);
    }
    /// <summary>
    /// Creates a grid with fixed-size cells and 10px gaps, flowing from the top-left. The adaptive
    /// component receives the grid and its LayoutElement, and RebuildPalette refreshes it after the
    /// children change.
    /// </summary>
    private static RectTransform Grid(Transform parent, string name, Vector2 size)
    {
        var rect = OverviewUi.Rect(name, parent);
        var grid = rect.gameObject.AddComponent<GridLayoutGroup>();
        grid.cellSize = size; grid.spacing = new Vector2(10, 10); grid.childAlignment = TextAnchor.UpperLeft;
        var layout = rect.gameObject.AddComponent<LayoutElement>();
        var adaptive = rect.gameObject.AddComponent<OverviewGroupEditorGrid>();
        adaptive.Grid = grid; adaptive.Layout = layout;
        return rect;
    }

    // A visible scrollbar makes content beyond the visible area discoverable.
    private static void BuildScrollbar(RectTransform host, ScrollRect scroll)
    {
        // A 9px track on the right edge of the scroll host, inside the 18px kept free by the
        // viewport inset.
        var bar = OverviewUi.Panel("Scrollbar", host, ModConfigLook.Surface(new Color(.08f, .1f, .08f, .8f)));
        bar.anchorMin = new Vector2(1, 0); bar.anchorMax = Vector2.one;
        bar.pivot = new Vector2(1, 1); bar.sizeDelta = new Vector2(9, 0); bar.anchoredPosition = Vector2.zero;
        var handle = OverviewUi.Panel("Handle", bar, OverviewUi.Ivory);
        OverviewUi.Fill(handle);
        var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        scrollbar.targetGraphic = handle.GetComponent<Image>();
        // Bottom-to-top direction matches the scroll rect's normalised vertical position, where 1
        // is the top.
        scrollbar.handleRect = handle; scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = scrollbar;
        // Permanent visibility keeps the track shown even when everything fits.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }
}
