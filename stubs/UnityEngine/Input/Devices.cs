// Stand-in for the Input System's devices: Keyboard, Mouse, Gamepad (one of each is connected), the Key enum and InputSystem.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem;

public enum Key
{
    /// <summary>
    /// Has no alias members such as LeftWindows, LeftCommand or AltGr, which the Input System's Key
    /// defines with the values of the meta and right Alt keys.
    /// </summary>
    None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
    Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
    LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
    CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
    NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
    Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5
}

public class Keyboard : InputDevice
{
    private readonly Dictionary<Key, KeyControl> m_Keys = new();
    private readonly List<KeyControl> m_All = new();

    internal Keyboard() : base("Keyboard", "Keyboard", "Keyboard")
    {
        foreach (Key key in Enum.GetValues(typeof(Key)))
        {
            if (key == Key.None) continue;
            string name = key.ToString();
            // Digit keys are named by their digit ("1"), the others camel-cased ("leftCtrl", "numpad5").
            name = name.StartsWith("Digit") ? name.Substring(5) : name.StartsWith("OEM") ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
            var control = new KeyControl(name, this, key);
            m_Keys[key] = control;
            m_All.Add(control);
        }
        var keys = m_All.ToArray();
        anyKey = new ButtonControl("anyKey", this, s => Array.Exists(keys, k => k.IsValueConsideredPressed(k.Read(s))) ? 1 : 0) { synthetic = true };
    }

    /// <summary>
    /// Never null: the one keyboard is always there, unlike the Input System, where current is null
    /// while no keyboard is connected.
    /// </summary>
    public static Keyboard current => InputSystem.keyboard;
    public KeyControl this[Key key] => m_Keys.TryGetValue(key, out var control) ? control : throw new ArgumentOutOfRangeException(nameof(key));
    public ReadOnlyArray<KeyControl> allKeys => new(m_All);
    public ButtonControl anyKey { get; }
    public KeyControl escapeKey => this[Key.Escape];
    public KeyControl backquoteKey => this[Key.Backquote];
    public KeyControl enterKey => this[Key.Enter];
    public KeyControl spaceKey => this[Key.Space];
    public KeyControl tabKey => this[Key.Tab];
    public KeyControl leftCtrlKey => this[Key.LeftCtrl];
    public KeyControl rightCtrlKey => this[Key.RightCtrl];
    public KeyControl leftShiftKey => this[Key.LeftShift];
    public KeyControl rightShiftKey => this[Key.RightShift];
    public KeyControl leftAltKey => this[Key.LeftAlt];
    public KeyControl rightAltKey => this[Key.RightAlt];
    public KeyControl leftMetaKey => this[Key.LeftMeta];
    public KeyControl rightMetaKey => this[Key.RightMeta];
}

public class Mouse : InputDevice
{
    internal Mouse() : base("Mouse", "Mouse", "Mouse")
    {
        position = new Vector2Control("position", this);
        delta = new Vector2Control("delta", this);
        scroll = new Vector2Control("scroll", this);
        leftButton = new ButtonControl("leftButton", this);
        rightButton = new ButtonControl("rightButton", this);
        middleButton = new ButtonControl("middleButton", this);
        forwardButton = new ButtonControl("forwardButton", this);
        backButton = new ButtonControl("backButton", this);
    }

    /// <summary>
    /// Likewise never null here, unlike the Input System when no mouse is connected.
    /// </summary>
    public static Mouse current => InputSystem.mouse;
    public Vector2Control position { get; }
    public Vector2Control delta { get; }
    public Vector2Control scroll { get; }
    public ButtonControl leftButton { get; }
    public ButtonControl rightButton { get; }
    public ButtonControl middleButton { get; }
    public ButtonControl forwardButton { get; }
    public ButtonControl backButton { get; }
}

