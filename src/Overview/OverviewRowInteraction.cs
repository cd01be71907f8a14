/*
 * Turns pointer click, drag and drop events on a row into callbacks set by the owner. Each drag
 * phase first asks ForwardScroll. When it returns true, the event goes to NativeScroll so the drag
 * scrolls the list; otherwise the drag callbacks run. IsDragging and DragStateChanged are updated
 * at both ends of a drag, whichever way it is routed.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.ControllerSupport;

namespace ModConfigEnhance.Overview
{
    internal sealed class OverviewRowInteraction : MonoBehaviour,
        IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        internal Action<PointerEventData> Clicked;
        internal Action DragStarted;
        internal Action DragFinished;
        internal Action Dropped;
        internal Action<PointerEventData> DragMoved;
        internal bool IsDragging;
        internal Action DragStateChanged;
        internal ScrollRect NativeScroll;
        internal Func<bool> ForwardScroll;

        public void OnPointerClick(PointerEventData data) { Clicked?.Invoke(data); }
        public void OnBeginDrag(PointerEventData data)
        {
            IsDragging = true; DragStateChanged?.Invoke(); if (ForwardScroll?.Invoke() ?? false) { NativeScroll?.OnBeginDrag(data); return; } DragStarted?.Invoke();
        }
        public void OnDrag(PointerEventData data)
        {
            if (ForwardScroll?.Invoke() ?? false) NativeScroll?.OnDrag(data); else DragMoved?.Invoke(data);
        }
        public void OnEndDrag(PointerEventData data)
        { IsDragging = false; DragStateChanged?.Invoke(); if (ForwardScroll?.Invoke() ?? false) { NativeScroll?.OnEndDrag(data); return; } DragFinished?.Invoke(); }
        public void OnDrop(PointerEventData data) { Dropped?.Invoke(); }
        /// <summary>
        /// Resets IsDragging when the row is disabled, without invoking DragStateChanged.
        /// </summary>
        private void OnDisable() { IsDragging = false; }
    }
}
