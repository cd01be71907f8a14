using System;
using HarmonyLib;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.UI;

namespace ModConfigEnhance;

/// <summary>
/// Which device the player used last, Back presses already used up, and the parts that make the
/// plug-in's controls reachable with a pad: a focus frame, scrolling into view, slider and panel
/// focus.
/// </summary>
internal static class GamepadSupport
{
    private static int _frame = -1;
    private static bool _gamepad;
    private static Vector2 _mouseAt;
    private static bool _mouseKnown;
    private static bool _tracking;
    private static int _typingBackFrame = -1;

    /// <summary>True when the last input came from a pad; keyboard keys, mouse clicks and mouse
    /// movement set it back to false.</summary>
    internal static bool IsGamepad
    {
        get { Sample(); return _gamepad; }
    }

    /// <summary>Back is ignored up to and including this frame (it was used by something else).</summary>
    internal static int SwallowBackUntil = -1;

    internal static bool BackSwallowed => Time.frameCount <= SwallowBackUntil;

    /// <summary>
    /// Runs at most once per frame, so every reader in a frame sees the same answer.
    /// </summary>
    private static void Sample()
    {
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        try
        {
            bool pad = PadUsed(Gamepad.current);
            var mouse = Mouse.current;
            bool pointer = false;
            if (mouse != null)
            {
                var at = mouse.position.ReadValue();
                // Two pixels of drift do not count as using the mouse.
                pointer = (_mouseKnown && (at - _mouseAt).sqrMagnitude > 4f)
                    || mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame;
                _mouseAt = at;
                _mouseKnown = true;
            }
            bool keys = Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame;
            if (pad) _gamepad = true;
            else if (keys || pointer) _gamepad = false;
        }
        catch
        {
            // A device that fails to read leaves the last answer in place.
        }
    }

    private static bool PadUsed(Gamepad pad)
    {
        if (pad == null) return false;
        foreach (var name in GamepadComboRules.Buttons)
        {
            var control = GamepadCombos.Control(pad, name);
            if (control != null && control.wasPressedThisFrame) return true;
        }
        // Half tilt of either stick counts, so a resting stick's drift does not.
        return pad.leftStick.ReadValue().sqrMagnitude > 0.25f || pad.rightStick.ReadValue().sqrMagnitude > 0.25f;
    }

    /// <summary>
    /// Samples the devices every frame (so no press is missed when nothing reads IsGamepad), keeps
    /// a text field reached with a pad from starting to edit until A (which opens Steam's
    /// on-screen keyboard where there is one), and keeps a gated slider's value still until it is
    /// engaged. Runs once.
    /// </summary>
    internal static void EnsureInputTracking(Harmony harmony)
    {
        if (_tracking) return;
        _tracking = true;
        var host = new GameObject("MCE_InputTracking");
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<Tracker>();
        Patch(harmony, AccessTools.Method(typeof(TMP_InputField), "OnSelect"), nameof(FieldSelectPrefix), nameof(FieldSelectPostfix));
        Patch(harmony, AccessTools.Method(typeof(TMP_InputField), "OnSubmit"), nameof(FieldSubmitPrefix));
        Patch(harmony, AccessTools.Method(typeof(Slider), "OnMove"), nameof(SliderMovePrefix));
    }

