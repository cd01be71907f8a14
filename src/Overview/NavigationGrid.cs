/*
 * Computes a four-direction neighbour table for controller navigation over UI cells, some grouped
 * into boxed areas and others free (area 0). Build asks Find once per cell and direction and
 * stores the chosen index, or -1 when there is none. Find first searches the cell's own group
 * using X and Y. Only when a boxed cell finds nothing there does it leave through the box edge and
 * compare free cells and other boxes by ScopeX and ScopeY. Every nonzero area used by a cell must
 * be a key of the areas map.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;
using Modding;

namespace ModConfigEnhance.Overview {
internal static class NavigationGrid {
    /// <summary>
    /// X and Y place a cell within its area, ScopeX and ScopeY place it in the coordinates shared
    /// by the boxes, and the half sizes turn centre distances into edge gaps.
    /// </summary>
    internal readonly struct Cell { internal readonly int Area; internal readonly float X, Y, ScopeX, ScopeY, HalfWidth, HalfHeight;
        internal Cell(int area, float x, float y, float scopeX, float scopeY, float halfWidth = 0, float halfHeight = 0)
            { Area = area; X = x; Y = y; ScopeX = scopeX; ScopeY = scopeY; HalfWidth = halfWidth; HalfHeight = halfHeight; } }
    internal readonly struct Box { internal readonly float Left, Bottom, Right, Top;
        internal Box(float left, float bottom, float right, float top){Left=left;Bottom=bottom;Right=right;Top=top;} }
    private const float Row = 14f;
    internal static int[][] Build(IReadOnlyList<Cell> cells, IReadOnlyDictionary<int, Box> areas) {
        var links = new int[cells.Count][];
        for (int i = 0; i < cells.Count; i++) {
            links[i] = new int[4];
            // Direction 0 is -X, 1 is +X, 2 is +Y and 3 is -Y.
            for (int d = 0; d < 4; d++) links[i][d] = Find(cells, areas, i, d);
        }
        return links;
    }
    internal static int Find(IReadOnlyList<Cell> cells, IReadOnlyDictionary<int, Box> areas, int index, int direction) {
        var cell = cells[index];
        bool horizontal = direction < 2;
        bool forward = direction == 1 || direction == 2;
        int best = -1;
        float bestDistance = float.MaxValue, bestCross = float.MaxValue;
        for (int i = 0; i < cells.Count; i++) {
            var other = cells[i]; if (i == index || other.Area != cell.Area) continue;
            float dx = other.X - cell.X, dy = other.Y - cell.Y;
            float primary = (horizontal ? dx : dy) * (forward ? 1 : -1);
            float gap = Math.Max(0, primary - (horizontal ? cell.HalfWidth + other.HalfWidth : cell.HalfHeight + other.HalfHeight));
            float cross = Math.Max(0, Math.Abs(horizontal ? dy : dx) - (horizontal ? cell.HalfHeight + other.HalfHeight : cell.HalfWidth + other.HalfWidth));
            // A target needs a centre offset beyond 2 units for horizontal moves or beyond Row for
            // vertical moves. Horizontal targets must also overlap vertically within Row.
            if (primary <= (horizontal ? 2f : Row) || horizontal && cross > Row) continue;
            if (best >= 0) {
                // For vertical moves, gaps within Row count as equal and better alignment wins. A
                // candidate with gap 20 and cross 30 therefore loses to one with gap 30 and cross
                // 0. Horizontal moves take the strictly nearest gap and use cross only as a
                // tie-break.
                if (!(gap < bestDistance - (horizontal ? 0 : Row) || Math.Abs(gap - bestDistance) <= (horizontal ? 0 : Row) && cross < bestCross))
                    continue;
            }
            best = i; bestDistance = gap; bestCross = cross;
        }
        if (cell.Area != 0 && best >= 0) return best;
        float scopeX = cell.ScopeX, scopeY = cell.ScopeY;
        if (cell.Area != 0) {
            var source = areas[cell.Area];
            scopeX = Math.Max(source.Left, Math.Min(source.Right, scopeX));
            scopeY = Math.Max(source.Bottom, Math.Min(source.Top, scopeY));
            // The scope point is clamped into the cell's box and pushed to the box edge in the
            // move direction, so leaving an area starts from its border; a free cell instead
            // starts from its own edge.
            if (horizontal) scopeX = forward ? source.Right : source.Left;
            else scopeY = forward ? source.Top : source.Bottom;
        }
        if (cell.Area == 0) {
            if (horizontal) scopeX += forward ? cell.HalfWidth : -cell.HalfWidth;
            else scopeY += forward ? cell.HalfHeight : -cell.HalfHeight;
        }
        float bestScore = best < 0 ? float.MaxValue : bestDistance + bestCross * 2f;
        for (int i = 0; i < cells.Count; i++) {
            // This pass acts only for boxed cells, because free cells already compared free
            // targets in the first pass. Misalignment counts double against the gap.
            var other = cells[i]; if (other.Area != 0 || other.Area == cell.Area || i == index) continue;
            float primary = (horizontal ? other.ScopeX - scopeX : other.ScopeY - scopeY) * (forward ? 1 : -1);
            float gap = Math.Max(0, primary - (horizontal ? other.HalfWidth : other.HalfHeight));
            float cross = Math.Max(0, Math.Abs(horizontal ? other.ScopeY - scopeY : other.ScopeX - scopeX) - (horizontal ? other.HalfHeight : other.HalfWidth));
            if (primary <= 2f || horizontal && cross > Row) continue;
            float score = gap + cross * 2f;
            if (score < bestScore) { bestScore = score; best = i; }
        }
        foreach (var pair in areas) if (pair.Key != cell.Area) {
            var box = pair.Value; float gap = horizontal ? forward ? box.Left - scopeX : scopeX - box.Right : forward ? box.Bottom - scopeY : scopeY - box.Top;
            if (gap < -2f) continue;
            float lineStart = horizontal ? box.Bottom : box.Left, lineEnd = horizontal ? box.Top : box.Right;
            float lineAxis = horizontal ? scopeY : scopeX;
            float startAxis = cell.Area == 0 ? horizontal ? cell.HalfHeight : cell.HalfWidth : 0;
            // This measures how far the exit line passes outside the box's span, with a free
            // cell's half size allowed as slack.
            float cross = Math.Max(lineStart - lineAxis - startAxis, Math.Max(0, lineAxis - lineEnd - startAxis));
            float score = Math.Max(0, gap) + cross * 2f;
            if (score >= bestScore) continue;
            int candidate = -1; float candidateAxis = forward ? float.MaxValue : float.MinValue, normalDistance = float.MaxValue;
            for (int i = 0; i < cells.Count; i++) {
                var other = cells[i];
                if (other.Area != pair.Key) continue;
                float otherLine = horizontal ? Math.Abs(other.ScopeY - scopeY) : other.Y;
                float normal = horizontal ? forward ? other.X : -other.X : Math.Abs(other.ScopeX - scopeX);
                // The entry cell is the one nearest the exit line, with differences within Row
                // counting as equal. Horizontally, ties go to the smallest X when moving +X and
                // the largest when moving -X. Vertically, the lowest Y wins moving +Y and the
                // highest moving -Y, and ties go to the nearest ScopeX.
                if (candidate < 0
                    || (horizontal || forward ? otherLine < candidateAxis - Row : otherLine > candidateAxis + Row)
                    || Math.Abs(otherLine - candidateAxis) <= Row && normal < normalDistance) {
                    candidate = i; candidateAxis = otherLine; normalDistance = normal; }
            }
            if (candidate >= 0) { best = candidate; bestScore = score; }
        }
        return best;
    }
}
}
