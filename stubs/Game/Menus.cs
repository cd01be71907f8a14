// Stand-in for the game's main menu, pause menu and their settings pages (tabs and cells of the game's own settings).
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Settings;
using Zorro.UI;

public class MainMenuMainPage : UIPage { }

public class PauseMenuMainPage : UIPage { }

public class MainMenuSettingsPage : UIPage, IHaveParentPage
{
    public UIPage parentPage;
    public (UIPage, PageTransistion) GetParentPage() => (parentPage, new SetActivePageTransistion());
}

public class PauseMenuSettingsMenuPage : UIPage, IHaveParentPage
{
    public UIPage parentPage;
    public (UIPage, PageTransistion) GetParentPage() => (parentPage, new SetActivePageTransistion());
}

public class SettingsTABSButton : TAB_Button
{
    public string category = "";
    public GameObject selectedGraphic;

    private void Update()
    {
        selectedGraphic.SetActive(Selected);
        if (text != null)
            text.color = Selected ? Peak.UI.SettingsMenu.SettingsColors.TextSelectedColor : Peak.UI.SettingsMenu.SettingsColors.TextDefaultColor;
    }
}

// The tab row and the list of cells of one settings page.
public class SharedSettingsMenu : TABS<SettingsTABSButton>
{
    public static readonly string[] Categories = { "GENERAL", "AUDIO", "CONTROLS" };
    public Transform content;
    public readonly List<SettingsUICell> cells = new();

    public void Build(UIPage page)
    {
        RectTransform root = (RectTransform)page.transform;
        GameUi.Text(GameUi.Place(GameUi.Rect("Title", root), 60f, 30f, 600f, 70f), "SETTINGS", 48f);
        for (int i = 0; i < Categories.Length; i++)
        {
            var button = GameUi.Button(root, "Tab_" + Categories[i], Categories[i], null);
            GameUi.Place((RectTransform)button.transform, 60f + i * 230f, 120f, 220f, 56f);
            SettingsTABSButton tab = button.gameObject.AddComponent<SettingsTABSButton>();
            tab.category = Categories[i];
            tab.text = button.GetComponentInChildren<TextMeshProUGUI>();
            tab.selectedGraphic = GameUi.Image(button.transform, "Selected", Peak.UI.SettingsMenu.SettingsColors.TextDefaultColor).gameObject;
            tab.selectedGraphic.transform.SetAsFirstSibling();
            button.onClick.AddListener(() => Select(tab));
        }
        content = GameUi.Place(GameUi.Rect("Content", root), 60f, 200f, 1100f, 760f);
        var back = GameUi.Button(root, "BackButton", "BACK", () =>
        {
            (UIPage parent, PageTransistion transistion) = ((IHaveParentPage)page).GetParentPage();
            page.GetPageHandler<UIPageHandler>()?.TransistionToPage(parent, transistion);
        });
        GameUi.Place((RectTransform)back.transform, 60f, 980f, 220f, 56f);
        Select(GetComponentsInChildren<SettingsTABSButton>(true).First());
    }

    public override void OnSelected(SettingsTABSButton button)
    {
        foreach (SettingsUICell cell in cells) if (cell != null) Destroy(cell.gameObject);
        cells.Clear();
        if (button == null) return;
        foreach (Setting setting in SettingsHandler.Instance.GetAllSettings())
        {
            if (setting is not IExposedSetting exposed || exposed.GetCategory() != button.category) continue;
            SettingsUICell cell = SettingsUICell.Create(content);
            GameUi.Place((RectTransform)cell.transform, 0f, cells.Count * 66f, 1100f, 60f);
            cell.Setup(setting);
            cells.Add(cell);
        }
    }
}

// The game's own settings: a few of each kind.
public sealed class GameFloatSetting : FloatSetting, IExposedSetting
{
    private readonly string _name, _category;
    public GameFloatSetting(string name, string category, float value, float min, float max) { _name = name; _category = category; Value = value; MinValue = min; MaxValue = max; }
    public string GetDisplayName() => _name;
    public string GetCategory() => _category;
}

public sealed class GameBoolSetting : BoolSetting, IExposedSetting
{
    private readonly string _name, _category;
    public GameBoolSetting(string name, string category, bool value) { _name = name; _category = category; Value = value; }
    public string GetDisplayName() => _name;
    public string GetCategory() => _category;
}

public sealed class GameEnumSetting : EnumSetting, IExposedSetting
{
    private readonly string _name, _category;
    private readonly List<string> _choices;
    public GameEnumSetting(string name, string category, int value, params string[] choices) { _name = name; _category = category; Value = value; _choices = choices.ToList(); }
    public override List<string> GetChoices() => _choices;
    public string GetDisplayName() => _name;
    public string GetCategory() => _category;
}

// A key binding of the game's "Default" action map, shown by its glyph.
public sealed class KeybindSetting : Setting, IExposedSetting
{
    public readonly InputAction action;
    public KeybindSetting(InputAction action) => this.action = action;
    public string GetDisplayName() => action.name;
    public string GetCategory() => "CONTROLS";
    public override SettingInputUICell CreateUI(Transform parent) => SettingInputUICell.Bind(KeybindSettingUI.Create(parent), this);
}

public class KeybindSettingUI : SettingInputUICell
{
    public TextMeshProUGUI keyText;

    public static KeybindSettingUI Create(Transform parent)
    {
        KeybindSettingUI ui = GameUi.Rect("KeybindSetting", parent, fill: true).gameObject.AddComponent<KeybindSettingUI>();
        ui.keyText = GameUi.Text(ui.transform, "", 24f, "KeyText");
        return ui;
    }

    public override void Setup(Setting setting)
    {
        base.Setup(setting);
        InputAction action = ((KeybindSetting)setting).action;
        keyText.text = string.Join(" / ", action.bindings.Select(b => b.effectivePath.Substring(b.effectivePath.IndexOf('/') + 1)));
    }
}
