// Stand-in for PEAKLib.ModConfig's key binding cell: shows the key, takes the next key pressed, warns of keys bound twice.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Settings;

namespace PEAKLib.ModConfig.SettingOptions.SettingUI;

public class InputBindingSettingUI : SettingInputUICell
{
    public TextMeshProUGUI KeyText;
    public TextMeshProUGUI DuplicateWarningText;
    public bool Listening;

    public static InputBindingSettingUI Create(Transform parent)
    {
        RectTransform rect = GameUi.Rect("InputBindingSetting", parent, fill: true);
        InputBindingSettingUI ui = rect.gameObject.AddComponent<InputBindingSettingUI>();
        Button key = GameUi.Button(rect, "Key Button Input", "", ui.StartListening);
        GameUi.Place((RectTransform)key.transform, 0f, 0f, 300f, 50f);
        ui.KeyText = key.GetComponentInChildren<TextMeshProUGUI>(true);
        ui.DuplicateWarningText = GameUi.Text(GameUi.Place(GameUi.Rect("Duplicate Warning", rect), 310f, 0f, 170f, 50f), "", 16f);
        ui.DuplicateWarningText.color = new Color(0.95f, 0.4f, 0.3f, 1f);
        return ui;
    }

    public override void Setup(Setting setting)
    {
        base.Setup(setting);
        ShowKey();
    }

    public void StartListening()
    {
        Listening = true;
        KeyText.text = "Press a key…";
    }

    private void Update()
    {
        if (!Listening || Keyboard.current == null) return;
        if (Keyboard.current.escapeKey.wasPressedThisFrame) { Listening = false; ShowKey(); return; }
        if (_listeningSetting is BepInExKeyCode code)
        {
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                if (key != KeyCode.None && key < KeyCode.Mouse0 && Input.GetKeyDown(key)) { code.SetValue(key); Done(); return; }
        }
        else if (_listeningSetting is BepInExKeyPath path)
        {
            var pressed = Keyboard.current.allKeys.FirstOrDefault(k => k.wasPressedThisFrame);
            if (pressed != null) { path.SetValue("<Keyboard>/" + pressed.name); Done(); }
        }
    }

    private void Done()
    {
        Listening = false;
        ShowKey();
    }

    private void ShowKey()
    {
        KeyText.text = Shown(_listeningSetting as IBepInExProperty);
        RecomputeDuplicates();
    }

    // Shows which other mod settings have the same key, if any.
    public void RecomputeDuplicates()
    {
        string mine = Shown(_listeningSetting as IBepInExProperty);
        string[] others = SettingsHandler.Instance.GetAllSettings().OfType<IBepInExProperty>()
            .Where(p => !ReferenceEquals(p, _listeningSetting) && mine.Length > 0 && mine != "None" && string.Equals(Shown(p), mine, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.GetCategory() + " / " + p.GetDisplayName()).ToArray();
        DuplicateWarningText.text = others.Length == 0 ? "" : "Duplicate: " + string.Join(", ", others);
        DuplicateWarningText.gameObject.SetActive(others.Length > 0);
    }

    private static string Shown(IBepInExProperty property) => property switch
    {
        BepInExKeyCode code => code.Value.ToString(),
        BepInExKeyPath path when path.Value.Length > 0 => path.Value.Substring(path.Value.IndexOf('/') + 1),
        BepInExKeyPath => "None",
        _ => "",
    };
}
