using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview
{
    // Gives a hint its own nested canvas, copying the shader channels and
    // pixel-perfect setting of the canvas above it.
    internal static class HintCanvas
    {
        internal static void Attach(RectTransform rect, bool interactive = false)
        {
            // The parent canvas is looked up before adding this one, since GetComponentInParent
            // also checks the object itself.
            Canvas parent = rect.GetComponentInParent<Canvas>();
            Canvas canvas = rect.gameObject.AddComponent<Canvas>();
            // Without override sorting, the hint draws in the order of the canvas above it.
            canvas.overrideSorting = false;
            if (parent != null)
            {
                canvas.additionalShaderChannels = parent.additionalShaderChannels;
                canvas.pixelPerfect = parent.pixelPerfect;
            }

            if (interactive)
            {
                // Only a clickable host gets a raycaster.
                rect.gameObject.AddComponent<GraphicRaycaster>();
            }
        }

        internal static void Position(RectTransform rect, float x, float y)
        {
            // The caller's y grows downward, so it is negated for anchored UI space.
            Vector2 target = new Vector2(x, -y);
            // Moves under 0.1 units (squared distance 0.01) are skipped, which avoids writing the
            // position every frame.
            if ((rect.anchoredPosition - target).sqrMagnitude > 0.01f)
            {
                rect.anchoredPosition = target;
            }
        }
    }
}
