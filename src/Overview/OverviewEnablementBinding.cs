/*
 * Records the original colors of a row's labels and icons once. Each Refresh reads the desired
 * state from Target, keeps the checkbox in sync, and recolors the row only when that state
 * changes. Capture must run before Refresh. Running Capture again clears the cached state, so the
 * next Refresh applies colors again.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

// Mutes a mod row's text and icons while the mod is disabled, restoring the
// captured colors when it is enabled, and tints the row's checkbox.
internal sealed class OverviewEnablementBinding : MonoBehaviour
{
    internal OverviewMod Mod;
    internal Func<bool> Target;
    internal Toggle Checkbox;
    readonly Dictionary<TMP_Text, Color> _text = new();
    readonly Dictionary<OverviewIconGraphic, Color> _icons = new();
    readonly Dictionary<TMP_Text, Color> _chipInk = new();
    EnablementBorderTint _border;
    bool _hasState, _lastTarget;
    internal void Capture()
    {
        // Remember each label's and icon's original color; icons with fixed
        // ink are left untouched.
        foreach (TMP_Text label in GetComponentsInChildren<TMP_Text>(true))
            if (!_text.ContainsKey(label))
                _text[label] = label.color;
        foreach (OverviewIconGraphic icon in GetComponentsInChildren<OverviewIconGraphic>(true))
            if (!_icons.ContainsKey(icon)
                && icon.GetComponent<OverviewRowActions.FixedInk>() == null)
                _icons[icon] = icon.color;
        // If the tint component is missing here, Refresh looks it up again.
        _border = Checkbox != null ? Checkbox.GetComponent<EnablementBorderTint>() : null;
        _hasState = false;
    }
    internal void Refresh()
    {
        bool on = Target();
        // The checkbox is synced on every call, before the early return, even when the state has
        // not changed.
        if (Checkbox != null) OverviewUi.SyncCheck(Checkbox, on);
        if (_hasState && on == _lastTarget) return;
        _hasState = true; _lastTarget = on;
        if (Checkbox != null)
        {
            Color tint = ModEnablementPresentation.Tint(Mod);
            if (_border == null) _border = Checkbox.GetComponent<EnablementBorderTint>();
            if (_border != null) _border.Color = tint;
            if (Checkbox.targetGraphic != null) Checkbox.targetGraphic.color = tint;
        }
        foreach (var label in _text)
            if (label.Key != null) label.Key.color = on ? label.Value : OverviewUi.Muted;
        foreach (var icon in _icons)
            if (icon.Key != null) icon.Key.color = on ? icon.Value : OverviewUi.Muted;
        foreach (var chip in _chipInk)
            if (chip.Key != null) chip.Key.color = chip.Value;
    }
}
