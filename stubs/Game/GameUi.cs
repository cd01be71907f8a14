// Stand-in helper for the game's UI prefabs: builds the plain objects (texts, buttons, inputs) its screens are made of.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class GameUi
{
    public static RectTransform Rect(string name, Transform parent, bool fill = false)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        if (parent != null) rect.SetParent(parent, false);
        if (fill) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; }
        return rect;
    }

    // Places rect at x, y (from the parent's top-left, y downward) with the given size.
    public static RectTransform Place(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    public static TextMeshProUGUI Text(Transform parent, string content, float size, string name = "Text")
    {
        TextMeshProUGUI text = Rect(name, parent, fill: true).gameObject.AddComponent<TextMeshProUGUI>();
        text.text = content;
        text.fontSize = size;
        text.color = Peak.UI.SettingsMenu.SettingsColors.TextDefaultColor;
        if (FontFallbackSwapper.instance != null) text.font = FontFallbackSwapper.instance.mainBaseFont;
        return text;
    }

    public static Image Image(Transform parent, string name, Color color, bool fill = true)
    {
        Image image = Rect(name, parent, fill).gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    public static Button Button(Transform parent, string name, string label, UnityAction onClick)
    {
        RectTransform rect = Rect(name, parent);
        Image panel = rect.gameObject.AddComponent<Image>();
        panel.color = Peak.UI.SettingsMenu.SettingsColors.BoxColor;
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = panel;
        Text(rect, label, 28f).alignment = TextAlignmentOptions.Center;
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }

    // The engine's default slider: a Background, a "Fill Area" holding "Fill" and a "Handle Slide
    // Area" holding a 20-wide "Handle"; the areas are inset by 10 so the handle's centre stays on the track.
    public static Slider Slider(Transform parent, float x, float width)
    {
        RectTransform rect = Place(Rect("Slider", parent), x, 10f, width, 30f);
        Slider slider = rect.gameObject.AddComponent<Slider>();
        Stretch(Image(rect, "Background", Peak.UI.SettingsMenu.SettingsColors.BoxColor).rectTransform, 0f, 0.25f);
        slider.fillRect = Image(Stretch(Rect("Fill Area", rect), 10f, 0.25f), "Fill", Peak.UI.SettingsMenu.SettingsColors.TextDefaultColor).rectTransform;
        Image handle = Image(Stretch(Rect("Handle Slide Area", rect), 10f, 0f), "Handle", Color.white);
        handle.rectTransform.sizeDelta = new Vector2(20f, 0f);
        slider.targetGraphic = handle;
        slider.handleRect = handle.rectTransform;
        return slider;
    }

    // Spans the parent's width less inset at each end, and its height less the fraction margin at top and bottom.
    private static RectTransform Stretch(RectTransform rect, float inset, float margin)
    {
        rect.anchorMin = new Vector2(0f, margin);
        rect.anchorMax = new Vector2(1f, 1f - margin);
        rect.offsetMin = new Vector2(inset, 0f);
        rect.offsetMax = new Vector2(-inset, 0f);
        return rect;
    }

    public static TMP_InputField InputField(Transform parent, float x, float width)
    {
        RectTransform rect = Place(Rect("InputField", parent), x, 5f, width, 40f);
        rect.gameObject.AddComponent<Image>().color = Peak.UI.SettingsMenu.SettingsColors.BoxColor;
        TMP_InputField field = rect.gameObject.AddComponent<TMP_InputField>();
        field.textComponent = Text(rect, "", 24f);
        return field;
    }

    public static Toggle Toggle(Transform parent, float x)
    {
        RectTransform rect = Place(Rect("Toggle", parent), x, 5f, 40f, 40f);
        Toggle toggle = rect.gameObject.AddComponent<Toggle>();
        toggle.targetGraphic = rect.gameObject.AddComponent<Image>();
        toggle.graphic = Image(rect, "Checkmark", Peak.UI.SettingsMenu.SettingsColors.TextDefaultColor);
        return toggle;
    }

    public static TMP_Dropdown Dropdown(Transform parent, float x, float width)
    {
        RectTransform rect = Place(Rect("Dropdown", parent), x, 5f, width, 40f);
        rect.gameObject.AddComponent<Image>().color = Peak.UI.SettingsMenu.SettingsColors.BoxColor;
        TMP_Dropdown dropdown = rect.gameObject.AddComponent<TMP_Dropdown>();
        dropdown.captionText = Text(rect, "", 24f, "Label");
        // The list template, as a dropdown prefab has it: one item toggle with its label.
        RectTransform template = Rect("Template", rect);
        Toggle item = Toggle(template, 0f);
        item.name = "Item";
        dropdown.itemText = Text(item.transform, "", 24f, "Item Label");
        template.gameObject.SetActive(false);
        dropdown.template = template;
        return dropdown;
    }
}
