/*
 * Works out a toolbar row from widths alone. Help sits at the right edge, and everything else must
 * end 12 units before it. When the items overflow, the "profile" chooser is first capped at 160.
 * If that is not enough, other items are hidden by CollapseOrder and room is kept for a More
 * button. As a last resort the chooser shrinks again. Visible items are then laid out left to
 * right.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModConfigEnhance.Overview
{
    /// <summary>Where each toolbar item lands once the right edge is claimed, without any Unity objects.</summary>
    internal static class ToolbarLayout
    {
        internal sealed class Item
        {
            internal string Id = "";
            internal int Group;
            internal int CollapseOrder;
            internal float Width;
        }

        internal sealed class Result
        {
            internal readonly Dictionary<string, (float left, float width)> Visible = new();
            internal readonly HashSet<string> Hidden = new();
            internal readonly List<float> Separators = new();
            internal float HelpX;
            internal float MoreX;
        }

        internal static Result Arrange(float width, float helpWidth, float moreWidth, IReadOnlyList<Item> source)
        {
            var result = new Result { HelpX = Math.Max(0f, width - helpWidth) };
            // Works on copies, so shrinking the profile width never changes the caller's items.
            var items = source.Select(i => new Item { Id = i.Id, Group = i.Group, Width = i.Width, CollapseOrder = i.CollapseOrder }).ToList();
            var limit = Math.Max(0f, result.HelpX - 12f);
            // Uses the same spacing as the final layout pass. Example: widths 100 and 50 in
            // different groups total 100 + 32 + 50 = 182.
            float Total()
            {
                var total = 0f;
                int previous = -1;
                foreach (var item in items.Where(i => !result.Hidden.Contains(i.Id)))
                {
                    if (previous >= 0) total += previous == item.Group ? 8f : 32f;
                    total += item.Width;
                    previous = item.Group;
                }
                return total;
            }

            // Switching a selected profile is the primary job after reading the game's title. The chooser may
            // therefore shrink, but it must not disappear merely because the window is narrow.
            if (Total() > limit)
            {
                var profile = items.FirstOrDefault(i => i.Id == "profile");
                if (profile != null) profile.Width = Math.Min(profile.Width, 160f);
            }
            if (Total() > limit)
            {
                // Once hiding starts, the limit also reserves the More button and its 8-unit gap.
                limit = Math.Max(0f, result.HelpX - 8f - moreWidth - 12f);
                // The profile is never hidden. The lowest CollapseOrder goes first, and hiding
                // stops as soon as the rest fits.
                foreach (var item in items.Where(i => i.Id != "profile").OrderBy(i => i.CollapseOrder))
                {
                    if (Total() <= limit) break;
                    result.Hidden.Add(item.Id);
                }
                var profile = items.FirstOrDefault(i => i.Id == "profile");
                // Cuts the profile by exactly the remaining overflow, but never below zero.
                if (profile != null && Total() > limit) profile.Width = Math.Max(0f, profile.Width - (Total() - limit));
            }
            result.MoreX = Math.Max(0f, result.HelpX - 8f - moreWidth);

            var left = 0f;
            int previousGroup = -1;
            foreach (var item in items.Where(i => !result.Hidden.Contains(i.Id)))
            {
                if (previousGroup >= 0)
                {
                    // The separator sits 12 units into the 32-unit gap between groups.
                    if (previousGroup != item.Group) result.Separators.Add(left + 12f);
                    left += previousGroup == item.Group ? 8f : 32f;
                }
                result.Visible[item.Id] = (left, item.Width);
                left += item.Width;
                previousGroup = item.Group;
            }
            return result;
        }
    }
}
