using System;

namespace ModConfigEnhance.Overview
{
    /// <summary>Pure geometry shared by the Unity overlays, so placement remains verifiable without a window.</summary>
    internal static class UiGeometry
    {
        /// <summary>A flat bottom-left rectangle in a panel's own coordinate space.</summary>
        internal readonly struct Box
        {
            internal readonly float X, Y, Width, Height;
            internal Box(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        }

        private static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));

        /// <summary>The popover's frame for a window of <paramref name="hostWidth"/> x <paramref name="hostHeight"/>
        /// anchored below <paramref name="anchor"/> (bottom-left coordinates, gap and margin in the same unit).
        /// Width and height are capped to the window every time it resizes, and the frame is slid back inside
        /// whenever the anchor itself is too close to an edge to fit it.</summary>
        internal static Box Popover(float hostWidth, float hostHeight, Box anchor, float wantedWidth, float wantedHeight)
        {
            // The margin is 8, but never more than a quarter of the smaller side. A host 20 tall
            // gets 5.
            var margin = Math.Min(8f, Math.Max(0f, Math.Min(hostWidth, hostHeight) / 4f));
            const float gap = 4f;

            var width = Clamp(wantedWidth, 0f, Math.Max(0f, hostWidth - 2f * margin));
            // below and above are the room on each side of the anchor, after the gap and margin,
            // and never negative.
            var below = Math.Max(0f, hostHeight - margin - anchor.Y - anchor.Height - gap);
            var above = Math.Max(0f, anchor.Y - margin - gap);
            // Open on the other side only when the content does not fit on this one and there is more room there.
            var open = wantedHeight > below && above > below;
            // Height is the wanted height capped by the chosen side's room and by the host minus
            // both margins.
            var height = Math.Min(Math.Max(0f, wantedHeight), Math.Min(Math.Max(0f, hostHeight - 2f * margin), Math.Max(0f, open ? above : below)));

            // If the frame is wider than the room, the lower bound wins and x stays at the margin.
            var x = Clamp(anchor.X, margin, Math.Max(margin, hostWidth - width - margin));
            var y = open ? anchor.Y - gap - height : anchor.Y + anchor.Height + gap;
            return new Box(x, Clamp(y, margin, Math.Max(margin, hostHeight - height - margin)), width, height);
        }

        /// <summary>Where the emulated caret's bar should sit, stepped back onto the last character when
        /// the logical position is the virtual slot one past the end — Unity draws that slot as whitespace,
        /// so answering it literally always appears to be 0px from the right edge. The flag reports that this
        /// happened, so the caller can account for the character it did not find.</summary>
        internal static (int character, bool clamped) CaretCharacter(int caretPosition, int characterCount)
            => (Math.Max(0, Math.Min(caretPosition, Math.Max(0, characterCount - 1))), caretPosition >= characterCount);

        /// <summary>Where an empty line's emulated caret should be, in a viewport centred on
        /// <paramref name="viewportCenter"/>. <paramref name="ascender"/>/<paramref name="descender"/> are the
        /// font's, and the caret spans their difference, at least one unit.</summary>
        internal static (float top, float height) EmptyCaret(float viewportCenter, float ascender, float descender)
        {
            // Example: ascender 10 and descender -3 give a height of 13, with the top at centre
            // + 6.5.
            const float minimum = 1f;
            var height = Math.Max(minimum, ascender - descender);
            return (viewportCenter + height / 2f, height);
        }
    }
}
