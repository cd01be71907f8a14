// Stand-in for TextMeshPro's TMP_Dropdown (options, value, a list opened by Show) and TMP_SubMeshUI.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro;

public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
{
    public class OptionData
    {
        public OptionData() { }
        public OptionData(string text) { this.text = text; }
        public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
        public string text { get; set; }
        public Sprite image { get; set; }
    }

    public class DropdownEvent : UnityEvent<int> { }

    [SerializeField] public RectTransform m_Template;
    [SerializeField] public TMP_Text m_CaptionText;
    [SerializeField] public TMP_Text m_ItemText;
    [SerializeField] public int m_Value;
    [SerializeField] public List<OptionData> m_Options = new();
    [SerializeField] public DropdownEvent m_OnValueChanged = new();
    private GameObject m_Dropdown;

    public RectTransform template { get => m_Template; set { m_Template = value; RefreshShownValue(); } }
    public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
    public TMP_Text itemText { get => m_ItemText; set { m_ItemText = value; RefreshShownValue(); } }
    public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
    public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
    public bool MultiSelect { get; set; }
    public int value { get => m_Value; set => SetValue(value); }
    public bool IsExpanded => m_Dropdown != null && m_Dropdown.activeSelf;

    public void SetValueWithoutNotify(int input) => SetValue(input, false);

    private void SetValue(int input, bool sendCallback = true)
    {
        input = options.Count == 0 ? 0 : Mathf.Clamp(input, MultiSelect ? -1 : 0, options.Count - 1);
        if (m_Value == input) return;
        m_Value = input;
        RefreshShownValue();
        if (sendCallback) m_OnValueChanged.Invoke(m_Value);
    }

    // The caption shows the selected option.
    public void RefreshShownValue()
    {
        // Sets only the caption text; TextMeshPro's also updates the caption image.
        var data = m_Value >= 0 && m_Value < options.Count ? options[m_Value] : null;
        if (m_CaptionText != null) m_CaptionText.text = data?.text ?? "";
    }

    public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
    public void AddOptions(List<string> options) { this.options.AddRange(options.Select(o => new OptionData(o))); RefreshShownValue(); }
    public void ClearOptions() { options.Clear(); m_Value = 0; RefreshShownValue(); }

    public override void Start() { base.Start(); RefreshShownValue(); }
    public override void OnDisable() { ImmediateDestroyDropdownList(); base.OnDisable(); }

    public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Show(); }
    public virtual void OnSubmit(BaseEventData eventData) => Show();
    public virtual void OnCancel(BaseEventData eventData) => Hide();

    // Opens the list under the dropdown: one Toggle item per option ("Item N: text") with its label;
    // choosing one sets the value and closes the list.
    public void Show()
    {
        if (!IsActive() || !IsInteractable() || IsExpanded) return;
        ImmediateDestroyDropdownList();
        // m_Template is not used: rows are built directly, each 32 units high, with no scroll
        // view, and no blocker is added to close the list on an outside click, as TextMeshPro's
        // would.
        const float rowHeight = 32f;
        m_Dropdown = new GameObject("Dropdown List", typeof(RectTransform));
        var list = (RectTransform)m_Dropdown.transform;
        list.SetParent(transform, false);
        list.anchorMin = new Vector2(0f, 0f); list.anchorMax = new Vector2(1f, 0f); list.pivot = new Vector2(0.5f, 1f);
        list.sizeDelta = new Vector2(0f, rowHeight * options.Count); list.anchoredPosition = Vector2.zero;
        m_Dropdown.AddComponent<Image>();
        Toggle current = null;
        for (int i = 0; i < options.Count; i++)
        {
            var item = new GameObject($"Item {i}: {options[i].text}", typeof(RectTransform));
            var rect = (RectTransform)item.transform;
            rect.SetParent(list, false);
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(1f, 1f); rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0f, rowHeight); rect.anchoredPosition = new Vector2(0f, -i * rowHeight);
            var background = item.AddComponent<Image>();
            var toggle = item.AddComponent<Toggle>();
            toggle.targetGraphic = background;
            toggle.SetIsOnWithoutNotify(i == m_Value);
            var label = new GameObject("Item Label", typeof(RectTransform));
            var labelRect = (RectTransform)label.transform;
            labelRect.SetParent(rect, false);
            labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one; labelRect.sizeDelta = Vector2.zero;
            var text = label.AddComponent<TextMeshProUGUI>();
            if (m_ItemText != null) { text.font = m_ItemText.font; text.fontSize = m_ItemText.fontSize; text.color = m_ItemText.color; }
            text.text = options[i].text;
            int index = i;
            toggle.onValueChanged.AddListener(_ => OnSelectItem(index));
            if (i == m_Value) current = toggle;
        }
        if (current != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(current.gameObject);
    }

    private void OnSelectItem(int index)
    {
        value = index;
        Hide();
    }

    public void Hide()
    {
        if (m_Dropdown == null) return;
        // Destroys the list at once, whereas TextMeshPro's fades it out and destroys it after a
        // short delay.
        ImmediateDestroyDropdownList();
        if (IsActive()) Select();
    }

    private void ImmediateDestroyDropdownList()
    {
        if (m_Dropdown != null) DestroyImmediate(m_Dropdown);
        m_Dropdown = null;
    }
}

public class TMP_SubMeshUI : MaskableGraphic
{
    public TMP_FontAsset fontAsset { get; set; }
    public TMP_SpriteAsset spriteAsset { get; set; }
    public Material sharedMaterial { get; set; }
    public TMP_Text textComponent => GetComponentInParent<TMP_Text>();
}
