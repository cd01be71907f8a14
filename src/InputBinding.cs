using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ModConfigEnhance;

/// <summary>Input System binding paths such as "&lt;Keyboard&gt;/space" or "&lt;Gamepad&gt;/buttonSouth".</summary>
internal static class InputBindingPath
{
    private static readonly string[] PadLayouts = { "Gamepad", "XInputController", "DualShockGamepad", "DualSenseGamepadHID", "SwitchProControllerHID" };
    private static readonly string[] MouseControls = { "leftButton", "rightButton", "middleButton", "forwardButton", "backButton", "scroll", "scroll/up", "scroll/down", "position", "delta" };
    private static readonly string[] StickParts = { "", "/up", "/down", "/left", "/right", "/x", "/y" };

    /// <summary>True when the path names a known control of a keyboard, mouse or pad.</summary>
    internal static bool IsValid(string path)
    {
        if (!Split(path, out var device, out var control)) return false;
        switch (GetDevice(path))
        {
            case "Keyboard":
                // Digit keys are named "1", "2"… on the keyboard; the others by their Key name.
                return control.Equals("anyKey", StringComparison.OrdinalIgnoreCase)
                    || (control.Length == 1 && char.IsDigit(control[0]))
                    || (Enum.TryParse(control, true, out Key key) && key != Key.None && Enum.IsDefined(typeof(Key), key));
            case "Mouse":
                return MouseControls.Contains(control, StringComparer.OrdinalIgnoreCase);
            case "Gamepad":
                return GamepadComboRules.Buttons.Contains(control, StringComparer.OrdinalIgnoreCase)
                    || StickParts.Any(p => control.Equals("leftStick" + p, StringComparison.OrdinalIgnoreCase)
                        || control.Equals("rightStick" + p, StringComparison.OrdinalIgnoreCase))
                    || control.Equals("dpad", StringComparison.OrdinalIgnoreCase);
            default:
                return false;
        }
    }

    /// <summary>The device family of a path: "Keyboard", "Mouse", "Gamepad" (any pad layout), or the
    /// layout as written.</summary>
    internal static string GetDevice(string path)
    {
        if (!Split(path, out var device, out _)) throw new ArgumentException("Not an input path: " + path);
        if (device.Equals("Keyboard", StringComparison.OrdinalIgnoreCase)) return "Keyboard";
        if (device.Equals("Mouse", StringComparison.OrdinalIgnoreCase)) return "Mouse";
        return PadLayouts.Contains(device, StringComparer.OrdinalIgnoreCase) ? "Gamepad" : device;
    }

    private static bool Split(string path, out string device, out string control)
    {
        device = control = "";
        if (string.IsNullOrEmpty(path) || path[0] != '<') return false;
        int close = path.IndexOf(">/", StringComparison.Ordinal);
        if (close < 2 || close + 2 >= path.Length) return false;
        device = path.Substring(1, close - 1);
        control = path.Substring(close + 2);
        return true;
    }
}

/// <summary>How a key shows on a settings cell: the game's sprite tag where it has one, else the
/// short label. A KeyCode and the path of the same key give the same text.</summary>
internal static class InputBindingDisplay
{
    internal static string GetSpriteTagText(KeyCode key) => GetSpriteTagText(key.ToString());

    internal static string GetSpriteTagText(string binding)
    {
        var (label, gamepad) = KeyChips.Describe(binding ?? "");
        return KeyChips.OfficialIcon(label, gamepad, out var tag, out _) ? tag : label;
    }
}
