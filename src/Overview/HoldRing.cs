/*
 * Shows a "hold to exit recording" box at the bottom centre of a host, with a radial fill disc, a
 * button glyph and a label. Show finds the host's ring by child name, creating it on first use,
 * and sets a target; each frame Update moves the displayed fill toward that target. Hide only
 * deactivates the ring, so a later Show reuses it and restarts the fill from zero. The ring
 * texture is generated once and shared by every ring.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview
{
    // A labelled ring that fills while the exit button is held during
    // recording. Each host gets one ring, created on first use and reused
    // afterwards.
    internal sealed class HoldRing : MonoBehaviour
    {
        /// <summary>
        /// Diameter in pixels of both the track and fill discs and of the glyph box.
        /// </summary>
        private const float Size = 34f;
        private const float Rise = 1f;
        /// <summary>
        /// Drain speed in fill per second: a full ring empties in about a third of a second.
        /// </summary>
        private const float Fall = 3f;

        /// <summary>
        /// Fill disc whose fillAmount mirrors _shown each frame.
        /// </summary>
        private Image _fill;
        /// <summary>
        /// _shown is the fill currently drawn, _target the progress last passed to Show.
        /// </summary>
        private float _shown;
        private float _target;

        internal static void Show(RectTransform host, float progress)
        {
            if (host == null)
            {
                return;
            }

            // The lookup relies on Create naming the object "MCE_HoldRing".
            Transform existing = host.Find("MCE_HoldRing");
            HoldRing ring = existing != null ? existing.GetComponent<HoldRing>() : null;
            if (ring == null)
            {
                ring = Create(host);
            }

            // A ring being re-shown starts empty instead of flashing its old fill.
            if (!ring.gameObject.activeSelf)
            {
                ring._shown = 0f;
            }
            ring.gameObject.SetActive(true);
            // Last among the host's children, so the ring draws over the
            // host's other content.
            ring.transform.SetAsLastSibling();
            // Negative progress clamps the target to 0, so Update drains the ring.
            ring._target = Mathf.Max(0f, progress);
            // Negative progress never jumps; it only drains.
            if (progress >= 0f && progress > ring._shown)
            {
                // Jump straight up to the new progress rather than easing.
                ring._shown = progress;
            }
        }

        internal static void Hide(RectTransform host)
        {
            if (host == null)
            {
                return;
            }

            // Deactivating rather than destroying keeps the ring for the next Show.
            Transform existing = host.Find("MCE_HoldRing");
            if (existing != null)
            {
                existing.gameObject.SetActive(false);
            }
        }

        private static HoldRing Create(RectTransform host)
        {
            GameObject root = new GameObject("MCE_HoldRing", typeof(RectTransform));
            RectTransform rect = root.GetComponent<RectTransform>();
            rect.SetParent(host, false);
            // Anchored and pivoted at the host's bottom centre, so the 240×42 box sits centred
            // 10px above the host's bottom edge.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(240f, 42f);
            rect.anchoredPosition = new Vector2(0f, 10f);

            Image plate = root.AddComponent<Image>();
            plate.sprite = ModConfigSidebarWidgets.RoundedSprite;
            plate.type = Image.Type.Sliced;
            plate.color = new Color(0.06f, 0.07f, 0.08f, 0.88f);
            plate.raycastTarget = false;

            // Track and fill discs share the ring sprite; the fill runs
            // clockwise from 12 o'clock.
            Image disc(string name, Color color, float size)
            {
                GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
                RectTransform r = (RectTransform)go.transform;
                r.SetParent(rect, false);
                r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f);
                r.pivot = new Vector2(0f, 0.5f);
                r.sizeDelta = new Vector2(size, size);
                // Both discs use Size, so the offset term is 0 and each disc spans x 8 to 42,
                // centred at 25.
                r.anchoredPosition = new Vector2(8f + (Size - size) / 2f, 0f);
                Image image = go.GetComponent<Image>();
                image.sprite = RingSprite();
                image.color = color;
                image.raycastTarget = false;
                return image;
            }

            // Each disc's left edge sits 8px in from the box's.
            disc("Track", new Color(1f, 1f, 1f, 0.18f), Size);
            HoldRing ring = root.AddComponent<HoldRing>();
            ring._fill = disc("Fill", new Color(0.98f, 0.62f, 0.25f, 1f), Size);
            ring._fill.type = Image.Type.Filled;
            ring._fill.fillMethod = Image.FillMethod.Radial360;
            ring._fill.fillOrigin = (int)Image.Origin360.Top;
            ring._fill.fillClockwise = true;
            ring._fill.fillAmount = 0f;

            TextMeshProUGUI glyph = new GameObject("B", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            RectTransform glyphRect = glyph.rectTransform;
            glyphRect.SetParent(rect, false);
            glyphRect.anchorMin = glyphRect.anchorMax = new Vector2(0f, 0.5f);
            glyphRect.pivot = new Vector2(0.5f, 0.5f);
            glyphRect.sizeDelta = new Vector2(Size, Size);
            // x 25 centres the glyph over the disc.
            glyphRect.anchoredPosition = new Vector2(25f, 0f);
            TMP_SpriteAsset spriteAsset;
            // The returned string becomes the glyph's text and is used only when a sprite asset
            // comes back with it.
            string spriteName = GamepadIntent.Glyph("buttonEast", out spriteAsset);
            if (spriteAsset != null)
            {
                glyph.spriteAsset = spriteAsset;
            }
            else
            {
                // Glyph art missing: the letter itself is always there.
                spriteName = "B";
            }
            glyph.text = spriteName;
            glyph.richText = true;
            glyph.fontSize = 20f;
            glyph.alignment = TextAlignmentOptions.Center;
            glyph.raycastTarget = false;

            TextMeshProUGUI label = OverviewUi.Text(rect, Loc.T("Hold to exit recording", "长按退出录制", "長按退出錄製"), 16f);
            label.raycastTarget = false;
            RectTransform labelRect = label.rectTransform;
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(1f, 1f);
            // The left inset of 50 starts the label just past the disc's right edge at 42.
            labelRect.offsetMin = new Vector2(50f, 0f);
            labelRect.offsetMax = new Vector2(-10f, 0f);
            label.alignment = TextAlignmentOptions.Left;
            label.color = OverviewUi.Ivory;

            return ring;
        }

        private void Update()
        {
            // Time.unscaledDeltaTime keeps the ring moving when the time scale is 0. Draining from
            // 1 toward 0, 0.1 s leaves 0.7.
            if (_target < _shown)
            {
                // Fall back quickly if the hold was cancelled.
                _shown = Mathf.Max(_target, _shown - Fall * Time.unscaledDeltaTime);
            }
            else
            {
                // Rises at 4 per second; Show already jumps upward on new progress, so this mostly
                // settles small differences.
                _shown = Mathf.MoveTowards(_shown, _target, 4f * Time.unscaledDeltaTime);
            }
            if (_fill != null)
            {
                _fill.fillAmount = _shown;
            }
        }

        // A crisp antialiased ring, generated once and shared.
        private static Sprite _ring;

        private static Sprite RingSprite()
        {
            if (_ring != null)
            {
                return _ring;
            }

            // Outer radius is 47 and inner is 38 around centre 47.5, giving a 9px band; each clamp
            // yields a one-pixel soft edge, e.g. alpha about 127 at distance 47.5.
            const int Dim = 96;
            Texture2D texture = new Texture2D(Dim, Dim, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "MCE_HoldRing",
            };
            Color32[] pixels = new Color32[Dim * Dim];
            float centre = Dim / 2f - 0.5f;
            float outer = Dim / 2f - 1f;
            float inner = outer - 9f;
            for (int y = 0; y < Dim; y++)
            {
                for (int x = 0; x < Dim; x++)
                {
                    float distance = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre));
                    float coverage = Mathf.Clamp01(outer - distance + 0.5f) * Mathf.Clamp01(distance - inner + 0.5f);
                    pixels[y * Dim + x] = new Color32(255, 255, 255, (byte)(coverage * 255f));
                }
            }

            texture.SetPixels32(pixels);
            // The second argument marks the texture no longer readable, which frees its CPU-side
            // copy once uploaded.
            texture.Apply(false, true);
            // Pivot at the centre and 100 pixels per unit over the whole texture.
            _ring = Sprite.Create(texture, new Rect(0f, 0f, Dim, Dim), new Vector2(0.5f, 0.5f), 100f);
            _ring.name = "MCE_HoldRing";
            return _ring;
        }
    }
}
