// Stand-in for PEAKLib.UI: the menu API (settings-page builders, buttons, texts) and its elements, as a BepInEx plug-in.
using System;
using System.Collections.Generic;
using BepInEx;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

namespace PEAKLib.UI
{
    [BepInPlugin(Id, "PEAKLib.UI", "1.7.2")]
    public class UIPlugin : BaseUnityPlugin
    {
        public const string Id = "com.github.PEAKModding.PEAKLib.UI";

        private void Awake() => GameHost.SettingsPageBuilt += page => MenuAPI.RunSettingsBuilders(page.transform);
    }

    public static class ElementExtensions
    {
        public static T ParentTo<T>(this T element, Transform parent) where T : PeakElement
        {
            element.transform.SetParent(parent, false);
            return element;
        }
    }

    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);
        private static readonly List<BuilderDelegate> SettingsBuilders = new();

        // The builder runs on every settings page (main and pause menu) when the page is built.
        public static void AddToSettingsMenus(BuilderDelegate builder) => SettingsBuilders.Add(builder);

        internal static void RunSettingsBuilders(Transform page)
        {
            foreach (BuilderDelegate builder in SettingsBuilders.ToArray())
            {
                try { builder(page); }
                catch (Exception e) { Debug.LogError("[PEAKLib.UI] settings builder failed: " + e); }
            }
        }

        public static PeakMenuButton CreateMenuButton(string name) => PeakMenuButton.Build("UI_MainMenuButton_" + name, name);

        public static PeakText CreateText(string text, string name = "UI_PeakText")
        {
            GameObject go = new(name, typeof(RectTransform));
            PeakText element = go.AddComponent<PeakText>();
            element.TextMesh = go.AddComponent<TextMeshProUGUI>();
            element.TextMesh.text = text;
            element.TextMesh.fontSize = 28f;
            if (FontFallbackSwapper.instance != null) element.TextMesh.font = FontFallbackSwapper.instance.mainBaseFont;
            return element;
        }
    }
}

namespace PEAKLib.UI.Elements
{
    public abstract class PeakElement : MonoBehaviour
    {
        public RectTransform RectTransform => (RectTransform)transform;
    }

    public class PeakText : PeakElement
    {
        public TextMeshProUGUI TextMesh;
    }

    public class PeakMenuButton : PeakElement
    {
        public Button Button;
        public Image Panel, BorderTop, BorderBottom;
        public TextMeshProUGUI Text;
        private static RuntimeAnimatorController _controller;

        // Panel, a border line above and below, and the label; animated like the game's menu button
        // (Animation transition, an Animator with the button's controller).
        internal static PeakMenuButton Build(string objectName, string label)
        {
            RectTransform rect = GameUi.Rect(objectName, null);
            rect.sizeDelta = new Vector2(300f, 56f);
            PeakMenuButton element = rect.gameObject.AddComponent<PeakMenuButton>();
            element.Panel = GameUi.Image(rect, "Panel", Peak.UI.SettingsMenu.SettingsColors.BoxColor);
            element.BorderTop = GameUi.Image(rect, "Border", Color.black, false);
            element.BorderBottom = GameUi.Image(rect, "Border (1)", Color.black, false);
            foreach ((Image line, float y) in new[] { (element.BorderTop, 1f), (element.BorderBottom, 0f) })
            {
                line.rectTransform.anchorMin = new Vector2(0f, y);
                line.rectTransform.anchorMax = new Vector2(1f, y);
                line.rectTransform.sizeDelta = new Vector2(0f, 3f);
            }
            element.Text = GameUi.Text(rect, label, 28f);
            element.Text.alignment = TextAlignmentOptions.Center;
            rect.gameObject.AddComponent<Animator>().runtimeAnimatorController = _controller ??= new RuntimeAnimatorController { name = "MainMenuButton" };
            element.Button = rect.gameObject.AddComponent<Button>();
            element.Button.targetGraphic = element.Panel;
            element.Button.transition = Selectable.Transition.Animation;
            element.Button.animationTriggers = new AnimationTriggers
            {
                normalTrigger = "Normal", highlightedTrigger = "Highlighted", pressedTrigger = "Pressed",
                selectedTrigger = "Selected", disabledTrigger = "Disabled"
            };
            return element;
        }

        public PeakMenuButton SetColor(Color color, bool includeBorders = true)
        {
            Panel.color = color;
            if (includeBorders) BorderTop.color = BorderBottom.color = Color.Lerp(color, Color.black, 0.5f);
            return this;
        }
    }

    // A page with a parent page to go back to.
    public class PeakChildPage : UIPage, IHaveParentPage
    {
        public UIPage ParentPage;

        public (UIPage, PageTransistion) GetParentPage() => (ParentPage, new SetActivePageTransistion());
    }

    public static class Templates
    {
        private static GameObject _button, _cell;

        public static GameObject ButtonTemplate => _button != null ? _button : _button = Hidden(PeakMenuButton.Build("UI_MainMenuButton_Template", "TEMPLATE").gameObject);

        public static GameObject SettingsCellPrefab => _cell != null ? _cell : _cell = Hidden(SettingsUICell.Create(null).gameObject);

        private static GameObject Hidden(GameObject template)
        {
            template.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(template);
            return template;
        }
    }
}
