/*
 * Decides, once per frame, whether a gamepad back press may leave the page. Allow swallows the
 * first B or Start press, records its time and shows a bottom hint, and lets a second press within
 * Window seconds through. The hint is a persistent overlay that Build creates lazily on the first
 * Show. The nested Fader hides and fades it using the shared _shownAt timestamp. Reset clears the
 * pending first press and the cached frame result.
 */
using ModConfigEnhance.Overview;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ModConfigEnhance;

/// <summary>
/// 频道内返回的双击保护：一次误触「返回」就会丢掉刚改的东西。第一次按返回不放行，在底部提示「快速连按两次退出页面」；
/// 0.5 秒内再按一次才真返回。
/// </summary>
internal static class BackGuard
{
    const float Window = 0.5f;
    const float HintSeconds = 1.6f;

    /// <summary>
    /// -10 means no first press is pending: unscaledTime minus -10 is at least 10, far beyond
    /// Window, so the next press always counts as a first press.
    /// </summary>
    static float _firstAt = -10f;
    static int _frame = -1;
    static bool _result;

    internal static bool Allow()
    {
        // 已被别处吞掉的返回不算作按了一下。
        if (GamepadSupport.BackSwallowed || ControllerReadingSurface.ConsumeBack())
            return false;

        // 同一帧会被查询好几遍，每帧只结算一次 —— 否则第二次查询会把本帧的一按误判成两按。
        if (_frame == Time.frameCount) return _result;
        _frame = Time.frameCount;
        // 非手柄输入、或本帧不是手柄 B/Start 触发的返回，直接放行。
        var gp = Gamepad.current;
        if (!GamepadSupport.IsGamepad || gp == null || !(gp.buttonEast.wasPressedThisFrame || gp.startButton.wasPressedThisFrame))
            return _result = true;

        // Unscaled time keeps the window working while timeScale is zero. Clearing _firstAt after
        // a pass makes a third quick press start a new pair instead of passing again. Example: a
        // first press at 3.2 and a second at 3.6 give 0.4 ≤ 0.5, so the second press passes.
        if (Time.unscaledTime - _firstAt <= Window) { _firstAt = -10f; HideNow(); return _result = true; }
        _firstAt = Time.unscaledTime;
        Show();
        return _result = false;
    }

    static void Show()
    {
        try
        {
            if (!_hint) Build();
            if (_text)
            {
                var key = GamepadIntent.Glyph("buttonEast", out var sprite);
                if (sprite) _text.spriteAsset = sprite;
                else key = "B"; // 没有图标时用文字兜底。
                _text.text = string.Format(Loc.T("Press {0} twice quickly to leave this page",
                    "快速连按两次「{0}」退出页面", "快速連按兩次「{0}」退出頁面"), key);
            }
            // _shownAt must be set before activation; otherwise Fader could see a stale age
            // already past HintSeconds and hide the hint on its first Update.
            _shownAt = Time.unscaledTime;
            _hint.SetActive(true);
            if (_group) _group.alpha = 1f;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"[返回保护] 提示显示失败：{e.Message}"); }
    }

    static float _shownAt = -10f;

    /// <summary>换场景的善后：别把上一局的半次按键带进菜单 —— 否则第一次按 B 就放行出去了。</summary>
    internal static void Reset() { _firstAt = -10f; _frame = -1; HideNow(); }

    static void HideNow()
    {
        if (_hint) _hint.SetActive(false);
    }

    static GameObject _hint;
    static CanvasGroup _group;
    static TMPro.TextMeshProUGUI _text;

    /// <summary>
    /// 提示是自己的 DontDestroyOnLoad 根，跨场景常驻，靠 SetActive 收起。
    /// </summary>
    static void Build()
    {
        _hint = new GameObject("MCE_BackGuardHint", typeof(RectTransform));
        Object.DontDestroyOnLoad(_hint);
        var canvas = _hint.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The very high sorting order draws the hint above other overlay canvases, and the
        // CanvasGroup settings below keep it from taking any input.
        canvas.sortingOrder = 32000;
        var scaler = _hint.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Matching height scales the plate with screen height against the 1080 reference.
        scaler.matchWidthOrHeight = 1f;
        _group = _hint.AddComponent<CanvasGroup>();
        _group.interactable = false;
        _group.blocksRaycasts = false;
        _hint.AddComponent<Fader>();

        var plate = new GameObject("Plate", typeof(RectTransform), typeof(UnityEngine.UI.Image)).GetComponent<RectTransform>();
        plate.SetParent(_hint.transform, false);
        plate.anchorMin = plate.anchorMax = new Vector2(0.5f, 0f);
        plate.pivot = new Vector2(0.5f, 0f);
        plate.anchoredPosition = new Vector2(0f, 64f);
        plate.sizeDelta = new Vector2(420f, 46f);
        var plateImg = plate.GetComponent<UnityEngine.UI.Image>();
        plateImg.sprite = ModConfigSidebarWidgets.RoundedSprite;
        plateImg.type = UnityEngine.UI.Image.Type.Sliced;
        plateImg.color = new Color(0.06f, 0.07f, 0.08f, 0.9f);
        plateImg.raycastTarget = false;

        _text = OverviewUi.Text(plate, string.Empty, 20f);
        _text.richText = true;
        _text.alignment = TMPro.TextAlignmentOptions.Center;
        _text.raycastTarget = false;
        var textRect = _text.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(12f, 0f);
        textRect.offsetMax = new Vector2(-12f, 0f);

        _hint.SetActive(false);
    }

    sealed class Fader : MonoBehaviour
    {
        void Update()
        {
            var age = Time.unscaledTime - _shownAt;
            if (age >= HintSeconds) { gameObject.SetActive(false); return; }
            // The hint stays fully opaque for 1.2 seconds, then fades linearly over the last 0.4;
            // at age 1.4, alpha is (1.6 − 1.4) / 0.4 = 0.5.
            if (_group) _group.alpha = age < 1.2f ? 1f : Mathf.Clamp01((HintSeconds - age) / 0.4f);
        }
    }
}
