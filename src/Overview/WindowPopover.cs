using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview
{
    /// <summary>A command menu or dialog on its own scrim inside this mod's window, so clicking
    /// elsewhere closes it and never reaches behind. Focus returns to the anchor afterwards.
    /// No game code is touched, nothing is inserted into the game's own overlay stack.</summary>
    internal sealed class WindowPopover : MonoBehaviour
    {
        private RectTransform _shade;
        private CanvasGroup _hostGroup;
        private bool _wasInteractable, _wasRaycast;

        // An Escape that already closed a popover this frame must not also reach the window above.
        private static int _closedFrame = -1;

        /// <summary>
        /// Only the most recently owned popover is tracked. Close does not clear it, so AnyOpen
        /// also checks its shade.
        /// </summary>
        private static WindowPopover _active;
        internal static bool AnyOpen => _active != null && _active._shade != null;

        /// <summary>Closes the top-most open popover. Returns true when one was closed, now or earlier in
        /// this frame, so the Escape press is not forwarded to the window above.</summary>
        internal static bool TryCloseTop()
        {
            // With nothing open, this still reports true if a popover was closed earlier this
            // frame, so a second Escape handler sees the press as used.
            if (!AnyOpen) return _closedFrame == Time.frameCount;
            _active.Close();
            _closedFrame = Time.frameCount;
            return true;
        }

        /// <summary>Takes a dialog the mod already laid out on its own scrim under this window's control,
        /// replacing any previous one there.</summary>
        internal static void Adopt(RectTransform host, RectTransform shade)
        {
            // There is one WindowPopover per host, and closing first leaves at most one scrim
            // there.
            var owner = host.GetComponent<WindowPopover>() ?? host.gameObject.AddComponent<WindowPopover>();
            owner.Close();
            owner.Own(shade);
        }

        internal static RectTransform Open(RectTransform host, RectTransform anchor, string name, float width, float height)
        {
            var owner = host.GetComponent<WindowPopover>() ?? host.gameObject.AddComponent<WindowPopover>();
            owner.Close();
            var shade = OverviewUi.Rect("WindowPopover", host);
            OverviewUi.Fill(shade, 0f);
            var scrimImage = shade.gameObject.AddComponent<Image>();
            scrimImage.color = ModConfigLook.Surface(new Color(0, 0, 0, 0.12f));
            owner.Own(shade);
            // A click on the scrim outside the panel closes the popover.
            shade.gameObject.AddComponent<OverviewTextClick>().Clicked = _ => owner.Close();
            var panel = OverviewUi.Panel(name, shade, OverviewUi.Brown);
            panel.gameObject.AddComponent<OverviewTextClick>();
            PublicationNavigation.AttachBoundary(panel);
            Place(panel, host, anchor, width, height);
            panel.gameObject.AddComponent<DropdownFocusReturn>().Anchor = anchor;
            // The scrim is drawn last, above everything else in the host.
            shade.SetAsLastSibling();
            return panel;
        }

        /// <summary>Places a popover by its anchor within its host's current size, so a window resize moves
        /// the menu rather than clipping or growing past the panel.</summary>
        internal static void Place(RectTransform panel, RectTransform host, RectTransform anchor, float width, float height)
        {
            var corners = new Vector3[4];
            anchor.GetWorldCorners(corners);
            // GetWorldCorners gives bottom-left at 0 and top-right at 2. Both are taken into host
            // space. The Box Y passed on is the distance from the host's top to the anchor's top.
            var lowerLeft = host.InverseTransformPoint(corners[0]);
            var upperRight = host.InverseTransformPoint(corners[2]);
            var size = host.rect;
            var placed = UiGeometry.Popover(
                size.width, size.height,
                new UiGeometry.Box(lowerLeft.x - size.xMin, size.yMax - upperRight.y, upperRight.x - lowerLeft.x, upperRight.y - lowerLeft.y),
                width, height);
            OverviewUi.Place(panel, placed.X, placed.Y, placed.Width, placed.Height);
        }

        internal static void Menu(RectTransform host, RectTransform anchor, string title, System.Collections.Generic.IReadOnlyList<(string label, string value)> options, string current, Action<string> pick)
        {
            // An option is checked by ordinal equality of its value with current.
            OverviewUi.CompactDropdown(anchor, title, System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(options, item => new UiMenuEntry
                {
                    Label = item.label,
                    Checked = item.value == current,
                    Role = UiActionRole.Edit,
                    Invoke = () => pick(item.value),
                })), host);
        }

        private void Own(RectTransform shade)
        {
            _shade = shade;
            _active = this;
            // The host's group state is saved here so Close can restore exactly what it was.
            _hostGroup = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
            _wasInteractable = _hostGroup.interactable;
            _wasRaycast = _hostGroup.blocksRaycasts;
            var scrim = shade.GetComponent<CanvasGroup>() ?? shade.gameObject.AddComponent<CanvasGroup>();
            // The scrim ignores the window's own group, which is switched off below, so it still takes clicks.
            scrim.ignoreParentGroups = true;
            scrim.interactable = true;
            scrim.blocksRaycasts = true;
            // The bare CanvasGroup takes the whole window out of focus for this popover's lifetime only.
            _hostGroup.interactable = false;
            _hostGroup.blocksRaycasts = false;
        }

        internal void Close()
        {
            // Clearing _hostGroup makes a repeated Close leave the restored state alone.
            if (_hostGroup != null) { _hostGroup.interactable = _wasInteractable; _hostGroup.blocksRaycasts = _wasRaycast; _hostGroup = null; }
            // Destroy only takes effect at the end of the frame. Deactivating first hides the
            // scrim at once.
            if (_shade != null) { _shade.gameObject.SetActive(false); UnityEngine.Object.Destroy(_shade.gameObject); _shade = null; }
            PublicationNavigation.Invalidate(transform);
        }

        private void Update()
        {
            // Only an owner with an open scrim reacts. TryCloseTop closes the active popover,
            // which may belong to another host.
            if (_shade == null || !Input.GetKeyDown(KeyCode.Escape)) return;
            TryCloseTop();
        }

        /// <summary>
        /// Disabling the host closes the popover, so the window's group is never left switched off.
        /// </summary>
        private void OnDisable() => Close();
    }
}
