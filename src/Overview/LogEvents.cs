/*
 * Thin event-system adapters that pass pointer, drag and scroll input from log-window UI objects
 * to a LogWindow owner or to an assigned callback. Each component only relays the input, and the
 * owner or callback decides what it means. The Owner, Text and callback fields must therefore be
 * set before input arrives. No state is kept beyond those references and the Pinned flag.
 */
using System;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;
using Modding;

namespace ModConfigEnhance.Overview {
internal sealed class LogHeaderClick : MonoBehaviour, IPointerClickHandler {
    internal System.Action<PointerEventData> Clicked;
    public void OnPointerClick(PointerEventData eventData) => Clicked?.Invoke(eventData);
}
internal sealed class LogTextSelection : MonoBehaviour, IPointerDownHandler, IDragHandler, IEndDragHandler, IBeginDragHandler, IPointerUpHandler, IScrollHandler {
    internal LogWindow Owner;
    internal bool Pinned;
    /// <summary>
    /// Only the left button acts: pressing starts a new selection (true), dragging extends it
    /// (false), and Pinned is passed through unchanged.
    /// </summary>
    public void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Owner.SelectAt(e, true, Pinned); }
    public void OnBeginDrag(PointerEventData e) {}
    public void OnDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Owner.SelectAt(e, false, Pinned); }
    public void OnEndDrag(PointerEventData e) => Owner.EndSelection();
    public void OnPointerUp(PointerEventData e) => Owner.EndSelection();
    public void OnScroll(PointerEventData e) => Owner.UserScroll();
}
internal sealed class LogLevelWheel : MonoBehaviour, IScrollHandler {
    internal System.Action<int> Changed;
    public void OnScroll(PointerEventData e) {
        // Near-zero wheel deltas are ignored. Scrolling up (positive y) steps -1 and scrolling
        // down steps +1, and the event is consumed so a parent scroll view does not also move.
        if (Math.Abs(e.scrollDelta.y) <= .01f) return;
        Changed?.Invoke(e.scrollDelta.y > 0 ? -1 : 1);
        e.Use();
    }
}
internal sealed class LogNameHover : MonoBehaviour, IPointerMoveHandler, IPointerExitHandler {
    internal LogWindow Owner;
    public void OnPointerMove(PointerEventData e) => Owner.HoverName(e);
    public void OnPointerExit(PointerEventData _) => Owner.HideName();
}
internal sealed class LogScrollbarInput : MonoBehaviour, IPointerDownHandler, IBeginDragHandler {
    internal LogWindow Owner;
    /// <summary>
    /// Any press on the scrollbar, or drag of it, is reported as user scrolling, the same signal
    /// the text surface sends for wheel input.
    /// </summary>
    public void OnPointerDown(PointerEventData e) => Owner.UserScroll();
    public void OnBeginDrag(PointerEventData e) => Owner.UserScroll();
}
internal sealed class LogHoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    internal TextMeshProUGUI Text;
    public void OnPointerEnter(PointerEventData e) => Text.gameObject.SetActive(true);
    public void OnPointerExit(PointerEventData e) => Text.gameObject.SetActive(false);
}
internal sealed class LogReadingSurface : ControllerReadingSurface {}
}
