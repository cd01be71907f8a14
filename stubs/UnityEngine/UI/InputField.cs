// Stand-in for Unity's legacy UnityEngine.UI.InputField: a selectable holding its text.
using UnityEngine.Events;

namespace UnityEngine.UI;

public class InputField : Selectable
{
    public class OnChangeEvent : UnityEvent<string> { }
    public class SubmitEvent : UnityEvent<string> { }

    private string m_Text = "";
    public string text { get => m_Text; set { value ??= ""; if (m_Text == value) return; m_Text = value; onValueChanged.Invoke(value); } }
    public void SetTextWithoutNotify(string input) => m_Text = input ?? "";
    public OnChangeEvent onValueChanged { get; set; } = new();
    public SubmitEvent onEndEdit { get; set; } = new();
    public bool isFocused => false;
}
