/*
 * Two small components let an owner hook into Unity UI events without subclassing. The hover
 * component turns pointer enter and exit, and selection that does not come from a pointer, into
 * calls on optional delegates. The driver component calls an assigned callback once per frame from
 * Update. Every delegate is null-checked, so an unassigned one is skipped.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

// Forwards pointer hover and keyboard/gamepad selection of a row to its owner.
internal sealed class OverviewDependencyHover : MonoBehaviour, IPointerEnterHandler,
    IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    internal Action Enter, Exit, Selected, Deselected;
    internal Func<bool, List<string>> Content;
    internal string Identity = "";
    public void OnPointerEnter(PointerEventData e) => Enter?.Invoke();
    public void OnPointerExit(PointerEventData e) => Exit?.Invoke();
    // Observe the desktop/gamepad current row only; selections caused by a
    // pointer event or a held left mouse button are ignored.
    public void OnSelect(BaseEventData e)
    {
        if (e is PointerEventData) return;
        // Mouse.current is null when no mouse is connected, and the null-conditional then gives
        // null rather than true, so selection still goes through.
        if (UnityEngine.InputSystem.Mouse.current?.leftButton.isPressed == true) return;
        Selected?.Invoke();
    }
    /// <summary>
    /// Deselect is not filtered, so Deselected can fire for a selection that never raised Selected.
    /// </summary>
    public void OnDeselect(BaseEventData e) => Deselected?.Invoke();
}

internal sealed class OverviewDependencyDriver : MonoBehaviour
{
    internal Action Tick;
    void Update() => Tick?.Invoke();
}
