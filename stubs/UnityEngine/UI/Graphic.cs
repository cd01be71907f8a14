// Stand-in for Unity's UnityEngine.UI graphics: Graphic, Image, VertexHelper, masks, Shadow, canvas helpers.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public struct UIVertex
{
    public Vector3 position;
    public Color32 color;
    public Vector4 uv0;
}

// Collects a graphic's mesh; the stand-in has no renderer, so the mesh is only kept.
public class VertexHelper
{
    private readonly List<UIVertex> m_Vertices = new();
    private readonly List<int> m_Indices = new();
    public int currentVertCount => m_Vertices.Count;
    public void Clear() { m_Vertices.Clear(); m_Indices.Clear(); }
    public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => m_Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
    public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, new Vector4(uv0.x, uv0.y, 0, 0));
    public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
}

[RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
public abstract class Graphic : UIBehaviour
{
    // Graphics whose mesh waits for the next canvas update.
    internal static readonly HashSet<Graphic> Dirty = new();

    [SerializeField] public Color m_Color = Color.white;
    [SerializeField] public Material m_Material;
    [SerializeField] public bool m_RaycastTarget = true;

    public virtual Color color { get => m_Color; set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } } }
    public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    /// <summary>
    /// A null material reads as null here, where Unity falls back to its default UI material, and
    /// setting one marks nothing dirty.
    /// </summary>
    public virtual Material material { get => m_Material; set => m_Material = value; }
    public virtual Texture mainTexture => null;
    public RectTransform rectTransform => transform as RectTransform;
    public Canvas canvas => GetComponentInParent<Canvas>();
    public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

    public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); }
    public virtual void SetVerticesDirty() { CanvasUpdateLoop.Ensure(); Dirty.Add(this); }
    public virtual void SetLayoutDirty() { if (rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }

    public override void OnEnable() => SetAllDirty();
    public override void OnDisable() { Dirty.Remove(this); SetLayoutDirty(); }
    public override void OnRectTransformDimensionsChange() => SetVerticesDirty();

    // Called at the canvas update for a dirty graphic: builds its mesh.
    public virtual void Rebuild()
    {
        // The mesh built here is dropped and never handed to the CanvasRenderer, which Unity gives
        // the mesh through SetMesh.
        if (IsActive() && rectTransform != null) OnPopulateMesh(new VertexHelper());
    }

    protected virtual void OnPopulateMesh(VertexHelper vh)
    {
        var r = rectTransform.rect;
        Color32 c = color;
        vh.Clear();
        vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
        vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
        vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
        vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
        vh.AddTriangle(0, 1, 2);
        vh.AddTriangle(2, 3, 0);
    }

    // Fades are instant: the renderer's tint is set at once.
    public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
    {
        if (!useAlpha) targetColor.a = canvasRenderer.GetColor().a;
        canvasRenderer.SetColor(targetColor);
    }
    public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
}

public abstract class MaskableGraphic : Graphic { }

/// <summary>
/// Image keeps Graphic's plain quad for every type and fill setting, where Unity builds sliced,
/// tiled and filled meshes; only the sprite and fillAmount setters mark anything dirty here.
/// </summary>
public class Image : MaskableGraphic
{
    public enum Type { Simple, Sliced, Tiled, Filled }
    public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
    public enum Origin360 { Bottom, Right, Top, Left }

    [SerializeField] public Sprite m_Sprite;
    public Sprite sprite { get => m_Sprite; set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } } }
    public Type type { get; set; }
    public bool preserveAspect { get; set; }
    public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
    public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
    private float m_FillAmount = 1f;
    public bool fillClockwise { get; set; } = true;
    public int fillOrigin { get; set; }
    public float pixelsPerUnitMultiplier { get; set; } = 1f;
    public override Texture mainTexture => sprite != null ? sprite.texture : null;
}

public class Mask : UIBehaviour { }

public class RectMask2D : UIBehaviour
{
    public RectTransform rectTransform => transform as RectTransform;
}

/// <summary>
/// Shadow only holds its settings; unlike Unity, it adds no shadow to any graphic's mesh.
/// </summary>
public class Shadow : UIBehaviour
{
    public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    public bool useGraphicAlpha { get; set; } = true;
}

public class CanvasScaler : UIBehaviour
{
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    public float matchWidthOrHeight { get; set; }
}

public class GraphicRaycaster : BaseRaycaster { }
