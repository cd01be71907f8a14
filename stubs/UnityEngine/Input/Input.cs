// Stand-in for Unity's legacy UnityEngine.Input, reading the same host-set state as the Input System's devices.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine;

public static class Input
{
    private static Dictionary<KeyCode, ButtonControl> s_Controls;

    public static bool GetKey(KeyCode key) => Control(key)?.Held() == true;
    public static bool GetKeyDown(KeyCode key) => Control(key)?.Down() == true;
    public static bool GetKeyUp(KeyCode key) => Control(key)?.Up() == true;
    public static bool anyKey => Controls().Values.Any(c => c.Held());
    public static bool anyKeyDown => Controls().Values.Any(c => c.Down());
    public static Vector3 mousePosition => InputSystem.InputSystem.mouse.position.ReadValue();
    /// <summary>
    /// Always empty here; Unity's gives the text the IME is composing.
    /// </summary>
    public static string compositionString => "";

    private static ButtonControl Control(KeyCode key) => Controls().TryGetValue(key, out var control) ? control : null;

    // Keys by their legacy names, mouse buttons as Mouse0-4, the pad's buttons as JoystickButton0-9 (XInput order).
    private static Dictionary<KeyCode, ButtonControl> Controls()
    {
        if (s_Controls != null) return s_Controls;
        var map = new Dictionary<KeyCode, ButtonControl>();
        foreach (var control in InputSystem.InputSystem.keyboard.allKeys)
        {
            string name = control.keyCode.ToString();
            if (name.StartsWith("Digit")) name = "Alpha" + name.Substring(5);
            else if (name == "NumpadEnter") name = "KeypadEnter";
            else if (name.StartsWith("Numpad")) name = "Keypad" + name.Substring(6);
            name = name switch
            {
                "Enter" => "Return", "LeftCtrl" => "LeftControl", "RightCtrl" => "RightControl", "NumLock" => "Numlock",
                "PrintScreen" => "Print", "ContextMenu" => "Menu", _ => name
            };
            if (Enum.TryParse(name, true, out KeyCode code)) map[code] = control;
        }
        var mouse = InputSystem.InputSystem.mouse;
        ButtonControl[] mouseButtons = { mouse.leftButton, mouse.rightButton, mouse.middleButton, mouse.forwardButton, mouse.backButton };
        for (int i = 0; i < mouseButtons.Length; i++) map[KeyCode.Mouse0 + i] = mouseButtons[i];
        var pad = InputSystem.InputSystem.gamepad;
        ButtonControl[] padButtons = { pad.buttonSouth, pad.buttonEast, pad.buttonWest, pad.buttonNorth, pad.leftShoulder, pad.rightShoulder,
            pad.selectButton, pad.startButton, pad.leftStickButton, pad.rightStickButton };
        // Only JoystickButton and Joystick1Button codes are mapped, so Joystick2Button0 and the
        // codes of later joysticks always read false, whereas Unity reads them from further
        // joysticks.
        for (int i = 0; i < padButtons.Length; i++)
        {
            map[KeyCode.JoystickButton0 + i] = padButtons[i];
            map[KeyCode.Joystick1Button0 + i] = padButtons[i];
        }
        return s_Controls = map;
    }
}
