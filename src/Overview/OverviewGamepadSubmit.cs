/*
 * Forwards an EventSystem submit on this object to the assigned Submit callback, marking the event
 * used only when a callback ran.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModConfigEnhance.Overview
{
    /// <summary>Whole-tile confirm for controller (no child focus targets).</summary>
    internal sealed class OverviewGamepadSubmit : MonoBehaviour, ISubmitHandler
    {
        internal Action Submit;

        public void OnSubmit(BaseEventData data)
        {
            // With no callback, the event is left unused so other handlers may still take it.
            if (Submit == null)
                return;
            Submit();
            data.Use();
        }
    }
}