public class Gamepad : InputDevice
{
    internal Gamepad() : base("XInputControllerWindows", "XInputControllerWindows", "Xbox Controller")
    {
        dpad = new DpadControl("dpad", this);
        buttonSouth = new ButtonControl("buttonSouth", this);
        buttonWest = new ButtonControl("buttonWest", this);
        buttonNorth = new ButtonControl("buttonNorth", this);
        buttonEast = new ButtonControl("buttonEast", this);
        leftStickButton = new ButtonControl("leftStickPress", this);
        rightStickButton = new ButtonControl("rightStickPress", this);
        startButton = new ButtonControl("start", this);
        selectButton = new ButtonControl("select", this);
        leftShoulder = new ButtonControl("leftShoulder", this);
        rightShoulder = new ButtonControl("rightShoulder", this);
        leftTrigger = new ButtonControl("leftTrigger", this);
        rightTrigger = new ButtonControl("rightTrigger", this);
        leftStick = new StickControl("leftStick", this);
        rightStick = new StickControl("rightStick", this);
    }

    /// <summary>
    /// Always the one pad, and all always holds exactly that pad, unlike the Input System, where
    /// current is null and all is empty while no gamepad is connected.
    /// </summary>
    public static Gamepad current => InputSystem.gamepad;
    public static ReadOnlyArray<Gamepad> all => new(new[] { InputSystem.gamepad });
    public DpadControl dpad { get; }
    public ButtonControl buttonSouth { get; }
    public ButtonControl buttonWest { get; }
    public ButtonControl buttonNorth { get; }
    public ButtonControl buttonEast { get; }
    public ButtonControl leftStickButton { get; }
    public ButtonControl rightStickButton { get; }
    public ButtonControl startButton { get; }
    public ButtonControl selectButton { get; }
    public ButtonControl leftShoulder { get; }
    public ButtonControl rightShoulder { get; }
    public ButtonControl leftTrigger { get; }
    public ButtonControl rightTrigger { get; }
    public StickControl leftStick { get; }
    public StickControl rightStick { get; }

    public ButtonControl this[GamepadButton button] => button switch
    {
        GamepadButton.DpadUp => dpad.up, GamepadButton.DpadDown => dpad.down,
        GamepadButton.DpadLeft => dpad.left, GamepadButton.DpadRight => dpad.right,
        GamepadButton.North => buttonNorth, GamepadButton.East => buttonEast,
        GamepadButton.South => buttonSouth, GamepadButton.West => buttonWest,
        GamepadButton.LeftStick => leftStickButton, GamepadButton.RightStick => rightStickButton,
        GamepadButton.LeftShoulder => leftShoulder, GamepadButton.RightShoulder => rightShoulder,
        GamepadButton.Start => startButton, GamepadButton.Select => selectButton,
        GamepadButton.LeftTrigger => leftTrigger, GamepadButton.RightTrigger => rightTrigger,
        _ => throw new ArgumentOutOfRangeException(nameof(button))
    };
}

// No joystick is connected here; the type is only tested against.
public class Joystick : InputDevice
{
    internal Joystick() : base("Joystick", "Joystick", "Joystick") { }
}

public static class InputSystem
{
    internal static readonly Keyboard keyboard = new();
    internal static readonly Mouse mouse = new();
    internal static readonly Gamepad gamepad = new();
    private static readonly InputDevice[] s_Devices = { keyboard, mouse, gamepad };

    static InputSystem() => Hook();

    /// <summary>
    /// A fixed list of the three devices, unlike the Input System, whose list changes as devices
    /// are added and removed.
    /// </summary>
    public static ReadOnlyArray<InputDevice> devices => new(s_Devices);
    public static event Action<InputEventPtr, InputDevice> onEvent;
    public static InputActionAsset actions { get; set; }

    // The state rolls at the start of every frame.
    internal static void Hook()
    {
        EngineLoop.BeforeFrame -= Roll;
        EngineLoop.BeforeFrame += Roll;
    }

    // Back to nothing held (a fresh host start); listeners and actions stay.
    internal static void Reset()
    {
        foreach (var device in s_Devices) device.Clear();
        Hook();
    }

    private static void Roll()
    {
        foreach (var device in s_Devices) device.Roll();
    }

    internal static void Raise(InputEventPtr eventPtr, InputDevice device)
    {
        foreach (Action<InputEventPtr, InputDevice> listener in onEvent?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { listener(eventPtr, device); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
