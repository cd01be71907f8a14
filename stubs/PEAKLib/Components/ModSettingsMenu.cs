// Stand-in for PEAKLib.ModConfig's mod settings page: mod tabs, section tabs, search, filter and one cell per mod setting.
using System.Collections.Generic;
using System.Linq;
using PEAKLib.ModConfig.SettingOptions;
using PEAKLib.UI;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Settings;
using Zorro.UI;

namespace PEAKLib.ModConfig.Components;

public class ModdedTABSButton : TAB_Button
{
    public string category = "";

    private void Update()
    {
        if (text != null) text.color = Selected ? Color.white : Peak.UI.SettingsMenu.SettingsColors.TextDefaultColor;
    }
}

// A tab group of the menu: the mod tabs or the section tabs of the selected mod.
public class ModdedTABS : TABS<ModdedTABSButton>
{
    public ModSettingsMenu Menu;
    public bool Sections;

    public override void OnSelected(ModdedTABSButton button)
    {
        if (Sections) Menu.selectedSection = button != null ? button.category : "";
        else
        {
            Menu.selectedMod = button != null ? button.category : "";
            Menu.selectedSection = "";
            Menu.BuildSectionTabs();
        }
        Menu.ShowSettings();
    }
}

// The tab objects of a tab group, laid out in a row or a column.
public class ModdedTabController : MonoBehaviour
{
    public List<GameObject> Tabs = new();
    public Transform Content;
    public bool Vertical;
}

public class ModFilterDropdown : MonoBehaviour
{
    public TMP_Dropdown Dropdown;
}

public class ModSettingsMenu : MonoBehaviour
{
    // Filter bits: toggles, numbers, texts, choices, keys; 31 shows all.
    public static readonly string[] FilterNames = { "Toggles", "Numbers", "Texts", "Choices", "Keys" };
    public PeakChildPage MainPage;
    public Transform Content;
    public ModdedTABS ModTabs, SectionTabs;
    public ModdedTabController ModTabController, SectionTabController;
    public ModFilterDropdown FilterDropdown;
    public int FilterValue = 31;
    public string search = "", selectedSection = "", selectedMod = "";
    public List<IBepInExProperty> settings = new();
    public List<SettingsUICell> m_spawnedCells = new();

    // The hidden page beside the settings page, with back to it.
    public static ModSettingsMenu Create(UIPage settingsPage, UIPageHandler handler)
    {
        RectTransform root = GameUi.Rect("ModSettingsPage", handler.transform, fill: true);
        root.gameObject.SetActive(false);
        PeakChildPage page = root.gameObject.AddComponent<PeakChildPage>();
        page.ParentPage = settingsPage;
        ModSettingsMenu menu = root.gameObject.AddComponent<ModSettingsMenu>();
        menu.MainPage = page;
        GameUi.Text(GameUi.Place(GameUi.Rect("Title", root), 60f, 30f, 800f, 70f), "MOD SETTINGS", 48f);

        TMP_InputField search = GameUi.InputField(GameUi.Place(GameUi.Rect("SearchInput", root), 60f, 110f, 500f, 50f), 0f, 500f);
        search.onValueChanged.AddListener(text => { menu.search = text; menu.ShowSettings(); });

        menu.FilterDropdown = GameUi.Place(GameUi.Rect("FilterDropdown", root), 580f, 110f, 400f, 50f).gameObject.AddComponent<ModFilterDropdown>();
        TMP_Dropdown filter = menu.FilterDropdown.Dropdown = GameUi.Dropdown(menu.FilterDropdown.transform, 0f, 400f);
        // The option index is the filter mask.
        filter.AddOptions(Enumerable.Range(0, 32).Select(mask => mask == 31 ? "All" : mask == 0 ? "None"
            : string.Join(", ", FilterNames.Where((_, bit) => (mask & (1 << bit)) != 0))).ToList());
        filter.SetValueWithoutNotify(31);
        filter.onValueChanged.AddListener(mask => { menu.FilterValue = mask; menu.ShowSettings(); });

        (menu.ModTabs, menu.ModTabController) = menu.TabGroup("ModTabs", root, 60f, 180f, 400f, 780f, false);
        (menu.SectionTabs, menu.SectionTabController) = menu.TabGroup("SectionTabs", root, 480f, 180f, 1380f, 56f, true);
        RectTransform viewport = GameUi.Place(GameUi.Rect("SettingsViewport", root), 480f, 250f, 1380f, 710f);
        menu.Content = GameUi.Rect("Content", viewport);
        ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
        (scroll.viewport, scroll.content, scroll.horizontal) = (viewport, (RectTransform)menu.Content, false);
        GameUi.Place((RectTransform)menu.Content, 0f, 0f, 1380f, 0f);

        Button back = GameUi.Button(root, "BackButton", "BACK", () =>
        {
            (UIPage parent, PageTransistion transistion) = page.GetParentPage();
            handler.TransistionToPage(parent, transistion);
        });
        GameUi.Place((RectTransform)back.transform, 60f, 980f, 220f, 56f);
        return menu;
    }

