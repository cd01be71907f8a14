// Stand-in for the Input System's actions: InputActionAsset, InputActionMap, InputAction and InputBinding, read from the bound controls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem;

public class InputActionAsset
{
    private readonly List<InputActionMap> m_Maps = new();
    public ReadOnlyArray<InputActionMap> actionMaps => new(m_Maps);

    public InputActionMap AddActionMap(string name)
    {
        var map = new InputActionMap(name) { asset = this };
        m_Maps.Add(map);
        return map;
    }

    /// <summary>
    /// Matches by name only, unlike the Input System, which also accepts the map's ID.
    /// </summary>
    public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        => m_Maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase))
           ?? (throwIfNotFound ? throw new ArgumentException($"No action map '{nameOrId}'") : null);

    // "Action" in any map, or "Map/Action".
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
    {
        // IDs are not matched here, unlike the Input System's lookup, which also accepts an
        // action's ID.
        int slash = actionNameOrId.IndexOf('/');
        var maps = slash < 0 ? m_Maps : m_Maps.Where(m => string.Equals(m.name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase));
        var action = maps.Select(m => m.FindAction(actionNameOrId.Substring(slash + 1))).FirstOrDefault(a => a != null);
        return action ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}'") : null);
    }
}

public sealed class InputActionMap
{
    private readonly List<InputAction> m_Actions = new();
    public InputActionMap(string name = null) { this.name = name; }
    public string name { get; }
    public InputActionAsset asset { get; internal set; }
    public ReadOnlyArray<InputAction> actions => new(m_Actions);

    public InputAction AddAction(string name, string binding = null)
    {
        var action = new InputAction(name, binding) { actionMap = this };
        m_Actions.Add(action);
        return action;
    }

    public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        => m_Actions.Find(a => string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase))
           ?? (throwIfNotFound ? throw new ArgumentException($"No action '{nameOrId}'") : null);
}

// A button-like action: pressed while any control its bindings resolve to is pressed.
public sealed class InputAction
{
    private readonly List<InputBinding> m_Bindings = new();

    public InputAction(string name = null, string binding = null)
    {
        this.name = name;
        if (binding != null) AddBinding(binding);
    }

    public string name { get; }
    public InputActionMap actionMap { get; internal set; }
    public ReadOnlyArray<InputBinding> bindings => new(m_Bindings);
    public ReadOnlyArray<InputControl> controls => new(Controls().ToList());
    public InputControl activeControl => Controls().FirstOrDefault(c => c.Held());

    public void AddBinding(string path) => m_Bindings.Add(new InputBinding(path, name));

    /// <summary>
    /// Reads the bound controls whether or not the action is enabled, unlike the Input System,
    /// where a disabled action reports not pressed.
    /// </summary>
    public bool IsPressed() => Controls().Any(c => c.Held());
    public bool WasPressedThisFrame() => Controls().Any(c => c.Down());
    public bool WasReleasedThisFrame() => Controls().Any(c => c.Up());
    public bool WasPerformedThisFrame() => WasPressedThisFrame();

    // "<Keyboard>/escape", "<Gamepad>/start", "/Mouse/leftButton": the device by its kind, then the control below it.
    private IEnumerable<ButtonControl> Controls()
    {
        foreach (var binding in m_Bindings)
        {
            string path = binding.effectivePath ?? "";
            int end = path.StartsWith("<") ? path.IndexOf('>') : path.IndexOf('/', 1);
            if (end < 0 || end + 2 > path.Length) continue;
            string kind = path.Substring(1, end - 1);
            // Only keyboard, mouse and gamepad kinds resolve here; other layouts, usages in braces
            // and wildcards give no control, unlike the Input System.
            InputDevice device = kind.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) ? InputSystem.keyboard
                : kind.Equals("Mouse", StringComparison.OrdinalIgnoreCase) ? InputSystem.mouse
                : kind.Equals("Gamepad", StringComparison.OrdinalIgnoreCase) || kind.Equals(InputSystem.gamepad.layout, StringComparison.OrdinalIgnoreCase) ? InputSystem.gamepad : null;
            if (device?.Find(path.Substring(end + 2)) is ButtonControl control) yield return control;
        }
    }
}

public struct InputBinding
{
    public InputBinding(string path, string action = null, string groups = null, string name = null)
    {
        this.path = path;
        this.action = action;
        this.groups = groups;
        this.name = name;
        overridePath = null;
        isComposite = false;
        isPartOfComposite = false;
    }

    public string name { get; set; }
    public string path { get; set; }
    public string overridePath { get; set; }
    public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    public string groups { get; set; }
    public string action { get; set; }
    public bool isComposite { get; set; }
    public bool isPartOfComposite { get; set; }
}