    private static void Patch(Harmony harmony, System.Reflection.MethodInfo method, string prefix, string postfix = null)
    {
        try
        {
            if (method == null) throw new MissingMethodException(prefix);
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(GamepadSupport), prefix),
                postfix: postfix != null ? new HarmonyMethod(typeof(GamepadSupport), postfix) : null);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[手柄] 补丁挂载失败（" + prefix + "）：" + e.Message); }
    }

    /// <summary>
    /// With a pad, moving onto a text field only selects it, so the pad can move on past it; A
    /// then starts editing (see FieldSubmitPrefix).
    /// </summary>
    private static void FieldSelectPrefix(TMP_InputField __instance, out bool __state)
    {
        __state = __instance.shouldActivateOnSelect;
        if (IsGamepad) __instance.shouldActivateOnSelect = false;
    }

    private static void FieldSelectPostfix(TMP_InputField __instance, bool __state) => __instance.shouldActivateOnSelect = __state;

    /// <summary>
    /// A text field chosen with a pad opens Steam's on-screen keyboard on Big Picture or a Deck;
    /// elsewhere, or when Steam says no, the field starts editing as usual.
    /// </summary>
    private static bool FieldSubmitPrefix(TMP_InputField __instance)
    {
        if (__instance == null || __instance.isFocused || !__instance.IsInteractable() || !IsGamepad) return true;
        return !GamepadIntent.TrySteamKeyboard(__instance);
    }

    /// <summary>
    /// Until a gated slider is engaged with A, left and right move to the neighbour instead of
    /// changing the value.
    /// </summary>
    private static bool SliderMovePrefix(Slider __instance, AxisEventData __0)
    {
        var gate = __instance.GetComponent<SliderGate>();
        if (gate == null || gate.Engaged || !IsGamepad) return true;
        if (__0.moveDir != MoveDirection.Left && __0.moveDir != MoveDirection.Right) return true;
        var next = __0.moveDir == MoveDirection.Left ? __instance.FindSelectableOnLeft() : __instance.FindSelectableOnRight();
        if (next != null) EventSystem.current?.SetSelectedGameObject(next.gameObject);
        return false;
    }

    /// <summary>
    /// Back while typing only ends the typing. Active still holds last frame's state, so a Back
    /// that already closed the field earlier in this frame is caught too. Every call in the same
    /// frame gives the same answer.
    /// </summary>
    internal static bool ConsumeTypingBack()
    {
        if (_typingBackFrame == Time.frameCount) return true;
        bool typing = TypingGuard.FieldFocusedNow();
        if (!typing && !TypingGuard.Active) return false;
        if (typing) EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>().DeactivateInputField();
        TypingGuard.Active = false;
        _typingBackFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// Makes a control reachable with a pad: it gets a focus frame while a pad selects it and,
    /// given a scroll area, is scrolled into view then (row is the part to show, the control itself
    /// when null). Sliders get a <see cref="SliderGate"/>. Unless the caller wires the navigation
    /// itself, an explicit navigation with no targets (as templates can bring) becomes automatic.
    /// </summary>
    internal static void MarkSelectable(GameObject go, ScrollRect scroll = null, Transform row = null, bool ownNavigation = false)
    {
        var selectable = go != null ? go.GetComponent<Selectable>() : null;
        if (selectable == null) return;
        var nav = selectable.navigation;
        if (!ownNavigation && nav.mode == Navigation.Mode.Explicit && nav.selectOnUp == null && nav.selectOnDown == null
            && nav.selectOnLeft == null && nav.selectOnRight == null)
            selectable.navigation = new Navigation { mode = Navigation.Mode.Automatic };
        var highlight = go.GetComponent<FocusHighlight>() ?? go.AddComponent<FocusHighlight>();
        if (scroll != null) { highlight.Scroll = scroll; highlight.Row = row; }
        if (go.GetComponent<Slider>() != null && go.GetComponent<SliderGate>() == null) go.AddComponent<SliderGate>();
    }

    private static bool SelectedWithPad(GameObject go)
    {
        var es = EventSystem.current;
        return es != null && es.currentSelectedGameObject == go && IsGamepad;
    }

    private sealed class Tracker : MonoBehaviour
    {
        private void Update() => Sample();
    }

    /// <summary>A transition that leaves the page where it is (Back was used up on the page).</summary>
    internal sealed class NoopTransistion : PageTransistion
    {
        internal static readonly NoopTransistion Shared = new();
        public override void Transistion(UIPage from, UIPage to) { }
    }

    /// <summary>
    /// A thin frame around the control while a pad selects it; orange while the control is engaged
    /// (a reading surface borrowing the pad).
    /// </summary>
    internal sealed class FocusHighlight : MonoBehaviour
    {
        private static readonly Color Selected = new(0.96f, 0.92f, 0.80f, 0.95f);
        private static readonly Color Engaged = new(0.98f, 0.62f, 0.25f, 1f);
        internal ScrollRect Scroll;
        internal Transform Row;
        private GameObject _frame;
        private bool _shown, _engaged;

        internal void SetEngaged(bool engaged)
        {
            _engaged = engaged;
            if (_frame != null)
                foreach (var edge in _frame.GetComponentsInChildren<Image>(true)) edge.color = engaged ? Engaged : Selected;
        }

        private void LateUpdate()
        {
            bool show = SelectedWithPad(gameObject);
            if (show == _shown) return;
            _shown = show;
            if (show)
            {
                Frame().SetActive(true);
                _frame.transform.SetAsLastSibling();
                ScrollIntoView();
            }
            else if (_frame != null) _frame.SetActive(false);
        }

        private void OnDisable()
        {
            _shown = false;
            if (_frame != null) _frame.SetActive(false);
        }

        private GameObject Frame()
        {
            if (_frame != null) return _frame;
            var frame = new GameObject("MCE_FocusHighlight", typeof(RectTransform));
            var rect = (RectTransform)frame.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(-3f, -3f); rect.offsetMax = new Vector2(3f, 3f);
            frame.AddComponent<LayoutElement>().ignoreLayout = true;
            // Four 2 px edges: top, bottom, left, right.
            Edge(rect, new Vector2(0, 1), Vector2.one, new Vector2(0, -2), Vector2.zero);
            Edge(rect, Vector2.zero, new Vector2(1, 0), Vector2.zero, new Vector2(0, 2));
            Edge(rect, Vector2.zero, new Vector2(0, 1), Vector2.zero, new Vector2(2, 0));
            Edge(rect, new Vector2(1, 0), Vector2.one, new Vector2(-2, 0), Vector2.zero);
            _frame = frame;
            SetEngaged(_engaged);
            return frame;
        }

        private static void Edge(RectTransform parent, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
        {
            var edge = new GameObject("Edge", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)edge.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = min; rect.anchorMax = max;
            rect.offsetMin = offsetMin; rect.offsetMax = offsetMax;
            edge.GetComponent<Image>().raycastTarget = false;
        }

        /// <summary>Moves the scroll area just far enough to show the whole row.</summary>
        private void ScrollIntoView()
        {
            var scroll = Scroll;
            var row = (Row != null ? Row : transform) as RectTransform;
            if (scroll == null || row == null || scroll.content == null || scroll.viewport == null || !scroll.vertical) return;
            float range = scroll.content.rect.height - scroll.viewport.rect.height;
            if (range <= 1f) return;
            var corners = new Vector3[4];
            row.GetWorldCorners(corners);
            // Distances below the content's top edge.
            float top = scroll.content.rect.yMax - scroll.content.InverseTransformPoint(corners[1]).y;
            float bottom = scroll.content.rect.yMax - scroll.content.InverseTransformPoint(corners[0]).y;
            float offset = (1f - scroll.verticalNormalizedPosition) * range;
            if (top < offset) offset = top;
            else if (bottom > offset + scroll.viewport.rect.height) offset = bottom - scroll.viewport.rect.height;
            else return;
            scroll.StopMovement();
            scroll.verticalNormalizedPosition = 1f - Mathf.Clamp(offset, 0f, range) / range;
        }
    }

    /// <summary>
    /// The settings page's two panels (mod list and options). Remembers the last control chosen
    /// in the options panel; EnterOptions moves the pad's focus there.
    /// </summary>
    internal sealed class PanelFocus : MonoBehaviour
    {
        internal Transform Options;
        private GameObject _lastOption;

        internal void EnterOptions()
        {
            var es = EventSystem.current;
            if (es == null || Options == null) return;
            var selected = es.currentSelectedGameObject;
            if (selected != null && selected.transform.IsChildOf(Options)) return;
            var target = _lastOption != null && _lastOption.activeInHierarchy ? _lastOption : null;
            if (target == null)
                foreach (var control in Options.GetComponentsInChildren<Selectable>(false))
                    if (control.IsInteractable()) { target = control.gameObject; break; }
            if (target != null) es.SetSelectedGameObject(target);
        }

        private void Update()
        {
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null && Options != null && selected.transform.IsChildOf(Options)) _lastOption = selected;
        }
    }

    /// <summary>
    /// With a pad, A engages a slider so left and right change its value; A again, B or leaving
    /// the slider lets go, and B then does not also leave the page.
    /// </summary>
    internal sealed class SliderGate : MonoBehaviour, ICancelHandler
    {
        internal bool Engaged;

        private void Update()
        {
            if (!SelectedWithPad(gameObject)) { Engaged = false; return; }
            var pad = Gamepad.current;
            if (pad == null) return;
            if (pad.buttonSouth.wasPressedThisFrame) Engaged = !Engaged;
            else if (Engaged && pad.buttonEast.wasPressedThisFrame) Release();
        }

        public void OnCancel(BaseEventData data)
        {
            if (!Engaged) return;
            Release();
            data.Use();
        }

        private void Release()
        {
            Engaged = false;
            SwallowBackUntil = Time.frameCount;
        }
    }

    /// <summary>
    /// The overview's ribbon tabs are plain buttons; this gives them the game's soft tick when the
    /// pointer enters or a pad selects them.
    /// </summary>
    internal sealed class RibbonHoverSound : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        private static SFX_Instance _sfx;
        private int _playedFrame = -1;

        public void OnPointerEnter(PointerEventData data) => Play();

        public void OnSelect(BaseEventData data)
        {
            if (IsGamepad) Play();
        }

        private void Play()
        {
            // At most once a frame, so a pointer that also selects plays one tick.
            if (_playedFrame == Time.frameCount) return;
            _playedFrame = Time.frameCount;
            try
            {
                if (_sfx == null)
                {
                    var prefab = Templates.SettingsCellPrefab;
                    _sfx = prefab != null ? prefab.GetComponent<SettingsUICell>()?.fadeInSFX : null;
                }
                if (_sfx != null) _sfx.Play(default);
            }
            catch { }
        }
    }
}