    private (ModdedTABS, ModdedTabController) TabGroup(string name, Transform root, float x, float y, float width, float height, bool sections)
    {
        RectTransform rect = GameUi.Place(GameUi.Rect(name, root), x, y, width, height);
        ModdedTABS tabs = rect.gameObject.AddComponent<ModdedTABS>();
        (tabs.Menu, tabs.Sections) = (this, sections);
        ModdedTabController controller = rect.gameObject.AddComponent<ModdedTabController>();
        controller.Vertical = !sections;
        controller.Content = GameUi.Rect("Content", rect);
        GameUi.Place((RectTransform)controller.Content, 0f, 0f, width, height);
        ScrollRect scroll = rect.gameObject.AddComponent<ScrollRect>();
        (scroll.viewport, scroll.content, scroll.horizontal, scroll.vertical) = (rect, (RectTransform)controller.Content, sections, !sections);
        return (tabs, controller);
    }

    private void OnEnable() => RefreshSettings();

    // Reads the mod settings again; the mod tabs are rebuilt only when the mods changed.
    public void RefreshSettings()
    {
        ModConfigPlugin.LoadModSettings();
        settings = SettingsHandler.Instance.GetAllSettings().OfType<IBepInExProperty>()
            .Where(p => p is not IConditionalSetting c || c.ShouldShow()).ToList();
        // Mods in reverse load order.
        List<string> mods = settings.Select(p => p.GetCategory()).Distinct().Reverse().ToList();
        SetTabs(ModTabs, ModTabController, mods);
        if (!mods.Contains(selectedMod)) selectedMod = mods.FirstOrDefault() ?? "";
        ModdedTABSButton button = Button(ModTabController, selectedMod);
        if (ModTabs.selectedButton != button) ModTabs.Select(button);
        else { BuildSectionTabs(); ShowSettings(); }
    }

    public void BuildSectionTabs()
    {
        SetTabs(SectionTabs, SectionTabController, settings.Where(p => p.GetCategory() == selectedMod).Select(p => p.GetSection()).Distinct().ToList());
        ModdedTABSButton button = Button(SectionTabController, selectedSection);
        if (SectionTabs.selectedButton != null) SectionTabs.selectedButton.Selected = false;
        SectionTabs.selectedButton = button;
        if (button != null) button.Selected = true;
    }

    // One cell per setting of the selected mod (and section) that passes the search and the filter.
    public void ShowSettings()
    {
        foreach (SettingsUICell cell in m_spawnedCells) if (cell != null) Destroy(cell.gameObject);
        m_spawnedCells.Clear();
        foreach (IBepInExProperty property in settings)
        {
            if (property.GetCategory() != selectedMod || (selectedSection.Length > 0 && property.GetSection() != selectedSection)) continue;
            if (search.Length > 0 && property.GetDisplayName().IndexOf(search, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            if ((FilterValue & (1 << FilterBit(property))) == 0) continue;
            property.RefreshValueFromConfig();
            SettingsUICell cell = SettingsUICell.Create(Content);
            GameUi.Place((RectTransform)cell.transform, 0f, m_spawnedCells.Count * 66f, 1380f, 60f);
            cell.Setup((Setting)property);
            m_spawnedCells.Add(cell);
        }
        ((RectTransform)Content).sizeDelta = new Vector2(1380f, m_spawnedCells.Count * 66f);
    }

    private static int FilterBit(IBepInExProperty property) => property switch
    {
        BoolSetting => 0,
        FloatSetting or IntSetting => 1,
        StringSetting => 2,
        EnumSetting => 3,
        _ => 4,
    };

    private static ModdedTABSButton Button(ModdedTabController controller, string category) =>
        controller.Tabs.Where(t => t != null).Select(t => t.GetComponent<ModdedTABSButton>()).FirstOrDefault(b => b != null && b.category == category);

    private static void SetTabs(ModdedTABS tabs, ModdedTabController controller, List<string> names)
    {
        if (controller.Tabs.Where(t => t != null).Select(t => t.name).SequenceEqual(names)) return;
        foreach (GameObject tab in controller.Tabs) if (tab != null) Destroy(tab);
        controller.Tabs.Clear();
        tabs.selectedButton = null;
        foreach (string name in names)
        {
            PeakMenuButton element = MenuAPI.CreateMenuButton(name).ParentTo(controller.Content);
            element.name = name;
            int index = controller.Tabs.Count;
            if (controller.Vertical) GameUi.Place(element.RectTransform, 0f, index * 56f, 380f, 50f);
            else GameUi.Place(element.RectTransform, index * 230f, 0f, 220f, 50f);
            ModdedTABSButton tab = element.gameObject.AddComponent<ModdedTABSButton>();
            (tab.category, tab.text) = (name, element.Text);
            element.Button.onClick.AddListener(() => tabs.Select(tab));
            controller.Tabs.Add(element.gameObject);
        }
        ((RectTransform)controller.Content).sizeDelta = controller.Vertical
            ? new Vector2(380f, names.Count * 56f) : new Vector2(names.Count * 230f, 50f);
    }
}
