/*
 * Samples the current gamepad once per frame and turns it into UI intent: a right-trigger layer,
 * right-stick scrolling with eased speed, a right-stick held flag with a short release grace, and
 * left-stick or D-pad direction edges. GamepadIntent also suspends EventSystem navigation while
 * any owner holds it, scrolls the most fitting ScrollRect under a root, resolves button glyphs,
 * and opens the Steam on-screen keyboard for an input field. GamepadLock hooks InputSystem.onEvent
 * between Begin and End. It records rising-edge presses of a fixed button list from the current
 * pad and writes zeros into the buttons and both sticks of every gamepad event, so the game reads
 * the pad as idle. After End, buttons still down keep being masked until an event shows them
 * released, and then the hook removes itself.
 */
using System;
using System.Collections.Generic;
using Portningsbolaget;
using Portningsbolaget.Platforms;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;
using Zorro.Core;

namespace ModConfigEnhance
{
    /// <summary>
    /// Every getter calls Sample first, so all values read within one frame come from the same
    /// snapshot.
    /// </summary>
    internal static class GamepadIntent
    {
        /// <summary>
        /// Frame of the last Sample; -1 makes the first call always sample.
        /// </summary>
        private static int _frame = -1;
        /// <summary>
        /// Compared squared (0.0225), so the right stick counts as held past a tilt of 0.15, lower
        /// than the 0.25 scroll threshold.
        /// </summary>
        internal const float HoldDeadzone = 0.15f;

        /// <summary>
        /// Frame from which the held flag may clear, e.g. last tilt seen at frame 99 gives 102, so
        /// samples at 100 and 101 still report held.
        /// </summary>
        private static int _releaseAt = -1;
        private const int ReleaseGraceFrames = 3;

        private static bool _layer;
        private static bool _rightStick;
        private static bool _rightStickHeld;
        internal static bool Layer
        {
            get { Sample(); return _layer; }
        }

        /// <summary>
        /// Raw stick Y only while the stick is past the scroll threshold, otherwise 0.
        /// </summary>
        internal static float ScrollY
        {
            get { Sample(); return _rightStick ? Gamepad.current.rightStick.ReadValue().y : 0; }
        }

        internal static float ScrollX
        {
            get { Sample(); return _rightStick ? Gamepad.current.rightStick.ReadValue().x : 0; }
        }

        private static float _scrollSince = -1f;

        /// <summary>
        /// Multiplier grows with seconds held h as 1 + h² + 0.6h, capped at 5: h=1 gives 2.6, h=2
        /// would be 6.2 and is capped to 5; holding the trigger layer multiplies by 2.5 more.
        /// </summary>
        internal static float ScrollSpeed(float baseSpeed)
        {
            Sample();
            // A negative start time means the stick is not scrolling, so no easing applies.
            float held = _scrollSince < 0 ? 0 : Time.unscaledTime - _scrollSince;
            float eased = Mathf.Min(5.0f, 1.0f + held * held * 1.0f + held * 0.6f);
            return baseSpeed * eased * (_layer ? 2.5f : 1);
        }

        internal static bool RightStickHeld
        {
            get { Sample(); return _rightStickHeld; }
        }

        private static void Sample()
        {
            if (_frame == Time.frameCount)
                return;
            _frame = Time.frameCount;

            var pad = Gamepad.current;
            // Without a current pad or when GamepadSupport.IsGamepad is false, all right-stick and
            // layer flags read false.
            bool connected = pad != null && GamepadSupport.IsGamepad;
            _layer = connected && pad.rightTrigger.ReadValue() > 0.5f;
            // 0.0625 is 0.25 squared, so scrolling starts past a quarter tilt.
            _rightStick = connected && pad.rightStick.ReadValue().sqrMagnitude > 0.0625f;

            // Marks the first scrolling frame and resets on release, which restarts the
            // ScrollSpeed easing.
            if (!_rightStick)
                _scrollSince = -1;
            else if (_scrollSince < 0)
                _scrollSince = Time.unscaledTime;

            float tiltSquared = connected ? pad.rightStick.ReadValue().sqrMagnitude : 0f;
            if (tiltSquared > HoldDeadzone * HoldDeadzone)
            {
                _rightStickHeld = true;
                _releaseAt = Time.frameCount + ReleaseGraceFrames;
            }
            else if (_rightStickHeld && Time.frameCount >= _releaseAt)
                _rightStickHeld = false;

            // Left-stick edges are computed here, once per frame, whichever getter samples first;
            // this needs only a pad, not IsGamepad.
            if (pad != null)
                StickEdge(pad.leftStick.ReadValue());
        }

