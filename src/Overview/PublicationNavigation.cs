/*
 * Builds explicit gamepad and keyboard navigation for the selectables this component owns, and
 * keeps focus and scroll offsets across rebuilds. A pass runs one frame after it is scheduled by
 * enable, child changes, resize or the static helpers. Each pass collects eligible controls,
 * measures them in root space with each scroll viewport as its own area, and asks NavigationGrid
 * for a neighbour in each direction. Links that would leave the source's area are left null and
 * flagged in the control's PublicationNavigationTarget, whose OnMove then calls MoveAcross to pick
 * a target from fresh geometry. Bookmarks written on select, disable and Preserve let a later pass
 * select an equivalent control again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview
{
    // Boundary-owned rectangle graph for one publication. It never routes between native boundaries.
    internal sealed class PublicationNavigation : MonoBehaviour
    {
        /// <summary>
        /// Content offsets keyed by the path from this transform to each ScrollRect; Preserve fills
        /// it and the next Configure pass applies it once.
        /// </summary>
        private readonly Dictionary<string, Vector2> _scrollPositions = new Dictionary<string, Vector2>();

        /// <summary>
        /// True while a Configure coroutine is waiting, so repeated Schedule calls start only one
        /// pass.
        /// </summary>
        private bool _queued;
        /// <summary>
        /// True while a pass runs, so layout rebuilds and navigation writes made by the pass do not
        /// schedule another one.
        /// </summary>
        private bool _linking;
        /// <summary>
        /// False until the first pass ends; on that pass the panel also takes focus when the
        /// current selection lies outside it.
        /// </summary>
        private bool _configured;
        /// <summary>
        /// Set by Preserve and cleared when the offsets are applied; while set, further Preserve
        /// calls keep the first snapshot.
        /// </summary>
        private bool _restoreScroll;
        private Bookmark _focus;
        /// <summary>
        /// Eligible controls from the last pass, in the index order that the grid links use.
        /// </summary>
        private List<Selectable> _controls = new List<Selectable>();

        /// <summary>
        /// Describes a selected control well enough to find a matching control after its objects
        /// have been rebuilt.
        /// </summary>
        private sealed class Bookmark
        {
            internal string Path = "";
            internal string Area = "";
            internal string Caption = "";
            internal string Kind = "";
            internal Vector2 Position;
        }

        /// <summary>
        /// Reuses the nearest PublicationNavigation on the panel or its ancestors, and adds one to
        /// the panel only if none exists.
        /// </summary>
        internal static void Attach(RectTransform panel)
        {
            var navigation = panel.GetComponentInParent<PublicationNavigation>();
            if (navigation == null) navigation = panel.gameObject.AddComponent<PublicationNavigation>();
            navigation.Schedule();
        }

        /// <summary>
        /// Always gives the panel its own instance, which then owns the controls beneath it; the
        /// parent's navigation is rescheduled so it drops them.
        /// </summary>
        internal static void AttachBoundary(RectTransform panel)
        {
            var navigation = panel.GetComponent<PublicationNavigation>();
            if (navigation == null) navigation = panel.gameObject.AddComponent<PublicationNavigation>();
            navigation.Schedule();
            if (panel.parent != null) Invalidate(panel.parent);
        }

        /// <summary>
        /// Schedules a pass on the nearest PublicationNavigation at or above the transform; without
        /// one this does nothing.
        /// </summary>
        internal static void Invalidate(Transform anywhere)
        {
            if (anywhere == null) return;
            var navigation = anywhere.GetComponentInParent<PublicationNavigation>();
            if (navigation != null) navigation.Schedule();
        }

        /// <summary>
        /// Call before the content is rebuilt: it bookmarks the current selection and snapshots the
        /// scroll offsets for the next pass to restore.
        /// </summary>
        internal static void Preserve(Transform anywhere)
        {
            if (anywhere == null) return;
            var navigation = anywhere.GetComponentInParent<PublicationNavigation>();
            if (navigation == null) return;
            navigation.RememberSelection();
            if (navigation._restoreScroll) return;
            navigation._scrollPositions.Clear();
            // ScrollRects owned by a nested PublicationNavigation are skipped, because that
            // instance keeps its own offsets.
            foreach (var scroll in navigation.GetComponentsInChildren<ScrollRect>(false))
                if (scroll.content != null && scroll.GetComponentInParent<PublicationNavigation>() == navigation)
                    navigation._scrollPositions[Path(navigation.transform, scroll.transform)] = scroll.content.anchoredPosition;
            navigation._restoreScroll = true;
        }

        private string ScrollPath(Selectable c)
        {
            var s = ContentScroll(c);
            return s == null ? "" : Path(transform, s.transform);
        }

        private void OnEnable()
        {
            Schedule();
        }

        private void OnDisable()
        {
            // Stopping the coroutine drops any pending pass, so _queued must be cleared or
            // Schedule would never start one again.
            StopAllCoroutines();
            _queued = false;
        }

        private void OnTransformChildrenChanged()
        {
            Schedule();
        }

        private void OnRectTransformDimensionsChange()
        {
            Schedule();
        }

        private void Schedule()
        {
            // StartCoroutine needs an active, enabled component; a skipped request is made up by
            // OnEnable once the component is enabled again.
            if (_queued || _linking || !isActiveAndEnabled) return;
            _queued = true;
            StartCoroutine(Configure());
        }

        internal void Remember(Selectable control)
        {
            // Controls owned by a nested navigation are ignored; the position is stored in this
            // transform's local space so it can be compared after layout changes.
            if (control == null || control.GetComponentInParent<PublicationNavigation>() != this) return;
            var scroll = ContentScroll(control);
            _focus = new Bookmark
            {
                Path = Path(transform, control.transform),
                Area = scroll == null ? "" : Path(transform, scroll.transform),
                Caption = Caption(control),
                Kind = control.GetType().Name,
                Position = transform.InverseTransformPoint(control.transform.position)
            };
        }

        private void RememberSelection()
        {
            var current = EventSystem.current;
            if (current == null || current.currentSelectedGameObject == null) return;
            var selectable = current.currentSelectedGameObject.GetComponent<Selectable>();
            if (selectable != null) Remember(selectable);
        }

        private static string Caption(Selectable control)
        {
            // Uses the first active TMP_Text with non-empty text; a control with none gets an
            // empty caption.
            var text = control.GetComponentsInChildren<TMP_Text>(false).FirstOrDefault(t => !string.IsNullOrEmpty(t.text));
            return text == null ? "" : text.text;
        }

        /// <summary>
        /// Builds a name#ordinal path, where the ordinal counts earlier siblings with the same
        /// name: Row as the third child named Row under List gives "List#0/Row#2".
        /// </summary>
        private static string Path(Transform root, Transform child)
        {
            var parts = new List<string>();
            while (child != null && child != root)
            {
                var ordinal = 0;
                if (child.parent != null)
                    for (var i = 0; i < child.GetSiblingIndex(); i++)
                        if (child.parent.GetChild(i).name == child.name) ordinal++;
                parts.Add(child.name + "#" + ordinal);
                child = child.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Walks up from the control's parent but stops before this transform, and only accepts a
        /// ScrollRect whose content holds the control, so parts outside the content, such as its
        /// scrollbars, do not count.
        /// </summary>
        private ScrollRect ContentScroll(Selectable control)
        {
            for (var t = control.transform.parent; t != null && t != transform; t = t.parent)
            {
                var scroll = t.GetComponent<ScrollRect>();
                if (scroll != null && scroll.content != null && control.transform.IsChildOf(scroll.content)) return scroll;
            }
            return null;
        }

        /// <summary>
        /// True for controls without a UiActionStyle or whose role is not Danger; fallback focus
        /// choices use this to avoid Danger actions.
        /// </summary>
        private static bool Safe(Selectable control)
        {
            var style = control.GetComponent<UiActionStyle>();
            return style == null || style.Role != UiActionRole.Danger;
        }

        private bool Managed(Selectable control)
        {
            // Excludes scrollbars, controls with navigation mode None, and controls owned by a
            // nested navigation.
            if (control == null || control is Scrollbar || control.navigation.mode == Navigation.Mode.None || control.GetComponentInParent<PublicationNavigation>() != this) return false;
            var dropdown = control.GetComponentInParent<TMP_Dropdown>();
            // Items inside a TMP_Dropdown, such as its option list, are left out; only the
            // dropdown itself is managed.
            return dropdown == null || dropdown == control;
        }

        private bool Eligible(Selectable control)
        {
            return Managed(control) && control.IsActive() && control.IsInteractable();
        }

        private IEnumerator Configure()
        {
            // Waiting one frame batches every change made in the same frame into one pass; _queued
            // is cleared only after the wait, so those changes do not queue a second pass.
            yield return null;
            _queued = false;
            _linking = true;
            try
            {
                var root = (RectTransform)transform;
                // Layout is rebuilt first so that the rect positions measured below are current.
                LayoutRebuilder.ForceRebuildLayoutImmediate(root);
                var all = GetComponentsInChildren<Selectable>(false).Where(Managed).ToList();
                // Every managed control gets a target, including non-interactable ones, so that
                // its enable and canvas-group callbacks can reschedule a pass later.
                foreach (var control in all)
                {
                    var target = control.GetComponent<PublicationNavigationTarget>();
                    if (target == null) target = control.gameObject.AddComponent<PublicationNavigationTarget>();
                    target.Owner = this;
                    target.Control = control;
                    GamepadSupport.MarkSelectable(control.gameObject, ContentScroll(control), (RectTransform)control.transform, true);
                }
                var controls = all.Where(Eligible).ToList();
                // With no eligible control nothing is linked or selected; the finally block still
                // clears _linking, and a pending scroll restore waits for a later pass.
                if (controls.Count == 0) yield break;

                if (_restoreScroll)
                {
                    _restoreScroll = false;
                    foreach (var scroll in GetComponentsInChildren<ScrollRect>(false))
                        if (scroll.content != null && scroll.GetComponentInParent<PublicationNavigation>() == this &&
                            _scrollPositions.TryGetValue(Path(transform, scroll.transform), out var position))
                        {
                            // Clamps y into the scrollable range, so with content 800 high and a
                            // viewport 300 high a saved 650 becomes 500 if the content has shrunk.
                            if (scroll.vertical && scroll.viewport != null)
                                position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, scroll.content.rect.height - scroll.viewport.rect.height));
                            scroll.content.anchoredPosition = position;
                            scroll.StopMovement();
                        }
                }

                _controls = controls;
                Geometry(controls, out var regions, out var cells);
                // links[i][d] is an index into controls or a negative value for no neighbour;
                // direction 0 is left, 1 right, 2 up and 3 down.
                var links = NavigationGrid.Build(cells, regions);
                for (var i = 0; i < controls.Count; i++)
                {
                    var observer = controls[i].GetComponent<PublicationNavigationTarget>();
                    // The mask is cleared before Link sets bits again for the directions that
                    // cross areas.
                    observer.CrossMask = 0;
                    controls[i].navigation = new Navigation
                    {
                        mode = Navigation.Mode.Explicit,
                        selectOnLeft = Link(i, 0),
                        selectOnRight = Link(i, 1),
                        selectOnUp = Link(i, 2),
                        selectOnDown = Link(i, 3)
                    };
                }

                var currentSelected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
                var selectionInside = currentSelected != null && currentSelected.transform.IsChildOf(transform);
                var selectionActive = currentSelected != null && currentSelected.activeInHierarchy;
                // A selection under this transform but owned by a nested navigation is left alone.
                var foreignSelection = selectionInside && currentSelected.GetComponentInParent<PublicationNavigation>() != this;
                var selectedControl = currentSelected == null ? null : currentSelected.GetComponent<Selectable>();
                // A new selection is needed when nothing active is selected, or when this panel's
                // selected control has become inactive or non-interactable.
                var needsSelection = !selectionActive ||
                    (selectionInside && !foreignSelection && selectedControl != null && (!selectedControl.IsActive() || !selectedControl.IsInteractable()));
                if (EventSystem.current != null && !foreignSelection && (needsSelection || (!_configured && !selectionInside)))
                {
                    Selectable target = null;
                    var bookmark = _focus;
                    if (bookmark != null)
                    {
                        // Candidates must share the bookmarked type; the match order is the same
                        // path and caption, then the same caption in the same scroll area nearest
                        // the old position, then the same path, then the nearest in the same area,
                        // with the last two skipping Danger controls.
                        var candidates = _controls.Where(c => c.GetType().Name == bookmark.Kind).ToList();
                        target = candidates.FirstOrDefault(c => Path(transform, c.transform) == bookmark.Path && Caption(c) == bookmark.Caption)
                            ?? candidates.Where(c => ScrollPath(c) == bookmark.Area && bookmark.Caption.Length > 0 && Caption(c) == bookmark.Caption)
                                .OrderBy(c => Vector2.SqrMagnitude((Vector2)root.InverseTransformPoint(c.transform.position) - bookmark.Position)).FirstOrDefault()
                            ?? candidates.FirstOrDefault(c => Path(transform, c.transform) == bookmark.Path && Safe(c))
                            ?? candidates.Where(c => ScrollPath(c) == bookmark.Area && Safe(c)).OrderBy(c => Vector2.SqrMagnitude((Vector2)root.InverseTransformPoint(c.transform.position) - bookmark.Position)).FirstOrDefault();
                    }
                    // Without a bookmark match, the first non-Danger control in layout order is
                    // used.
                    if (target == null) target = _controls.FirstOrDefault(Safe);
                    if (target != null) EventSystem.current.SetSelectedGameObject(target.gameObject);
                }
                _configured = true;
                // Whatever is selected now becomes the bookmark, so the next pass can restore it.
                RememberSelection();

                // Returns the linked control, or null with the direction's bit set in the source's
                // CrossMask when the neighbour is in another area.
                Selectable Link(int source, int direction)
                {
                    var destination = links[source][direction];
                    if (destination < 0) return null;
                    if (cells[source].Area != cells[destination].Area)
                    {
                        var observer = controls[source].GetComponent<PublicationNavigationTarget>();
                        observer.CrossMask |= 1 << direction;
                        return null;
                    }
                    return controls[destination];
                }
            }
            finally { _linking = false; }
        }

        /// <summary>
        /// Area 0 holds controls outside any scroll area, and each ScrollRect gets the next id in
        /// order of first use, with its viewport box stored in regions. A cell gets both its
        /// visible centre and its position relative to the content origin, so a content origin at
        /// (0,120) and a centre at (40,-30) give (40,-150).
        /// </summary>
        private void Geometry(
            IReadOnlyList<Selectable> controls,
            out Dictionary<int, NavigationGrid.Box> regions,
            out List<NavigationGrid.Cell> cells)
        {
            var root = (RectTransform)transform;
            regions = new Dictionary<int, NavigationGrid.Box>();
            cells = new List<NavigationGrid.Cell>();
            var scrollAreas = new Dictionary<ScrollRect, int>();
            var corners = new Vector3[4];
            foreach (var target in controls)
            {
                var rect = (RectTransform)target.transform;
                var before = (Vector2)root.InverseTransformPoint(rect.TransformPoint(rect.rect.center));
                var scroll = ContentScroll(target);
                var area = 0;
                var used = before;
                if (scroll != null && scroll.content != null)
                {
                    if (!scrollAreas.TryGetValue(scroll, out area))
                    {
                        area = scrollAreas.Count + 1;
                        scrollAreas.Add(scroll, area);
                        var viewport = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
                        viewport.GetWorldCorners(corners);
                        var min = (Vector2)root.InverseTransformPoint(corners[0]);
                        var max = (Vector2)root.InverseTransformPoint(corners[2]);
                        regions.Add(area, new NavigationGrid.Box(min.x, min.y, max.x, max.y));
                    }
                    var content = (Vector2)root.InverseTransformPoint(scroll.content.TransformPoint(Vector3.zero));
                    used = before - content;
                }
                var width = 0f;
                var height = 0f;
                // Only reading surfaces get half extents; every other control is measured as a
                // point.
                if (target is ControllerReadingSurface)
                {
                    rect.GetWorldCorners(corners);
                    var min = (Vector2)root.InverseTransformPoint(corners[0]);
                    var max = (Vector2)root.InverseTransformPoint(corners[2]);
                    width = Mathf.Abs(max.x - min.x) * 0.5f;
                    height = Mathf.Abs(max.y - min.y) * 0.5f;
                }
                cells.Add(new NavigationGrid.Cell(area, used.x, used.y, before.x, before.y, width, height));
            }
        }

        /// <summary>
        /// Acts only for the currently selected control and measures geometry again, because
        /// scrolling may have moved controls since the last pass; false leaves the move to the
        /// default handling.
        /// </summary>
        internal bool MoveAcross(Selectable source, MoveDirection direction)
        {
            var movement = direction == MoveDirection.Left ? 0 : direction == MoveDirection.Right ? 1 : direction == MoveDirection.Up ? 2 : direction == MoveDirection.Down ? 3 : -1;
            if (movement < 0 || EventSystem.current == null || EventSystem.current.currentSelectedGameObject != source.gameObject) return false;
            // Controls are filtered again because some may have become inactive or
            // non-interactable since the last pass.
            var controls = _controls.Where(Eligible).ToList();
            var from = controls.IndexOf(source);
            if (from < 0) return false;
            Geometry(controls, out var regions, out var cells);
            var destination = NavigationGrid.Find(cells, regions, from, movement);
            if (destination < 0) return false;
            EventSystem.current.SetSelectedGameObject(controls[destination].gameObject);
            return true;
        }
    }

    /// <summary>
    /// Added to each managed control to send its select and move events back to the owning
    /// PublicationNavigation.
    /// </summary>
    internal sealed class PublicationNavigationTarget : MonoBehaviour, ISelectHandler, IMoveHandler
    {
        internal PublicationNavigation Owner;
        internal Selectable Control;
        /// <summary>
        /// Bit n set means direction n (0 left, 1 right, 2 up, 3 down) leaves this control's area
        /// and is handled by MoveAcross.
        /// </summary>
        internal int CrossMask;

        public void OnMove(AxisEventData data)
        {
            if (data.used || Owner == null || Control == null) return;
            var direction = data.moveDir == MoveDirection.Left ? 0 : data.moveDir == MoveDirection.Right ? 1 :
                data.moveDir == MoveDirection.Up ? 2 : data.moveDir == MoveDirection.Down ? 3 : -1;
            // Only flagged directions are intercepted, and the event is used only when MoveAcross
            // finds a target; other moves follow the explicit links.
            if (direction >= 0 && (CrossMask & (1 << direction)) != 0 && Owner.MoveAcross(Control, data.moveDir))
                data.Use();
        }

        public void OnSelect(BaseEventData data)
        {
            if (Owner != null && Control != null) Owner.Remember(Control);
        }

        private void OnEnable()
        {
            if (Owner != null) PublicationNavigation.Invalidate(Owner.transform);
        }

        private void OnDisable()
        {
            if (Owner == null) return;
            // A control disabled while selected is bookmarked first, so the next pass can select
            // an equivalent control.
            if (Control != null && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) Owner.Remember(Control);
            PublicationNavigation.Invalidate(Owner.transform);
        }

        /// <summary>
        /// Canvas-group changes can alter interactability and so eligibility, which needs a fresh
        /// pass.
        /// </summary>
        private void OnCanvasGroupChanged()
        {
            if (Owner != null) PublicationNavigation.Invalidate(Owner.transform);
        }
    }
}
