// Stand-in for the person at the screen (example/ and tests only, never src/): frames, keys and pad buttons, pointer, typing, a text dump of the UI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Devices = UnityEngine.InputSystem.InputSystem;

namespace UnityEngine;

public static class Host
{
    private static readonly List<GameObject> s_Hovered = new();

    // Nothing held or hovered, and an EventSystem.
    public static void Start()
    {
        Devices.Reset();
        s_Hovered.Clear();
        if (EventSystem.current != null) return;
        var go = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        Object.DontDestroyOnLoad(go);
    }

    public static void Frames(int n = 1) { for (int i = 0; i < n; i++) EngineLoop.Frame(); }
    public static void Wait(double seconds) => Frames((int)Math.Round(seconds * 60));

    // A tap: pressed for one frame, then released and two more frames. False for an unknown name.
    // Enter, Escape and Backspace also reach the focused input field after the pressed frame.
    public static bool Key(string name)
    {
        var control = KeyboardControl(name) as KeyControl;
        return Tap(control, () =>
        {
            string typed = control.keyCode switch { InputSystem.Key.Enter or InputSystem.Key.NumpadEnter => "\n", InputSystem.Key.Escape => "\u001b", InputSystem.Key.Backspace => "\b", _ => null };
            if (typed != null) FocusedField()?.HostType(typed);
        });
    }

    public static bool Pad(string name) => Tap(PadControl(name));
    public static bool Hold(string name) => Set(AnyControl(name), 1);
    public static bool Release(string name) => Set(AnyControl(name), 0);

    public static bool Click(string text) => Press(Find(text), PointerEventData.InputButton.Left, 1);
    public static bool RClick(string text) => Press(Find(text), PointerEventData.InputButton.Right, 1);

    public static bool DClick(string text)
    {
        var target = Find(text);
        if (!Press(target, PointerEventData.InputButton.Left, 1, 1)) return false;
        if (target == null) target = Find(text);
        return Press(target, PointerEventData.InputButton.Left, 2);
    }

    // Presses on the first element, moves the pointer to the second's centre over a few frames and drops there.
    public static bool Drag(string fromText, string toText)
    {
        GameObject from = Find(fromText), to = Find(toText);
        if (from == null || to == null) return false;
        var data = Pointer(from, PointerEventData.InputButton.Left);
        var mouse = Devices.mouse;
        Set(mouse.leftButton, 1);
        data.pressPosition = data.position;
        data.pointerPressRaycast = data.pointerCurrentRaycast;
        data.pointerPress = ExecuteEvents.ExecuteHierarchy(from, data, ExecuteEvents.pointerDownHandler);
        var dragged = ExecuteEvents.GetEventHandler<IDragHandler>(from);
        ExecuteEvents.Execute(dragged, data, ExecuteEvents.initializePotentialDrag);
        ExecuteEvents.Execute(dragged, data, ExecuteEvents.beginDragHandler);
        Vector2 start = data.position, end = Center(to);
        for (int step = 1; step <= 4; step++)
        {
            var next = start + (end - start) * (step / 4f);
            data.delta = next - data.position;
            data.position = next;
            mouse.SetNow(mouse.position.x, next.x);
            mouse.SetNow(mouse.position.y, next.y);
            data.pointerCurrentRaycast = new RaycastResult { gameObject = step == 4 ? to : from, screenPosition = next };
            ExecuteEvents.Execute(dragged, data, ExecuteEvents.dragHandler);
            Frames(1);
        }
        ExecuteEvents.ExecuteHierarchy(to, data, ExecuteEvents.dropHandler);
        Set(mouse.leftButton, 0);
        ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
        ExecuteEvents.Execute(dragged, data, ExecuteEvents.endDragHandler);
        Frames(2);
        return true;
    }

    // Moves the pointer onto the element (exit/enter as it goes); an empty text moves it off everything.
    public static bool Hover(string text)
    {
        var target = string.IsNullOrEmpty(text) ? null : Find(text);
        if (target == null && !string.IsNullOrEmpty(text)) return false;
        Pointer(target, PointerEventData.InputButton.Left);
        Frames(2);
        return true;
    }

