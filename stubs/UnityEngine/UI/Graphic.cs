// Stand-in for Unity's UnityEngine.UI graphics: Graphic, Image, RawImage, VertexHelper, masks, effects, canvas helpers.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public struct UIVertex
{
    public Vector3 position;
    public Vector3 normal;
    public Vector4 tangent;
    public Color32 color;
    public Vector4 uv0;
    public Vector4 uv1;
    public static UIVertex simpleVert = new() { color = new Color32(255, 255, 255, 255), normal = new Vector3(0, 0, -1), tangent = new Vector4(1, 0, 0, -1) };
}

public class VertexHelper
{
    private readonly List<UIVertex> m_Vertices = new();
    private readonly List<int> m_Indices = new();
    public int currentVertCount => m_Vertices.Count;
    public int currentIndexCount => m_Indices.Count;
    public void Clear() { m_Vertices.Clear(); m_Indices.Clear(); }
    public void AddVert(UIVertex v) => m_Vertices.Add(v);
    public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
    {
        var v = UIVertex.simpleVert;
        v.position = position; v.color = color; v.uv0 = uv0;
        m_Vertices.Add(v);
    }
    public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, new Vector4(uv0.x, uv0.y, 0, 0));
    public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
    public void AddUIVertexQuad(UIVertex[] verts)
    {
        int start = currentVertCount;
        foreach (var v in verts) AddVert(v);
        AddTriangle(start, start + 1, start + 2);
        AddTriangle(start + 2, start + 3, start);
    }
    public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Vertices[i];
    public void SetUIVertex(UIVertex vertex, int i) => m_Vertices[i] = vertex;
    public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (var i in m_Indices) stream.Add(m_Vertices[i]); }
    public void AddUIVertexTriangleStream(List<UIVertex> verts)
    {
        for (int i = 0; i < verts.Count; i++) { m_Indices.Add(m_Vertices.Count); m_Vertices.Add(verts[i]); }
    }
}

[RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
public abstract class Graphic : UIBehaviour
{
    // Graphics whose mesh waits for the next canvas update.
    internal static readonly HashSet<Graphic> Dirty = new();

    public static Material defaultGraphicMaterial { get; } = new Material((Shader)null);

    [SerializeField] public Color m_Color = Color.white;
    [SerializeField] public Material m_Material;
    [SerializeField] public bool m_RaycastTarget = true;

    public virtual Color color { get => m_Color; set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } } }
    public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    public Vector4 raycastPadding { get; set; }
    public virtual Material defaultMaterial => defaultGraphicMaterial;
    public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set { m_Material = value; SetMaterialDirty(); } }
    public virtual Material materialForRendering => material;
    public virtual Texture mainTexture => null;
    public RectTransform rectTransform => transform as RectTransform;
    public Canvas canvas => GetComponentInParent<Canvas>();
    public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    public int depth => -1;

    public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
    public virtual void SetVerticesDirty() { CanvasUpdateLoop.Ensure(); Dirty.Add(this); }
    public virtual void SetMaterialDirty() { }
    public virtual void SetLayoutDirty() { if (rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }

    public override void OnEnable() => SetAllDirty();
    public override void OnDisable() { Dirty.Remove(this); SetLayoutDirty(); }
    public override void OnRectTransformDimensionsChange() => SetVerticesDirty();

    // The stand-in has no renderer: the mesh is built and dropped.
    public virtual void Rebuild()
    {
        if (!IsActive() || rectTransform == null) return;
        var vh = new VertexHelper();
        OnPopulateMesh(vh);
        foreach (var modifier in GetComponents<BaseMeshEffect>())
            if (modifier.isActiveAndEnabled) modifier.ModifyMesh(vh);
    }

    public virtual void OnPopulateMesh(VertexHelper vh)
    {
        var r = GetPixelAdjustedRect();
        Color32 c = color;
        vh.Clear();
        vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
        vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
        vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
        vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
        vh.AddTriangle(0, 1, 2);
        vh.AddTriangle(2, 3, 0);
    }

    public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;
    public Vector2 PixelAdjustPoint(Vector2 point) => point;
    public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled;
    public virtual void SetNativeSize() { }

    public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
    public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
    {
        var current = canvasRenderer.GetColor();
        if (!useRGB) targetColor = new Color(current.r, current.g, current.b, targetColor.a);
        if (!useAlpha) targetColor.a = current.a;
        canvasRenderer.SetColor(targetColor);
    }
    public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
}

public abstract class MaskableGraphic : Graphic
{
    public bool maskable { get; set; } = true;
    public bool isMaskingGraphic { get; set; }
    public virtual void RecalculateMasking() { }
    public virtual void RecalculateClipping() { }
}

public class Image : MaskableGraphic
{
    public enum Type { Simple, Sliced, Tiled, Filled }
    public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
    public enum OriginHorizontal { Left, Right }
    public enum OriginVertical { Bottom, Top }
    public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
    public enum Origin180 { Bottom, Left, Top, Right }
    public enum Origin360 { Bottom, Right, Top, Left }

    [SerializeField] public Sprite m_Sprite;
    public Sprite sprite { get => m_Sprite; set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } } }
    public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : sprite; set => m_OverrideSprite = value; }
    private Sprite m_OverrideSprite;
    public Type type { get; set; }
    public bool preserveAspect { get; set; }
    public bool fillCenter { get; set; } = true;
    public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
    public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
    private float m_FillAmount = 1f;
    public bool fillClockwise { get; set; } = true;
    public int fillOrigin { get; set; }
    public float alphaHitTestMinimumThreshold { get; set; }
    public bool useSpriteMesh { get; set; }
    public float pixelsPerUnitMultiplier { get; set; } = 1f;
    public override Texture mainTexture => sprite != null ? sprite.texture : null;
    public bool hasBorder => sprite != null && sprite.border.sqrMagnitude > 0f;
}

public class RawImage : MaskableGraphic
{
    public Texture texture { get; set; }
    public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    public override Texture mainTexture => texture;
}

public class Mask : UIBehaviour
{
    public bool showMaskGraphic { get; set; } = true;
    public Graphic graphic => GetComponent<Graphic>();
    public RectTransform rectTransform => transform as RectTransform;
    public virtual bool MaskEnabled() => IsActive() && graphic != null;
}

public class RectMask2D : UIBehaviour
{
    public Vector4 padding { get; set; }
    public Vector2Int softness { get; set; }
    public RectTransform rectTransform => transform as RectTransform;
    public Rect canvasRect => rectTransform != null ? rectTransform.rect : default;
}

public abstract class BaseMeshEffect : UIBehaviour
{
    public Graphic graphic => GetComponent<Graphic>();
    public abstract void ModifyMesh(VertexHelper vh);
}

public class Shadow : BaseMeshEffect
{
    public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    public bool useGraphicAlpha { get; set; } = true;
    public override void ModifyMesh(VertexHelper vh) { }
}

public class Outline : Shadow { }

public class CanvasScaler : UIBehaviour
{
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
    public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    public ScreenMatchMode screenMatchMode { get; set; }
    public float matchWidthOrHeight { get; set; }
    public float scaleFactor { get; set; } = 1f;
    public float referencePixelsPerUnit { get; set; } = 100f;
}

public class GraphicRaycaster : BaseRaycaster
{
    public enum BlockingObjects { None, TwoD, ThreeD, All }
    public bool ignoreReversedGraphics { get; set; } = true;
    public BlockingObjects blockingObjects { get; set; }
}
