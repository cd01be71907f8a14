// Stand-in for TextMeshPro's TMP_InputField: focus, caret and selection, typing through HostType, submit and end-edit events.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro;

public class TMP_InputField : Selectable, ISubmitHandler, ICancelHandler
{
    public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
    public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
    public class SubmitEvent : UnityEvent<string> { }
    public class OnChangeEvent : UnityEvent<string> { }
    public class SelectionEvent : UnityEvent<string> { }

    [SerializeField] public string m_Text = "";
    [SerializeField] public TMP_Text m_TextComponent;
    [SerializeField] public Graphic m_Placeholder;
    [SerializeField] public RectTransform m_TextViewport;
    [SerializeField] public ContentType m_ContentType;
    [SerializeField] public LineType m_LineType;
    [SerializeField] public int m_CharacterLimit;
    private string m_OriginalText = "";
    private int m_AnchorPosition, m_FocusPosition;
    private bool m_Focused;

    public SubmitEvent onSubmit { get; set; } = new();
    public SubmitEvent onEndEdit { get; set; } = new();
    public OnChangeEvent onValueChanged { get; set; } = new();
    public SelectionEvent onSelect { get; set; } = new();
    public SelectionEvent onDeselect { get; set; } = new();

    public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
    public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
    public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
    public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
    public LineType lineType { get => m_LineType; set => m_LineType = value; }
    /// <summary>
    /// A value above zero cuts longer text at once, through the text setter, so onValueChanged
    /// fires.
    /// </summary>
    public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) text = m_Text.Substring(0, m_CharacterLimit); } }
    public bool readOnly { get; set; }
    public bool richText { get; set; } = true;
    public bool onFocusSelectAll { get; set; } = true;
    public bool restoreOriginalTextOnEscape { get; set; } = true;
    public bool shouldActivateOnSelect { get; set; } = true;
    public float caretBlinkRate { get; set; } = 0.85f;
    public int caretWidth { get; set; } = 1;
    public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
    public bool customCaretColor { get; set; }
    public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
    public bool isFocused => m_Focused;
    private bool wasCanceled;

    public int caretPosition { get => m_FocusPosition; set { selectionAnchorPosition = value; selectionFocusPosition = value; } }
    public int selectionAnchorPosition { get => m_AnchorPosition; set => m_AnchorPosition = Mathf.Clamp(value, 0, m_Text.Length); }
    public int selectionFocusPosition { get => m_FocusPosition; set => m_FocusPosition = Mathf.Clamp(value, 0, m_Text.Length); }

    public string text { get => m_Text; set => SetText(value, true); }
    public void SetTextWithoutNotify(string input) => SetText(input, false);

    public virtual void SetText(string value, bool sendCallback = true)
    {
        value ??= "";
        if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
        if (m_Text == value) return;
        m_Text = value;
        m_AnchorPosition = Math.Min(m_AnchorPosition, m_Text.Length);
        m_FocusPosition = Math.Min(m_FocusPosition, m_Text.Length);
        UpdateLabel();
        if (sendCallback) onValueChanged.Invoke(m_Text);
    }

    // The label shows the text (masked for passwords); the placeholder shows while it is empty.
    private void UpdateLabel()
    {
        if (m_TextComponent != null)
            m_TextComponent.text = m_ContentType is ContentType.Password or ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
        if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
    }

    public override void OnEnable() { base.OnEnable(); UpdateLabel(); }
    public override void OnDisable() { DeactivateInputField(); base.OnDisable(); }

    public void ActivateInputField()
    {
        // Focus is taken at once, and no text component or font is needed. TextMeshPro waits until
        // its next update to activate, so there isFocused is not yet true right after this call.
        if (m_Focused || !IsActive() || !IsInteractable()) return;
        m_Focused = true;
        wasCanceled = false;
        m_OriginalText = m_Text;
        if (onFocusSelectAll) { m_AnchorPosition = 0; m_FocusPosition = m_Text.Length; }
        else caretPosition = m_Text.Length;
        var system = EventSystem.current;
        if (system != null && system.currentSelectedGameObject != gameObject) system.SetSelectedGameObject(gameObject);
    }

    public void DeactivateInputField(bool clearSelection = false)
    {
        if (!m_Focused) return;
        m_Focused = false;
        if (wasCanceled && restoreOriginalTextOnEscape) text = m_OriginalText;
        m_AnchorPosition = m_FocusPosition;
        onEndEdit.Invoke(m_Text);
        if (clearSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
            EventSystem.current.SetSelectedGameObject(null);
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        onSelect.Invoke(m_Text);
        if (shouldActivateOnSelect) ActivateInputField();
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        DeactivateInputField();
        base.OnDeselect(eventData);
        onDeselect.Invoke(m_Text);
    }

    /// <summary>
    /// The caret is not placed at the pressed character. Activation selects all the text or puts
    /// the caret at the end, where TextMeshPro moves the caret to the point that was pressed.
    /// </summary>
    public override void OnPointerDown(PointerEventData eventData)
    {
        base.OnPointerDown(eventData);
        if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
    }

    public virtual void OnSubmit(BaseEventData eventData) { if (!m_Focused) ActivateInputField(); }
    public virtual void OnCancel(BaseEventData eventData) { if (m_Focused) { wasCanceled = true; DeactivateInputField(); } }

    // Editing keys of the keyboard the host holds: Enter, Escape and Backspace reach a focused field.
    public virtual void LateUpdate()
    {
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        if (!m_Focused || keyboard == null) return;
        if (keyboard[UnityEngine.InputSystem.Key.Enter].wasPressedThisFrame || keyboard[UnityEngine.InputSystem.Key.NumpadEnter].wasPressedThisFrame) HostType("\n");
        else if (keyboard[UnityEngine.InputSystem.Key.Escape].wasPressedThisFrame) HostType("\u001b");
        else if (keyboard[UnityEngine.InputSystem.Key.Backspace].wasPressedThisFrame) HostType("\b");
    }

    private bool Accepts(char c, int at)
    {
        switch (m_ContentType)
        {
            case ContentType.IntegerNumber: case ContentType.Pin: return char.IsDigit(c) || (c == '-' && at == 0 && !m_Text.Contains("-"));
            case ContentType.DecimalNumber: return char.IsDigit(c) || (c == '-' && at == 0 && !m_Text.Contains("-")) || ((c == '.' || c == ',') && !m_Text.Contains(".") && !m_Text.Contains(","));
            case ContentType.Alphanumeric: return char.IsLetterOrDigit(c);
            // Name and EmailAddress fall through to this case and accept any printable character.
            // TextMeshPro applies its own name and e-mail validation to them.
            default: return c >= ' ' || c == '\t' || (c == '\n' && m_LineType == LineType.MultiLineNewline);
        }
    }

    // Host surface: types into the focused field at the caret (replacing a selection). '\n' submits a
    // single-line field (onEndEdit, then onSubmit), '\b' deletes backwards, '\u001b' cancels editing.
    // Returns false when the field is not focused.
    public bool HostType(string input)
    {
        if (!m_Focused || input == null) return false;
        foreach (var raw in input)
        {
            if (!m_Focused) break;
            char c = raw == '\r' ? '\n' : raw;
            int start = Math.Min(m_AnchorPosition, m_FocusPosition), end = Math.Max(m_AnchorPosition, m_FocusPosition);
            if (c == '\u001b') { wasCanceled = true; DeactivateInputField(); break; }
            if (c == '\n' && m_LineType != LineType.MultiLineNewline)
            {
                string submitted = m_Text;
                DeactivateInputField();
                onSubmit.Invoke(submitted);
                break;
            }
            if (readOnly) continue;
            if (c == '\b')
            {
                if (end > start) Replace(start, end, "");
                else if (start > 0) Replace(start - 1, start, "");
                continue;
            }
            if (!Accepts(c, start)) continue;
            if (m_CharacterLimit > 0 && m_Text.Length - (end - start) >= m_CharacterLimit) continue;
            Replace(start, end, c.ToString());
        }
        return true;
    }

    private void Replace(int start, int end, string with)
    {
        var value = m_Text.Substring(0, start) + with + m_Text.Substring(end);
        m_Text = value;
        caretPosition = start + with.Length;
        UpdateLabel();
        onValueChanged.Invoke(m_Text);
    }
}
