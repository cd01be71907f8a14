/*
 * Orders indices outward from a clamped start, taking the next index after and then before at each
 * distance; count 5 with first 1 gives 1, 2, 0, 3, 4, and a count of zero or less gives an empty
 * array.
 */
using System;
using System.Collections.Generic;

namespace ModConfigEnhance.Overview
{
    internal static class ResidentBuildOrder
    {
        internal static int[] Create(int count, int first)
        {
            if (count <= 0) return Array.Empty<int>();
            first = Math.Max(0, Math.Min(first, count - 1));
            var order = new List<int>(count) { first };
            for (var offset = 1; first + offset < count || first - offset >= 0; offset++)
            {
                if (first + offset < count) order.Add(first + offset);
                if (first - offset >= 0) order.Add(first - offset);
            }
            return order.ToArray();
        }
    }
}
