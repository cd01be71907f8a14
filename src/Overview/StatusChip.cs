using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview
{
    internal static class StatusChip
    {
        internal static readonly Color Unread = new(0.43f, 0.68f, 0.92f, 1f);
        internal static readonly Color Restart = new(0.68f, 0.58f, 0.95f, 1f);
        internal static readonly Color Nested = new(0.88f, 0.63f, 0.33f, 1f);

        internal static readonly Color ResourcePack = new(0.38f, 0.78f, 0.76f, 1f);
        internal static readonly Color LooseFile = new(0.88f, 0.55f, 0.74f, 1f);

        internal const float Size = 8f;
        internal const float Step = 10f;
        internal const float RightInset = 2f;
        internal const float TopInset = 3f;
        internal const float Hit = 16f;
        internal const float Breathing = 4f;

        internal const int UnreadSlot = 0;
        internal const int UpdateSlot = 1;
        internal const int FirstPendingSlot = 2;
        internal const int RestartSlot = 3;
        internal const int NestedSlot = 4;
        internal const int ShapeSlot = 5;

        /// <summary>The full width the footer must leave empty so the type icon and version are not crossed.</summary>
        internal static float Reserve(int chips)
        {
            // Example: 3 chips reserve 2 + 2*10 + 8 + 4 = 34. Zero chips reserve nothing.
            return chips > 0 ? RightInset + (chips - 1) * Step + Size + Breathing : 0f;
        }

        /// <summary>A top-right status circle at its layout <paramref name="slot"/>.</summary>
        internal static RectTransform Create(Transform parent, int slot, Color color, bool raycast = false)
        {
            var box = OverviewUi.Rect("StatusChip", parent);
            // Anchor and pivot both sit at the parent's top-right, so slot positions are offsets
            // from that corner and negative x moves left.
            box.anchorMin = box.anchorMax = box.pivot = Vector2.one;
            box.anchoredPosition = Position(slot);
            // The 16px hit box is larger than the 8px disc, which makes the dot easier to hit.
            box.sizeDelta = new Vector2(Hit, Hit);
            if (raycast)
            {
                // A clear Image exists only to catch raycasts. The disc itself never does.
                var target = box.gameObject.AddComponent<Image>();
                target.color = Color.clear;
                target.raycastTarget = true;
            }
            var glyph = Glyph(box, color, false);
            glyph.anchoredPosition = Vector2.zero;
            return box;
        }

        /// <summary>A chip pinned to an explicit spot. A list row does not lay its chips out in a column
        /// (its columns are taken by the toggle, thumbnail, name and card surface), so it carries the cursor's
        /// unread circle on its card's own top-right corner.</summary>
        internal static RectTransform CreateAt(Transform parent, float x, float y, Color color)
        {
            var box = OverviewUi.Rect("StatusChip", parent);
            OverviewUi.Place(box, x, y, Hit, Hit);
            var glyph = Glyph(box, color, false);
            glyph.anchoredPosition = Vector2.zero;
            return box;
        }

        /// <summary>The anchored position of a chip in <paramref name="index"/>, counted from the right.
        /// Slot 0 is nearest the corner and the order around a package is fixed, not reshuffled by
        /// whichever other events happen to be present, so a circle's place only ever means one thing.</summary>
        internal static Vector2 Position(int index)
            => new(-RightInset - index * Step + Size / 2f, -TopInset + Size / 2f);

        /// <summary>An 8px antialiased disc.</summary>
        private static RectTransform Glyph(RectTransform parent, Color color, bool raycast)
        {
            var glyph = OverviewUi.Rect("ChipGlyph", parent);
            // The disc is centred in its hit box.
            glyph.pivot = glyph.anchorMin = glyph.anchorMax = new Vector2(0.5f, 0.5f);
            glyph.sizeDelta = new Vector2(Size, Size);
            var image = glyph.gameObject.AddComponent<RoundedChip>();
            image.color = color;
            image.raycastTarget = raycast;
            return glyph;
        }
    }
}