        /// <summary>
        /// A D-pad press this frame wins, checked up, down, left, right in that order; otherwise
        /// the left stick's edge direction for this frame is returned.
        /// </summary>
        internal static MoveDirection PressedDirection()
        {
            var pad = Gamepad.current;
            if (pad == null)
                return MoveDirection.None;

            if (pad.dpad.up.wasPressedThisFrame)
                return MoveDirection.Up;
            if (pad.dpad.down.wasPressedThisFrame)
                return MoveDirection.Down;
            if (pad.dpad.left.wasPressedThisFrame)
                return MoveDirection.Left;
            if (pad.dpad.right.wasPressedThisFrame)
                return MoveDirection.Right;

            Sample();
            return _stickCache;
        }

        /// <summary>
        /// Previous left-stick value, the frame it was read, and the direction found for that
        /// frame.
        /// </summary>
        private static Vector2 _lastStick;
        private static int _lastStickFrame = -1;
        private static MoveDirection _stickCache = MoveDirection.None;
        /// <summary>
        /// Compared with sqrMagnitude directly, so the left stick must pass a magnitude of 0.5 to
        /// count.
        /// </summary>
        internal const float ScrollDeadzone = 0.25f;

        /// <summary>
        /// Reports a direction only on the frame the stick moves from inside to outside the
        /// threshold, by dominant axis: (0.3, -0.7) has sqrMagnitude 0.58, |y| is larger and y is
        /// negative, so Down. Holding it out returns None until it comes back in.
        /// </summary>
        private static MoveDirection StickEdge(Vector2 now)
        {
            if (_lastStickFrame == Time.frameCount)
                return _stickCache;

            bool wasIn = _lastStick.sqrMagnitude > ScrollDeadzone;
            bool isIn = now.sqrMagnitude > ScrollDeadzone;
            // Cleared every new frame so a held stick does not repeat.
            _stickCache = MoveDirection.None;
            if (isIn && !wasIn)
                _stickCache = Mathf.Abs(now.x) > Mathf.Abs(now.y)
                    ? (now.x > 0 ? MoveDirection.Right : MoveDirection.Left)
                    : (now.y > 0 ? MoveDirection.Up : MoveDirection.Down);
            _lastStick = now;
            _lastStickFrame = Time.frameCount;
            return _stickCache;
        }

        /// <summary>
        /// Owners currently suspending navigation, the EventSystem whose sendNavigationEvents was
        /// turned off, and the value it had before.
        /// </summary>
        private static readonly List<UnityEngine.Object> _owners = new List<UnityEngine.Object>();
        private static EventSystem _suppressed;
        private static bool _savedNavigation;

        /// <summary>
        /// Owner-counted: the first hold saves and disables navigation on the current EventSystem,
        /// and only removing the last owner writes the saved value back. Destroyed owners are
        /// pruned by Unity's null comparison.
        /// </summary>
        internal static void HoldNavigation(UnityEngine.Object owner, bool hold)
        {
            var es = EventSystem.current;
            if (hold)
            {
                if (es == null)
                    return;
                _owners.RemoveAll(o => o == null);
                // If the current EventSystem has changed, the earlier holds are dropped and the
                // new system is captured fresh.
                if (_suppressed != null && _suppressed != es)
                {
                    _suppressed = null;
                    _owners.Clear();
                }
                if (!_owners.Contains(owner))
                    _owners.Add(owner);
                if (_suppressed == null)
                {
                    _suppressed = es;
                    _savedNavigation = es.sendNavigationEvents;
                    es.sendNavigationEvents = false;
                }
            }
            else
            {
                _owners.RemoveAll(o => o == null);
                // Releasing an owner that was not holding, or while others still hold, changes
                // nothing.
                if (!_owners.Remove(owner) || _owners.Count > 0)
                    return;
                Restore();
            }
        }

