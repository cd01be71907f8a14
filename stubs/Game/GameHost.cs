// Stand-in for the game's boot and scenes: the host entry that shows the main menu or the pause menu of a run under way.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.UI;

public static class GameHost
{
    // Raised when a settings page (main or pause menu) has been built; PEAKLib.UI runs its builders here.
    public static event Action<UIPage> SettingsPageBuilt;

    public static GameObject Menu { get; private set; }
    private static bool _booted;

    // The main menu: no run under way (no local character, not paused).
    public static UIPageHandler ShowMainMenu()
    {
        Boot();
        EndRun();
        return BuildMenu("MainMenu", handler =>
        {
            MainMenuMainPage main = Page<MainMenuMainPage>(handler, "MainMenuMainPage");
            MainMenuSettingsPage settings = Page<MainMenuSettingsPage>(handler, "MainMenuSettingsPage");
            settings.parentPage = main;
            MenuButtons(main, handler, settings, ("PLAY", StartRun), ("QUIT", Application.Quit));
            BuildSettings(settings);
            return main;
        });
    }

    // The pause menu of a run under way (a local character exists; InPauseMenu is true).
    public static UIPageHandler ShowPauseMenu()
    {
        Boot();
        StartRun();
        GUIManager.InPauseMenu = true;
        return BuildMenu("PauseMenu", handler =>
        {
            PauseMenuMainPage main = Page<PauseMenuMainPage>(handler, "PauseMenuMainPage");
            PauseMenuSettingsMenuPage settings = Page<PauseMenuSettingsMenuPage>(handler, "PauseMenuSettingsMenuPage");
            settings.parentPage = main;
            MenuButtons(main, handler, settings, ("RESUME", ResumeRun), ("MAIN MENU", () => ShowMainMenu()));
            BuildSettings(settings);
            return main;
        });
    }

    // Closes the pause menu; the run goes on.
    public static void ResumeRun()
    {
        CloseMenu();
        GUIManager.InPauseMenu = false;
    }

    private static void StartRun()
    {
        CloseMenu();
        GUIManager.InPauseMenu = false;
        if (Character.localCharacter == null)
        {
            Character.localCharacter = new GameObject("Character").AddComponent<Character>();
            GUIManager.instance = new GameObject("GUIManager").AddComponent<GUIManager>();
        }
    }

    private static void EndRun()
    {
        if (Character.localCharacter != null) UnityEngine.Object.Destroy(Character.localCharacter.gameObject);
        if (GUIManager.instance != null) UnityEngine.Object.Destroy(GUIManager.instance.gameObject);
        Character.localCharacter = null;
        GUIManager.InPauseMenu = false;
    }

    private static void CloseMenu()
    {
        if (Menu != null) { Menu.SetActive(false); UnityEngine.Object.Destroy(Menu); }
        Menu = null;
    }

    private static UIPageHandler BuildMenu(string name, Func<UIPageHandler, UIPage> pages)
    {
        CloseMenu();
        Menu = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        ((RectTransform)Menu.transform).sizeDelta = new Vector2(1920f, 1080f);
        Menu.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        UIPageHandler handler = GameUi.Rect("PageHandler", Menu.transform, fill: true).gameObject.AddComponent<UIPageHandler>();
        UIPage first = pages(handler);
        handler.TransistionToPage(first, new SetActivePageTransistion());
        return handler;
    }

    private static T Page<T>(UIPageHandler handler, string name) where T : UIPage
    {
        RectTransform rect = GameUi.Rect(name, handler.transform, fill: true);
        rect.gameObject.SetActive(false);
        return rect.gameObject.AddComponent<T>();
    }

    // The title and three buttons: first, SETTINGS, last.
    private static void MenuButtons(UIPage main, UIPageHandler handler, UIPage settings, (string label, Action action) first, (string label, Action action) last)
    {
        GameUi.Text(GameUi.Place(GameUi.Rect("Title", main.transform), 80f, 80f, 800f, 90f), "PEAK", 72f);
        (string label, Action action)[] buttons =
            { first, ("SETTINGS", () => handler.TransistionToPage(settings, new SetActivePageTransistion())), last };
        for (int i = 0; i < buttons.Length; i++)
        {
            Action action = buttons[i].action;
            Button button = GameUi.Button(main.transform, "UI_MainMenuButton_" + buttons[i].label, buttons[i].label, () => action());
            GameUi.Place((RectTransform)button.transform, 80f, 260f + i * 80f, 360f, 64f);
        }
    }

    private static void BuildSettings(UIPage page)
    {
        page.gameObject.AddComponent<SharedSettingsMenu>().Build(page);
        SettingsPageBuilt?.Invoke(page);
    }

    // Once per process: event system, fonts, the game's settings and its "Default" action map.
    private static void Boot()
    {
        if (_booted) return;
        _booted = true;
        if (EventSystem.current == null)
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)));
        GameObject fonts = new("FontFallbackSwapper");
        UnityEngine.Object.DontDestroyOnLoad(fonts);
        fonts.AddComponent<FontFallbackSwapper>().mainBaseFont = new TMP_FontAsset { name = "DarumaDropOne-Regular SDF" };

        InputActionAsset asset = InputSystem.actions ?? new InputActionAsset();
        InputActionMap map = asset.FindActionMap("Default") ?? asset.AddActionMap("Default");
        foreach (var (action, paths) in new[]
        {
            ("Jump", new[] { "<Keyboard>/space", "<Gamepad>/buttonSouth" }), ("Interact", new[] { "<Keyboard>/e", "<Gamepad>/buttonWest" }),
            ("Sprint", new[] { "<Keyboard>/leftShift", "<Gamepad>/leftStickPress" }), ("Crouch", new[] { "<Keyboard>/leftCtrl", "<Gamepad>/buttonEast" }),
            ("Emote", new[] { "<Keyboard>/r" }), ("Ping", new[] { "<Mouse>/middleButton" }), ("Pause", new[] { "<Keyboard>/escape", "<Gamepad>/start" }),
        })
        {
            InputAction added = map.AddAction(action, paths[0]);
            for (int i = 1; i < paths.Length; i++) added.AddBinding(paths[i]);
        }
        InputSystem.actions = asset;

        SettingsHandler settings = SettingsHandler.Instance;
        settings.AddSetting(new GameEnumSetting("Window Mode", "GENERAL", 1, "Windowed", "Fullscreen", "Borderless"));
        settings.AddSetting(new GameBoolSetting("Invert Mouse Y", "GENERAL", false));
        settings.AddSetting(new GameFloatSetting("Master Volume", "AUDIO", 0.8f, 0f, 1f));
        settings.AddSetting(new GameFloatSetting("Mouse Sensitivity", "CONTROLS", 1f, 0.1f, 5f));
        foreach (InputAction action in map.actions) settings.AddSetting(new KeybindSetting(action));
    }
}
