/*
 * Restyles a Unity UI slider into a thin rounded track with a cream fill and a round knob, and can
 * stretch a slider so it starts just right of another element. Apply picks one child image as the
 * track and hides the rest, then squeezes the fill and handle areas into a band centred on the
 * track. It adds a KnobRing behaviour that shows a ring around the knob while a gamepad has the
 * slider selected. The knob and ring sprites are drawn in code on first use and cached in static
 * fields that all sliders share.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance
{
    internal static class SliderLook
    {
        /// <summary>
        /// Track and fill areas are 6 units tall; the knob is 14 wide, and the ring is 24, so the
        /// ring shows 5 units outside the knob on each side.
        /// </summary>
        private const float TrackHeight = 6f;
        private const float KnobSize = 14f;
        private const float RingSize = 24f;
        /// <summary>
        /// Built lazily by Ring and Circle and then reused for every slider.
        /// </summary>
        private static Sprite _ring;
        private static Sprite _circle;

        internal static void Apply(Slider slider)
        {
            // The Marker component flags a styled slider, so a second Apply returns here and does
            // not add a second KnobRing.
            if (slider == null || slider.GetComponent<Marker>() != null) return;
            slider.gameObject.AddComponent<Marker>();
            var row = new SliderRow { Rect = (RectTransform)slider.transform };
            row.Rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 26f);

            // With no transition and the animator off, selection states no longer drive the
            // colours and scales set below; the handle scale is reset to undo whatever scale was
            // last applied.
            slider.transition = Selectable.Transition.None;
            var anim = slider.GetComponent<Animator>();
            if (anim != null) anim.enabled = false;
            if (slider.handleRect != null) slider.handleRect.localScale = Vector3.one;

            var trackImage = default(Image);
            var redundant = new List<Image>();
            // Includes inactive children and skips anything inside the fill or handle and the fill
            // and handle area containers. The first remaining image becomes the track, but a later
            // one whose name contains "Background" (any case) replaces it if the current pick
            // lacks that word. For children Frame, Background, Shadow: Frame is picked, Background
            // replaces it, and Frame and Shadow are hidden.
            foreach (var image in slider.GetComponentsInChildren<Image>(true))
            {
                if (slider.fillRect != null && image.transform.IsChildOf(slider.fillRect)) continue;
                if (slider.handleRect != null && image.transform.IsChildOf(slider.handleRect)) continue;
                if (slider.fillRect != null && slider.fillRect.parent != null && image.transform == slider.fillRect.parent) continue;
                if (slider.handleRect != null && slider.handleRect.parent != null && image.transform == slider.handleRect.parent) continue;
                if (trackImage == null
                    || (image.gameObject.name.IndexOf("Background", System.StringComparison.OrdinalIgnoreCase) >= 0
                        && trackImage.gameObject.name.IndexOf("Background", System.StringComparison.OrdinalIgnoreCase) < 0))
                {
                    if (trackImage != null) redundant.Add(trackImage);
                    trackImage = image;
                }
                else redundant.Add(image);
            }
            // Images that lose out stay in the hierarchy but get zero alpha.
            foreach (var image in redundant)
            {
                var color = image.color;
                color.a = 0f;
                image.color = color;
            }

            var rounded = ModConfigSidebarWidgets.RoundedSprite;
            if (trackImage != null)
            {
                trackImage.sprite = rounded;
                trackImage.type = Image.Type.Sliced;
                // A multiplier of 3 draws the sliced sprite's borders a third as large, so the
                // rounded ends fit the 6-unit height.
                trackImage.pixelsPerUnitMultiplier = 3f;
                trackImage.color = new Color(0.62f, 0.6f, 0.55f, 0.55f);
                var track = trackImage.rectTransform;
                // Anchors stretch horizontally and meet at the vertical middle, so the 6-unit
                // height is centred on the row; the horizontal offset is kept.
                track.anchorMin = new Vector2(0f, 0.5f);
                track.anchorMax = new Vector2(1f, 0.5f);
                track.sizeDelta = new Vector2(track.sizeDelta.x, TrackHeight);
                track.anchoredPosition = new Vector2(track.anchoredPosition.x, 0f);
            }

            if (slider.fillRect != null)
            {
                // The fill area gets the same centred 6-unit band, so the fill sits on the track.
                var area = slider.fillRect.parent as RectTransform;
                if (area != null)
                {
                    area.anchorMin = new Vector2(0f, 0.5f);
                    area.anchorMax = new Vector2(1f, 0.5f);
                    area.sizeDelta = new Vector2(area.sizeDelta.x, TrackHeight);
                    area.anchoredPosition = new Vector2(area.anchoredPosition.x, 0f);
                }
                var fill = slider.fillRect.GetComponent<Image>();
                if (fill != null)
                {
                    fill.sprite = rounded;
                    fill.type = Image.Type.Sliced;
                    fill.pixelsPerUnitMultiplier = 3f;
                    fill.color = ModConfigSidebarWidgets.Cream;
                }
            }
            if (slider.handleRect != null)
            {
                var area = slider.handleRect.parent as RectTransform;
                if (area != null)
                {
                    area.anchorMin = new Vector2(0f, 0.5f);
                    area.anchorMax = new Vector2(1f, 0.5f);
                    // The handle area is as tall as the knob; a handle height of 0 makes its
                    // height follow its anchors.
                    area.sizeDelta = new Vector2(area.sizeDelta.x, KnobSize);
                    area.anchoredPosition = new Vector2(area.anchoredPosition.x, 0f);
                }
                slider.handleRect.sizeDelta = new Vector2(KnobSize, 0f);
                var knob = slider.handleRect.GetComponent<Image>();
                if (knob != null)
                {
                    // preserveAspect keeps the circle round even if the handle rect is not square.
                    knob.sprite = Circle();
                    knob.type = Image.Type.Simple;
                    knob.preserveAspect = true;
                    knob.color = new Color(0.96f, 0.93f, 0.84f, 1f);
                }
                // An existing ring child is reused by name. A new one starts inactive and ignores
                // raycasts so it does not take clicks meant for the knob.
                var ring = slider.handleRect.Find("MCE_KnobRing") as RectTransform;
                if (ring == null)
                {
                    var go = new GameObject("MCE_KnobRing", typeof(RectTransform), typeof(Image));
                    ring = (RectTransform)go.transform;
                    ring.SetParent(slider.handleRect, false);
                    ring.anchorMin = ring.anchorMax = ring.pivot = new Vector2(0.5f, 0.5f);
                    ring.sizeDelta = new Vector2(RingSize, RingSize);
                    ring.anchoredPosition = Vector2.zero;
                    var image = go.GetComponent<Image>();
                    image.sprite = Ring();
                    image.raycastTarget = false;
                    image.preserveAspect = true;
                    go.SetActive(false);
                }
                // Added to the slider's own object so Update can compare it with the EventSystem's
                // selected object.
                slider.gameObject.AddComponent<KnobRing>().Ring = ring.gameObject;
            }

            // Runs only when the track is a direct child of the row, so its offsets share a frame
            // with the areas. The areas are inset by half the knob (7) on each side, so the knob
            // centred on an area end stays within the track ends.
            if (trackImage != null && trackImage.rectTransform.parent == row.Rect)
            {
                TrackInset inset;
                inset.Track = trackImage.rectTransform;
                inset.Inset = KnobSize / 2f;
                Track(slider.fillRect != null ? slider.fillRect.parent as RectTransform : null, ref row, ref inset);
                Track(slider.handleRect != null ? slider.handleRect.parent as RectTransform : null, ref row, ref inset);
                if (slider.fillRect != null)
                {
                    // The fill area starts 7 units inside the track, so the fill is pushed 7 units
                    // left to reach the track's left end. For a 200-wide track the area spans 7 to
                    // 193 and the fill starts at 0. Its right edge stays at its anchor, under the
                    // knob centre.
                    slider.fillRect.offsetMin = new Vector2(-inset.Inset, slider.fillRect.offsetMin.y);
                    slider.fillRect.offsetMax = new Vector2(0f, slider.fillRect.offsetMax.y);
                }
            }
        }

        /// <summary>
        /// Does nothing until the parent has been laid out (width at least 1). GetWorldCorners
        /// fills bottom-left, top-left, top-right, bottom-right, so index 2 gives the right edge of
        /// before. The slider's left edge moves to gap units beyond it; its right edge is
        /// unchanged. Example: parent xMin -150, anchorMin.x 0, so origin is -150; right edge -40
        /// and gap 10 give offsetMin.x 120, a left edge at -30.
        /// </summary>
        internal static void StretchAfter(RectTransform slider, RectTransform before, float gap)
        {
            var parent = slider.parent as RectTransform;
            if (parent == null || parent.rect.width < 1f) return;
            var corners = new Vector3[4];
            before.GetWorldCorners(corners);
            var right = parent.InverseTransformPoint(corners[2]).x;
            var origin = parent.rect.xMin + parent.rect.width * slider.anchorMin.x;
            slider.offsetMin = new Vector2(right + gap - origin, slider.offsetMin.y);
        }

        private static Sprite Ring()
        {
            if (_ring != null) return _ring;
            const float size = 64f;
            // A centre of 31.5 puts the ring's centre between the middle pixel centres, so all
            // four sides match.
            const float center = size / 2f - 0.5f;
            var texture = new Texture2D((int)size, (int)size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "MCE_SliderRing"
            };
            var pixels = new Color32[64 * 64];
            const float outer = size / 2f - 1f;
            const float inner = outer - 5f;
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    var distance = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // Product of two one-pixel ramps. With outer 31 and inner 26, alpha is 1 for
                    // distances 26.5 to 30.5 and 0 beyond 31.5 or below 25.5, giving a smoothed
                    // 5-pixel band.
                    var alpha = Mathf.Clamp01(outer - distance + 0.5f) * Mathf.Clamp01(distance - inner + 0.5f);
                    // White pixels let the Image colour set the ring's final colour.
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            texture.SetPixels32(pixels);
            // The second argument frees the CPU copy after upload, so the pixels can't be read
            // back later.
            texture.Apply(false, true);
            _ring = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            _ring.name = "MCE_SliderRing";
            return _ring;
        }

        private static Sprite Circle()
        {
            if (_circle != null) return _circle;
            const float size = 64f;
            const float outer = size / 2f - 1f;
            const float center = size / 2f - 0.5f;
            var texture = new Texture2D((int)size, (int)size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "MCE_SliderKnob"
            };
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    var distance = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    var alpha = Mathf.Clamp01(outer - distance + 0.5f);
                    // Pixels past distance 28 are grey (150) rather than white, so the knob colour
                    // shows a darker rim about 3 pixels wide inside the smoothed edge.
                    var shade = (byte)(distance > outer - 3f ? 150 : 255);
                    pixels[y * 64 + x] = new Color32(shade, shade, shade, (byte)(alpha * 255f));
                }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            _circle = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            _circle.name = "MCE_SliderKnob";
            return _circle;
        }

        /// <summary>
        /// Stretches a direct child of the row across the track, inset by inset.Inset on each side of the
        /// track's own offsets.
        /// </summary>
        private static void Track(RectTransform area, ref SliderRow row, ref TrackInset inset)
        {
            // Only areas that are direct children of the row, like the track, are changed;
            // vertical anchors and offsets are kept.
            if (area == null || area.parent != row.Rect) return;
            area.anchorMin = new Vector2(0f, area.anchorMin.y);
            area.anchorMax = new Vector2(1f, area.anchorMax.y);
            area.offsetMin = new Vector2(inset.Track.offsetMin.x + inset.Inset, area.offsetMin.y);
            area.offsetMax = new Vector2(inset.Track.offsetMax.x - inset.Inset, area.offsetMax.y);
        }

        // Only controller input draws the focus ring.
        private sealed class KnobRing : MonoBehaviour
        {
            internal GameObject Ring;
            private static readonly Color Selected = new Color(0.96f, 0.93f, 0.84f, 0.9f);
            private static readonly Color Adjusting = new Color(0.98f, 0.62f, 0.25f, 1f);
            private Image _image;
            private Slider _slider;

            private void Awake()
            {
                _slider = GetComponent<Slider>();
            }

            /// <summary>
            /// Runs every frame. The ring is shown only in gamepad mode while this slider is the
            /// selected object, and SetActive is called only when that changes. The Image is
            /// fetched on the first shown frame. It turns orange while a SliderGate on the slider
            /// is engaged and cream otherwise.
            /// </summary>
            private void Update()
            {
                if (Ring == null || _slider == null) return;
                var s = EventSystem.current;
                var active = GamepadSupport.IsGamepad && s != null && s.currentSelectedGameObject == gameObject;
                if (Ring.activeSelf != active) Ring.SetActive(active);
                if (!active) return;
                if (_image == null) _image = Ring.GetComponent<Image>();
                var gate = GetComponent<GamepadSupport.SliderGate>();
                _image.color = gate != null && gate.Engaged ? Adjusting : Selected;
            }
        }

        /// <summary>
        /// Empty component used only as the flag Apply checks.
        /// </summary>
        private sealed class Marker : MonoBehaviour
        {
        }

        /// <summary>
        /// Passed by ref to Track together with TrackInset.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SliderRow
        {
            public RectTransform Rect;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct TrackInset
        {
            public RectTransform Track;
            public float Inset;
        }
    }
}