    public static bool Scroll(string text, float delta)
    {
        var target = Find(text);
        if (target == null) return false;
        var data = Pointer(target, PointerEventData.InputButton.Left);
        data.scrollDelta = new Vector2(0, delta);
        ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.scrollHandler);
        Frames(2);
        return true;
    }

    // Types into the focused input field (Enter is Key("Enter")).
    public static bool Type(string text)
    {
        var field = FocusedField();
        if (field == null) return false;
        field.HostType(text);
        Frames(2);
        return true;
    }

    private static TMP_InputField FocusedField()
    {
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        var field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
        return field != null && field.isFocused ? field : Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault(f => f.isFocused);
    }

    // ---- keys and buttons ----

    private static ButtonControl KeyboardControl(string name)
    {
        var keyboard = Devices.keyboard;
        if (string.IsNullOrEmpty(name)) return null;
        if (keyboard.Find(name) is ButtonControl control) return control;
        return !char.IsDigit(name[0]) && Enum.TryParse(name, true, out InputSystem.Key key) && key != InputSystem.Key.None ? keyboard[key] : null;
    }

    // Control paths ("buttonSouth", "start", "dpad/down", "leftStick/up"), "dpadDown", GamepadButton names, property names.
    private static ButtonControl PadControl(string name)
    {
        var pad = Devices.gamepad;
        if (string.IsNullOrEmpty(name)) return null;
        if (pad.Find(name) is ButtonControl control) return control;
        if (name.StartsWith("dpad", StringComparison.OrdinalIgnoreCase) && pad.dpad.Find(name.Substring(4).TrimStart('/')) is ButtonControl dir) return dir;
        if (!char.IsDigit(name[0]) && Enum.TryParse(name, true, out GamepadButton button)) return pad[button];
        return typeof(InputSystem.Gamepad).GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(pad) as ButtonControl;
    }

    private static ButtonControl AnyControl(string name)
        => KeyboardControl(name) ?? PadControl(name) ?? (string.IsNullOrEmpty(name) ? null : Devices.mouse.Find(name) as ButtonControl);

    private static bool Tap(ButtonControl control, Action afterPress = null)
    {
        if (!Set(control, 1)) return false;
        Frames(1);
        afterPress?.Invoke();
        Set(control, 0);
        Frames(2);
        return true;
    }

    // Sets what the host holds; it takes effect at the start of the next frame. A stick direction tilts the stick.
    private static bool Set(ButtonControl control, float value)
    {
        if (control == null) return false;
        if (control.derive == null) control.Write(control.device.host, value);
        else if (control.parent is StickControl stick)
        {
            bool vertical = control.name is "up" or "down";
            float sign = control.name is "up" or "right" ? 1 : -1;
            (vertical ? stick.y : stick.x).Write(control.device.host, value * sign);
        }
        else return false;
        return true;
    }

    // ---- pointer ----

    private static bool Press(GameObject target, PointerEventData.InputButton button, int clicks, int frames = 2)
    {
        if (target == null) return false;
        var data = Pointer(target, button);
        // The mouse button is seen down for one frame, then the UI gets the press, release and click.
        var mouse = Devices.mouse;
        var mouseButton = button switch { PointerEventData.InputButton.Right => mouse.rightButton, PointerEventData.InputButton.Middle => mouse.middleButton, _ => mouse.leftButton };
        Set(mouseButton, 1);
        Frames(1);
        Set(mouseButton, 0);
        data.clickCount = clicks;
        data.eligibleForClick = true;
        data.pressPosition = data.position;
        data.pointerPressRaycast = data.pointerCurrentRaycast;
        data.clickTime = Time.unscaledTime;
        var system = EventSystem.current;
        if (system != null && ExecuteEvents.GetEventHandler<ISelectHandler>(target) != system.currentSelectedGameObject)
            system.SetSelectedGameObject(null, data);
        var pressed = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler)
                      ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
        data.pointerPress = pressed;
        data.rawPointerPress = target;
        ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerUpHandler);
        var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
        if (pressed != null && pressed == click)
        {
            data.pointerClick = click;
            ExecuteEvents.Execute(click, data, ExecuteEvents.pointerClickHandler);
        }
        data.eligibleForClick = false;
        data.pointerPress = null;
        data.rawPointerPress = null;
        Frames(frames);
        return true;
    }

    // Puts the mouse on the target's centre and sends exit/enter to the objects the pointer leaves/reaches.
    private static PointerEventData Pointer(GameObject target, PointerEventData.InputButton button)
    {
        var data = new PointerEventData(EventSystem.current) { button = button, pointerId = -1 - (int)button };
        if (target != null)
        {
            data.position = Center(target);
            var mouse = Devices.mouse;
            mouse.SetNow(mouse.position.x, data.position.x);
            mouse.SetNow(mouse.position.y, data.position.y);
            data.pointerCurrentRaycast = new RaycastResult { gameObject = target, screenPosition = data.position };
        }
        var chain = Chain(target);
        foreach (var old in s_Hovered.ToArray())
        {
            if (old != null && chain.Contains(old)) continue;
            s_Hovered.Remove(old);
            if (old == null) continue;
            data.pointerEnter = old;
            ExecuteEvents.Execute(old, data, ExecuteEvents.pointerExitHandler);
        }
        data.pointerEnter = target;
        foreach (var go in chain)
        {
            if (s_Hovered.Contains(go)) continue;
            s_Hovered.Add(go);
            ExecuteEvents.Execute(go, data, ExecuteEvents.pointerEnterHandler);
        }
        data.hovered.AddRange(s_Hovered);
        return data;
    }

    private static List<GameObject> Chain(GameObject go)
    {
        var chain = new List<GameObject>();
        for (var t = go != null ? go.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
        return chain;
    }

    private static Vector2 Center(GameObject go)
    {
        if (go.transform is not RectTransform rect) return Vector2.zero;
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return (Vector2)((corners[0] + corners[2]) * 0.5f);
    }

    // ---- finding ----

    // Active objects in drawing order: by canvas sorting order, then depth first in sibling order.
    private static List<GameObject> Drawn()
    {
        var list = new List<GameObject>();
        void Walk(Transform t) { if (!t.gameObject.activeInHierarchy) return; list.Add(t.gameObject); for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i)); }
        foreach (var root in SceneManager.Roots.ToArray()) Walk(root);
        return list.Select((go, i) => (go, i)).OrderBy(p => SortingOrder(p.go)).ThenBy(p => p.i).Select(p => p.go).ToList();
    }

    private static int SortingOrder(GameObject go)
    {
        Canvas last = null;
        for (var t = go.transform; t != null; t = t.parent)
            if (t.GetComponent<Canvas>() is { } canvas && canvas.enabled)
            {
                if (canvas.overrideSorting) return canvas.sortingOrder;
                last = canvas;
            }
        return last != null ? last.sortingOrder : 0;
    }

    // The active element whose text (better) or name contains TEXT; a visible one first, an exact match first, then the first drawn.
    private static GameObject Find(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var drawn = Drawn();
        var blockers = Enumerable.Range(0, drawn.Count).Where(i => drawn[i].GetComponent<Graphic>() is { enabled: true, raycastTarget: true }).ToList();
        GameObject best = null;
        int bestScore = 0;
        for (int i = 0; i < drawn.Count; i++)
        {
            var go = drawn[i];
            var label = go.GetComponent<TMP_Text>() is { } tmp && tmp.enabled ? Clean(tmp.text) : null;
            int score = label != null && label.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase) ? 4
                : label != null && label.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ? 3
                : go.name.Equals(text, StringComparison.OrdinalIgnoreCase) ? 2
                : go.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
            if (score == 0) continue;
            if (Visible(go, drawn, blockers, i)) score += 10;
            if (score > bestScore) { best = go; bestScore = score; }
        }
        return best;
    }

    // Not faded out, inside its masks, and not under a raycast target drawn later.
    private static bool Visible(GameObject go, List<GameObject> drawn, List<int> blockers, int index)
    {
        var point = Center(go);
        if (!Inside(go, point)) return false;
        foreach (int i in blockers)
        {
            if (i <= index) continue;
            var other = drawn[i];
            if (other.transform.IsChildOf(go.transform) || go.transform.IsChildOf(other.transform)) continue;
            if (other.transform is RectTransform rect && RectTransformUtility.RectangleContainsScreenPoint(rect, point) && Inside(other, point)) return false;
        }
        return true;
    }

    private static bool Inside(GameObject go, Vector2 point)
    {
        for (var t = go.transform; t != null; t = t.parent)
        {
            if (t.GetComponent<CanvasGroup>() is { } group && group.enabled && (group.alpha <= 0 || !group.blocksRaycasts)) return false;
            bool masks = t != go.transform && (t.GetComponent<RectMask2D>() is { enabled: true } || t.GetComponent<Mask>() is { enabled: true });
            if (masks && t is RectTransform rect && !RectTransformUtility.RectangleContainsScreenPoint(rect, point)) return false;
        }
        return true;
    }

    // Rich text as a reader sees it: sprites as [name], other tags dropped, one line.
    private static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        text = Regex.Replace(text, "<sprite[^>]*?name=\"?([^\">]+)\"?[^>]*>", "[$1]");
        text = Regex.Replace(text, "<[^>]+>", "");
        return text.Replace("\r", "").Replace("\n", "\\n").Trim();
    }

    // ---- dump ----

    // The active UI (or the part under the element TEXT finds) as indented lines: name [kind] "text" (state).
    public static string Dump(string? under = null)
    {
        var sb = new StringBuilder();
        var used = new HashSet<TMP_Text>();
        if (under != null)
        {
            var root = Find(under);
            if (root == null) return "";
            Write(root, 0, sb, used);
        }
        else foreach (var root in SceneManager.Roots.ToArray()) if (root.gameObject.activeInHierarchy) Write(root.gameObject, 0, sb, used);
        return sb.ToString();
    }

    private static void Write(GameObject go, int depth, StringBuilder sb, HashSet<TMP_Text> used)
    {
        string line = Describe(go, used);
        var children = new StringBuilder();
        foreach (Transform child in go.transform)
            if (child.gameObject.activeInHierarchy) Write(child.gameObject, depth + 1, children, used);
        if (line == null && children.Length == 0) return;
        sb.Append(' ', depth * 2).Append(go.name).Append(line ?? "").Append('\n').Append(children);
    }

    private static string Describe(GameObject go, HashSet<TMP_Text> used)
    {
        string kind = null, text = null;
        var state = new List<string>();
        var selectable = go.GetComponent<Selectable>();
        switch (selectable)
        {
            case TMP_InputField field:
                kind = "InputField";
                Label(go, used);
                text = field.text;
                if (text.Length == 0 && field.placeholder is TMP_Text placeholder) state.Add("placeholder \"" + Clean(placeholder.text) + "\"");
                if (field.isFocused) state.Add("focused");
                break;
            case TMP_Dropdown dropdown:
                kind = "Dropdown";
                text = Label(go, used);
                state.Add("value " + dropdown.value);
                break;
            case Toggle toggle: kind = "Toggle"; text = Label(go, used); state.Add(toggle.isOn ? "on" : "off"); break;
            case Slider slider: kind = "Slider"; state.Add("value " + slider.value.ToString("0.###")); state.Add(Span(go, "x ") + Span(go.transform.parent?.gameObject, " in row ")); state.Add(Look(slider.handleRect, "handle")); break;
            case Scrollbar scrollbar: kind = "Scrollbar"; state.Add("value " + scrollbar.value.ToString("0.##")); break;
            case Button: kind = "Button"; text = Label(go, used); break;
            case not null: kind = selectable.GetType().Name; text = Label(go, used); break;
        }
        if (selectable != null && !selectable.IsInteractable()) state.Add("not interactable");
        if (go.GetComponent<Animator>() is { enabled: false, runtimeAnimatorController: not null }) state.Add("animator off");
        if (kind == null && go.GetComponent<ScrollRect>() is { } scroll)
        {
            kind = "ScrollRect";
            if (scroll.vertical) state.Add("v " + scroll.verticalNormalizedPosition.ToString("0.##"));
            if (scroll.horizontal) state.Add("h " + scroll.horizontalNormalizedPosition.ToString("0.##"));
        }
        if (kind == null && go.GetComponent<TMP_Text>() is { } tmp && tmp.enabled && !used.Contains(tmp) && Clean(tmp.text).Length > 0)
        {
            kind = "Text";
            text = tmp.text;
        }
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == go) state.Add("selected");
        if (kind == null && state.Count == 0) return null;
        var line = new StringBuilder();
        if (kind != null) line.Append(" [").Append(kind).Append(']');
        if (!string.IsNullOrEmpty(text)) line.Append(" \"").Append(Clean(text)).Append('"');
        if (state.Count > 0) line.Append(" (").Append(string.Join(", ", state)).Append(')');
        return line.ToString();
    }

    // An element's left and right screen edges, after the prefix ("" when it has no rect).
    private static string Span(GameObject? go, string prefix)
    {
        if (go == null || go.transform is not RectTransform rect) return "";
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return prefix + corners[0].x.ToString("0") + ".." + corners[2].x.ToString("0");
    }

    // The colours (hex, alpha when not opaque) of the shown images on and in a part, after its name.
    private static string Look(RectTransform? part, string name)
    {
        if (part == null || !part.gameObject.activeInHierarchy) return name + " none";
        var colours = part.GetComponentsInChildren<Image>().Where(i => i.enabled && i.color.a > 0f)
            .Select(i => i.color.a < 1f ? ColorUtility.ToHtmlStringRGBA(i.color) : ColorUtility.ToHtmlStringRGB(i.color));
        return name + " " + string.Join(" ", colours);
    }

    // The texts inside a control (not inside a nested control), joined; they are then not listed on their own.
    private static string Label(GameObject control, HashSet<TMP_Text> used)
    {
        var texts = new List<string>();
        void Walk(Transform t)
        {
            if (t.gameObject != control && t.GetComponent<Selectable>() != null) return;
            if (t.GetComponent<TMP_Text>() is { } tmp && tmp.enabled && used.Add(tmp) && Clean(tmp.text).Length > 0) texts.Add(tmp.text);
            foreach (Transform child in t) if (child.gameObject.activeInHierarchy) Walk(child);
        }
        Walk(control.transform);
        return string.Join(" / ", texts);
    }
}