        /// <summary>
        /// Restores navigation at once, whoever still holds it.
        /// </summary>
        internal static void ReleaseAll()
        {
            Restore();
        }

        internal static void Release(UnityEngine.Object owner)
        {
            HoldNavigation(owner, false);
        }

        private static void Restore()
        {
            _owners.Clear();
            if (_suppressed != null)
            {
                _suppressed.sendNavigationEvents = _savedNavigation;
                _suppressed = null;
            }
        }

        /// <summary>
        /// Returns true when right-stick input was used for scrolling under root. The target is the
        /// selected object's reading surface scroll or nearest parent ScrollRect; if that cannot
        /// scroll, the child ScrollRect with the most overflow is chosen.
        /// </summary>
        internal static bool ScrollWithin(Transform root)
        {
            float vertical = ScrollY;
            float horizontal = ScrollX;
            if (vertical == 0 && horizontal == 0)
                return false;
            ScrollRect scroll = null;
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null && selected.transform.IsChildOf(root))
            {
                var attached = selected.GetComponent<ModConfigEnhance.Overview.ControllerReadingSurface>();
                scroll = attached != null && attached.Scroll != null ? attached.Scroll : selected.GetComponentInParent<ScrollRect>();
            }
            if (scroll == null || !Scrollable(scroll))
            {
                float best = 0f;
                foreach (var candidate in root.GetComponentsInChildren<ScrollRect>())
                {
                    if (Scrollable(candidate))
                    {
                        // Overflow adds both axes, e.g. content 1500 tall in a 600 viewport with
                        // equal widths gives 900.
                        float overflow = (candidate.content.rect.height - candidate.viewport.rect.height)
                            + (candidate.content.rect.width - candidate.viewport.rect.width);
                        if (overflow > best)
                        {
                            best = overflow;
                            scroll = candidate;
                        }
                    }
                }
            }
            if (scroll == null || !Scrollable(scroll))
                return false;
            // A scroll with an attached reading surface hands the stick input to it instead of
            // moving the position here.
            var attachedSurface = ModConfigEnhance.Overview.ControllerReadingSurface.ForScroll(scroll);
            if (attachedSurface != null)
                return attachedSurface.ScrollRightStick();
            // Cancels inertia so the ScrollRect's own velocity does not fight the manual position
            // change.
            scroll.StopMovement();
            // Pixels to move this frame: 900 px/s scaled by the eased speed. Dividing by overflow
            // converts to normalized units, e.g. 15 px over 900 px overflow moves 0.0167.
            float amount = GamepadIntent.ScrollSpeed(900f) * Time.unscaledDeltaTime;
            if (scroll.vertical && Mathf.Abs(vertical) > 0)
            {
                float overflow = scroll.content.rect.height - scroll.viewport.rect.height;
                // The overflow above 1 px avoids dividing by a near-zero range; Clamp01 keeps the
                // position inside the content.
                if (overflow > 1f)
                    scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + vertical * amount / overflow);
            }
            if (scroll.horizontal && Mathf.Abs(horizontal) > 0)
            {
                float overflow = scroll.content.rect.width - scroll.viewport.rect.width;
                if (overflow > 1f)
                    scroll.horizontalNormalizedPosition = Mathf.Clamp01(scroll.horizontalNormalizedPosition + horizontal * amount / overflow);
            }
            return true;
        }

        /// <summary>
        /// True only for an active ScrollRect with content and viewport whose content exceeds the
        /// viewport by more than 1 px on an enabled axis.
        /// </summary>
        private static bool Scrollable(ScrollRect scroll)
        {
            if (scroll == null || !scroll.isActiveAndEnabled || scroll.content == null || scroll.viewport == null)
                return false;
            if (scroll.vertical && scroll.content.rect.height > scroll.viewport.rect.height + 1f)
                return true;
            return scroll.horizontal && scroll.content.rect.width > scroll.viewport.rect.width + 1f;
        }

        /// <summary>
        /// Shared by glyph and keyboard failures, so only the first failure of either kind is
        /// logged.
        /// </summary>
        private static bool _warned;

        internal static bool WantsHold
        {
            get { Sample(); return _layer || _rightStickHeld; }
        }

        /// <summary>
        /// Tries the game's sprite tag for "&lt;Gamepad&gt;/" + control with the sprite set of the
        /// connected pad family. A missing tag, missing set or exception returns a text label with
        /// sprites null, and an unlisted control name is returned unchanged.
        /// </summary>
        internal static string Glyph(string control, out TMP_SpriteAsset sprites)
        {
            sprites = null;
            try
            {
                var data = SingletonAsset<InputSpriteData>.Instance;
                if (data != null)
                {
                    string path = "<Gamepad>/" + control;
                    string tag = data.GetSpriteTagFromInputPathGamepad(path);
                    sprites = SpriteSet(data);
                    if (!string.IsNullOrEmpty(tag) && sprites != null)
                        return tag;
                }
            }
            catch (Exception error)
            {
                WarnOnce("[手柄] 读取按键图标失败：" + error.Message);
            }

            sprites = null;
            switch (control)
            {
                case "buttonSouth": return "A";
                case "buttonEast": return "B";
                case "buttonWest": return "X";
                case "buttonNorth": return "Y";
                case "leftShoulder": return "LB";
                case "rightShoulder": return "RB";
                case "rightTrigger": return "RT";
                case "leftTrigger": return "LT";
                case "select": return "View";
                case "start": return "Menu";
                case "leftStickPress": return "L3";
                case "rightStickPress": return "R3";
                case "up": return "↑";
                case "down": return "↓";
                case "left": return "←";
                case "right": return "→";
                default: return control;
            }
        }

        /// <summary>
        /// Matches the lowercased layout and display name, DualSense before DualShock; with no pad
        /// or no match the Xbox set is used.
        /// </summary>
        internal static TMP_SpriteAsset SpriteSet(InputSpriteData data)
        {
            string family = (Gamepad.current?.layout + " " + Gamepad.current?.displayName).ToLowerInvariant();
            if (family.Contains("dualsense"))
                return data.ps5Sprites;
            if (family.Contains("dualshock"))
                return data.ps4Sprites;
            if (family.Contains("switch"))
                return data.switchSprites;
            return data.xboxSprites;
        }

        private static void WarnOnce(string message)
        {
            if (_warned)
                return;
            _warned = true;
            Plugin.Log.LogWarning(message);
        }

        /// <summary>
        /// One Steam callback is created lazily and kept; _target is the single field waiting for a
        /// result, so a new Open replaces any earlier pending field.
        /// </summary>
        private static class SteamKeyboard
        {
            internal const int MaxLength = 2048;

            private static Steamworks.Callback<Steamworks.GamepadTextInputDismissed_t> _callback;
            private static TMP_InputField _target;

            internal static bool Open(TMP_InputField field, string title, bool multiline, uint max)
            {
                if (_callback == null)
                    _callback = Steamworks.Callback<Steamworks.GamepadTextInputDismissed_t>.Create(Dismissed);
                _target = field;
                bool opened = Steamworks.SteamUtils.ShowGamepadTextInput(
                    Steamworks.EGamepadTextInputMode.k_EGamepadTextInputModeNormal,
                    multiline
                        ? Steamworks.EGamepadTextInputLineMode.k_EGamepadTextInputLineModeMultipleLines
                        : Steamworks.EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine,
                    title,
                    max,
                    field.text ?? "");
                // A failed open clears the target so a later dismissal cannot write into this
                // field.
                if (!opened)
                    _target = null;
                return opened;
            }

            /// <summary>
            /// The target is cleared before any checks, so each request is handled at most once;
            /// cancelled input or a field that became inactive or non-interactable is ignored.
            /// </summary>
            private static void Dismissed(Steamworks.GamepadTextInputDismissed_t result)
            {
                var field = _target;
                _target = null;
                if (field == null || !result.m_bSubmitted || !field.gameObject.activeInHierarchy || !field.interactable)
                    return;
                uint entered = Steamworks.SteamUtils.GetEnteredGamepadTextLength();
                // Buffer sized one past the reported length.
                if (!Steamworks.SteamUtils.GetEnteredGamepadTextInput(out string text, entered + 1))
                    return;
                // e.g. a limit of 10 and 14 entered characters keeps the first 10.
                if (field.characterLimit > 0 && text.Length > field.characterLimit)
                    text = text.Substring(0, field.characterLimit);
                field.text = text;
                // Raises end-edit and submit as if the text had been typed and confirmed.
                field.onEndEdit?.Invoke(text);
                field.onSubmit?.Invoke(text);
            }
        }

        /// <summary>
        /// Returns false, meaning the caller should fall back, unless the platform is Steam in Big
        /// Picture or on Steam Deck. The limit passed is characterLimit capped at 2048: 50 gives
        /// 50, while 0 or 5000 give 2048. Existing text over 2048 characters also returns false.
        /// </summary>
        internal static bool TrySteamKeyboard(TMP_InputField field)
        {
            try
            {
                var platform = PlatformManager.Platform as SteamRuntimeManager;
                if (platform == null)
                    return false;

                if (!platform.UsingBigPictureMode && !platform.OnSteamDeck)
                    return false;

                string title = field.placeholder is TMP_Text label && !string.IsNullOrWhiteSpace(label.text)
                    ? label.text : Loc.T("Enter text", "输入文字", "輸入文字");
                if ((field.text?.Length ?? 0) > SteamKeyboard.MaxLength)
                    return false;
                uint max = (uint)(field.characterLimit > 0 ? Math.Min(field.characterLimit, SteamKeyboard.MaxLength) : SteamKeyboard.MaxLength);
                platform.m_onDialogDone = null;
                return SteamKeyboard.Open(field, title, field.lineType != TMP_InputField.LineType.SingleLine, max);
            }
            catch (Exception error)
            {
                WarnOnce("[手柄] Steam 屏幕键盘不可用：" + error.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Begin must come before DrainPresses or Pressed give anything; End or Shutdown ends the lock.
    /// </summary>
    internal static class GamepadLock
    {
        internal static bool Active { get; private set; }
        private static GameObject _owner;

        /// <summary>
        /// Control paths resolved per pad through GamepadCombos.Control; names it cannot resolve
        /// are skipped.
        /// </summary>
        private static readonly string[] Names =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth",
            "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger",
            "dpad/up", "dpad/down", "dpad/left", "dpad/right",
            "leftStickPress", "rightStickPress", "start", "select"
        };

        /// <summary>
        /// Last pressed state per name, rising-edge presses waiting to be drained, and names still
        /// down when the lock ended.
        /// </summary>
        private static readonly Dictionary<string, bool> _raw = new Dictionary<string, bool>();
        private static readonly List<string> _presses = new List<string>();
        private static readonly HashSet<string> _sticky = new HashSet<string>();
        private static bool _subscribed;

        /// <summary>
        /// Snapshots the current pressed state first, so a button already down at Begin does not
        /// queue a press.
        /// </summary>
        internal static void Begin(GameObject owner)
        {
            _owner = owner;
            Active = true;
            _sticky.Clear();
            _presses.Clear();
            _raw.Clear();
            var pad = Gamepad.current;
            if (pad != null)
                foreach (var name in Names)
                {
                    var control = GamepadCombos.Control(pad, name);
                    _raw[name] = control != null && control.IsValueConsideredPressed(control.ReadValue());
                }
            Subscribe();
        }

        internal static void End()
        {
            if (!Active)
                return;
            Active = false;
            _owner = null;
            // 已按住的不算作新按下
            foreach (var pair in _raw)
                if (pair.Value)
                    _sticky.Add(pair.Key);
            // With nothing held the hook goes now; otherwise it stays to mask held buttons until
            // they are released.
            if (_sticky.Count == 0)
                Unsubscribe();
        }

        /// <summary>
        /// Unlike End, drops held-button masking and unhooks immediately.
        /// </summary>
        internal static void Shutdown()
        {
            Active = false;
            _owner = null;
            _sticky.Clear();
            Unsubscribe();
        }

        internal static bool Pressed(string name)
        {
            return _raw.TryGetValue(name, out var pressed) && pressed;
        }

        /// <summary>
        /// Moves queued press names into the list in arrival order and empties the queue.
        /// </summary>
        internal static void DrainPresses(List<string> into)
        {
            into.AddRange(_presses);
            _presses.Clear();
        }

        /// <summary>
        /// The flag keeps OnEvent from being added twice.
        /// </summary>
        private static void Subscribe()
        {
            if (_subscribed)
                return;
            InputSystem.onEvent += OnEvent;
            _subscribed = true;
        }

        private static void Unsubscribe()
        {
            if (!_subscribed)
                return;
            InputSystem.onEvent -= OnEvent;
            _subscribed = false;
        }

        /// <summary>
        /// Handles only gamepad state and delta-state events.
        /// </summary>
        private static void OnEvent(InputEventPtr eventPtr, InputDevice device)
        {
            try
            {
                var pad = device as Gamepad;
                if (pad == null)
                    return;
                if (!eventPtr.IsA<StateEvent>() && !eventPtr.IsA<DeltaStateEvent>())
                    return;

                if (Active)
                {
                    // 宿主消失也释放，避免手柄永久失灵
                    if (_owner == null || !_owner.activeInHierarchy)
                    {
                        Plugin.Log.LogWarning("[手柄锁] 录键页已关闭，自动解锁。");
                        End();
                    }
                }

                if (Active)
                {
                    // Only events from the current pad update state and presses, but every
                    // gamepad's events are zeroed.
                    bool focus = ReferenceEquals(pad, Gamepad.current);
                    foreach (var name in Names)
                    {
                        var control = GamepadCombos.Control(pad, name);
                        if (control == null)
                            continue;
                        // A delta event that does not carry this control returns false, so its
                        // state is left as it was.
                        if (focus && control.ReadValueFromEvent(eventPtr, out var value))
                        {
                            bool now = control.IsValueConsideredPressed(value);
                            bool before = _raw.TryGetValue(name, out var old) && old;
                            if (now && !before)
                                _presses.Add(name);
                            _raw[name] = now;
                        }
                        // Zeroed after reading, so the game sees the button released while presses
                        // are still recorded.
                        control.WriteValueIntoEvent(0f, eventPtr);
                    }
                    // Sticks are not tracked but are zeroed so the game cannot navigate during the
                    // lock.
                    pad.leftStick.WriteValueIntoEvent(Vector2.zero, eventPtr);
                    pad.rightStick.WriteValueIntoEvent(Vector2.zero, eventPtr);
                }
                else
                {
                    // After End, each held button reads as zero until an event shows it up, e.g. A
                    // held at End stays masked until its release event, then leaves the set, and
                    // an empty set unhooks.
                    if (_sticky.Count == 0)
                    {
                        Unsubscribe();
                        return;
                    }
                    List<string> released = null;
                    foreach (var name in _sticky)
                    {
                        var control = GamepadCombos.Control(pad, name);
                        if (control == null)
                            continue;
                        if (control.ReadValueFromEvent(eventPtr, out var value)
                            && !control.IsValueConsideredPressed(value))
                            (released ?? (released = new List<string>())).Add(name);
                        else
                            control.WriteValueIntoEvent(0f, eventPtr);
                    }
                    if (released != null)
                        foreach (var name in released)
                            _sticky.Remove(name);
                    if (_sticky.Count == 0)
                        Unsubscribe();
                }
            }
            catch (Exception error)
            {
                // 异常绝不能冒泡进输入系统，否则手柄永久失灵
                Plugin.Log.LogWarning("[手柄锁] 事件处理失败，已解锁：" + error.Message);
                Active = false;
                _owner = null;
                _sticky.Clear();
                Unsubscribe();
            }
        }
    }
}
