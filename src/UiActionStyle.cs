/*
 * Colours menu buttons by role, light or dark theme, selection, enabled state and an optional
 * content tint. Set attaches or reuses the component and records role and muting; Tint and Select
 * change one input; each then calls Refresh. While enabled the component registers Refresh with
 * OverviewMaintenance, and it removes itself when disabled. Refresh remembers the theme, enabled
 * and selected state it last painted and skips repainting when none changed. A tint change is not
 * among them, so Tint and Set clear _dark to force a repaint.
 */
using ModConfigEnhance.Overview;
using PEAKLib.UI.Elements;
using UnityEngine;
using UnityEngine.UI;
namespace ModConfigEnhance
{
    internal enum UiActionRole { Neutral, Active, Edit, Commit, Danger, Overview, Guide }
    internal sealed class UiActionStyle : MonoBehaviour
    {
        internal UiActionRole Role;
        PeakMenuButton _peak; bool? _dark, _enabled; bool _selected, _lastSelected, _muted; Color? _contentTint;
        internal static void Tint(Button button, Color tint) { var style = button.GetComponent<UiActionStyle>(); if (style != null) { style._contentTint = tint; style._dark = null; style.Refresh(); } }
        /// <summary>
        /// Commit and Danger match in both themes. In dark mode Overview and Guide are also scaled
        /// by 0.82: dark Overview 31,85,96 becomes about 25,70,79, with alpha unchanged.
        /// </summary>
        internal static Color ColorFor(UiActionRole role, bool dark = false) { Color color = dark ? role switch { UiActionRole.Edit or UiActionRole.Active => new Color32(51, 53, 122, 255), UiActionRole.Commit => new Color32(38, 77, 51, 255), UiActionRole.Danger => new Color32(102, 26, 33, 255), UiActionRole.Overview => new Color32(31, 85, 96, 255), UiActionRole.Guide => new Color32(106, 42, 85, 255), _ => new Color32(62, 51, 80, 255) } : role switch { UiActionRole.Edit or UiActionRole.Active => new Color32(38, 75, 110, 255), UiActionRole.Commit => new Color32(38, 77, 51, 255), UiActionRole.Danger => new Color32(102, 26, 33, 255), UiActionRole.Overview => new Color32(47, 95, 90, 255), UiActionRole.Guide => new Color32(106, 74, 28, 255), _ => new Color32(58, 71, 86, 255) }; if (dark && role is UiActionRole.Overview or UiActionRole.Guide) { color.r *= .82f; color.g *= .82f; color.b *= .82f; } return color; }
        /// <summary>
        /// Only Set stores the PeakMenuButton; until it has run, Refresh returns without painting,
        /// and Tint and Select do nothing if no style is attached.
        /// </summary>
        internal static void Set(Button button, UiActionRole role, bool muted = false) { var style = button.GetComponent<UiActionStyle>() ?? button.gameObject.AddComponent<UiActionStyle>(); style._peak = button.GetComponent<PeakMenuButton>(); style.Role = role; style._muted = muted; style._dark = null; style.Refresh(); }
        internal static void Select(Button button, bool selected) { var style = button.GetComponent<UiActionStyle>(); if (style != null) { style._selected = selected; style.Refresh(); } }
        private void OnEnable() { _dark = null; OverviewMaintenance.Register(this, Refresh); }
        private void OnDisable() { OverviewMaintenance.Remove(this); }
        private void Refresh()
        {
            // Order matters: the role colour is blended 35% toward any tint, selection then
            // replaces it with a fixed teal, and a disabled or muted button is finally blended 70%
            // toward a dim surface, so it looks dimmed even when selected.
            if (_peak == null) return; var dark = ModConfigLook.IsDark; var enabled = _peak.Button.interactable && !_muted; if (_dark == dark && _enabled == enabled && _lastSelected == _selected) return;
            _dark = dark; _enabled = enabled; _lastSelected = _selected; var color = ColorFor(Role, dark); if (_contentTint.HasValue) color = Color.Lerp(color, _contentTint.Value, .35f);
            if (_selected) color = dark ? ModConfigLook.SurfaceFor(new Color32(40, 104, 131, 255), true) : (Color)new Color32(50, 123, 152, 255);
            if (!enabled) color = Color.Lerp(color, ModConfigLook.SurfaceFor(new Color(.23f, .22f, .2f), dark), .7f);
            _peak.SetColor(color, true);
        }
    }
}
