using System;

namespace ModConfigEnhance.Overview
{
    /// <summary>Pure scroll/range arithmetic, independent of Unity colours and fonts.</summary>
    internal static class VirtualRowRange
    {
        /// <summary>The next index in a bounded list, or -1 at the edge.</summary>
        internal static int Next(int index, int step, int count)
        {
            var target = index + step;
            // Example: index 0 with step -1 gives -1, as does index count-1 with step +1.
            return target < 0 || target >= count ? -1 : target;
        }

        /// <summary>True when a row participates in the render window. Negative scroll belongs to top bounce;
        /// it must not cull the first row and make a pulled-down list look unexpectedly empty.</summary>
        internal static bool Contains(float rowTop, float rowHeight, float scrollTop, float viewportHeight, float buffer)
        {
            var top = Math.Max(0f, scrollTop);
            // The buffer widens both ends of the window. Touching edges count as inside.
            return rowTop + rowHeight >= top - buffer && rowTop <= top + viewportHeight + buffer;
        }

        /// <summary>Minimal scroll to reveal a row; already-visible rows leave the viewport anchored.</summary>
        internal static float ScrollTo(float rowTop, float rowHeight, float scrollTop, float viewportHeight)
        {
            // A row above the view is aligned to the top. A row below it is aligned to the bottom,
            // never scrolling past 0.
            if (rowTop < scrollTop) return rowTop;
            if (rowTop + rowHeight > scrollTop + viewportHeight)
                return Math.Max(0f, rowTop + rowHeight - viewportHeight);
            return scrollTop;
        }
    }
}
