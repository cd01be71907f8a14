/*
 * Draws a filled rectangle with rounded corners as a triangle fan around the rect's centre. Each
 * corner adds nine points across a 90-degree arc, counterclockwise from the top right, giving 36
 * edge vertices.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview
{
    internal sealed class RoundedChip : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            // The radius is at most 2 and never more than half the shorter side, so a 10 by 3 rect
            // gets 1.5.
            var radius = Mathf.Min(2f, Mathf.Min(rect.width, rect.height) * 0.5f);
            mesh.AddVert(rect.center, color, Vector2.zero);
            var vertices = 0;
            for (var corner = 0; corner < 4; corner++)
                for (var step = 0; step <= 8; step++)
                {
                    var angle = (corner * 90 + step * 90f / 8f) * Mathf.Deg2Rad;
                    var x = corner == 0 || corner == 3 ? rect.xMax - radius : rect.xMin + radius;
                    var center = new Vector2(x, corner < 2 ? rect.yMax - radius : rect.yMin + radius);
                    mesh.AddVert(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, color, Vector2.zero);
                    vertices++;
                }
            for (var vertex = 1; vertex <= vertices; vertex++)
                mesh.AddTriangle(0, vertex, vertex == vertices ? 1 : vertex + 1);
        }
    }
}
