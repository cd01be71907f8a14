// Stand-in for TextMeshPro's assets: font and sprite assets, settings, the material reference manager.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro;

public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

public abstract class TMP_Asset : ScriptableObject
{
    public Material material;
    public FaceInfo faceInfo { get; set; } = FaceInfo.Default;
}

public class TMP_FontAsset : TMP_Asset
{
    public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new();
    public bool isMultiAtlasTexturesEnabled { get; set; }
    public float normalStyle;
    public float boldStyle = 0.75f;

    public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
    {
        if (font == null) return null;
        // Ignores the padding, render mode, atlas size and population mode, and makes no atlas
        // texture or shader, unlike TextMeshPro, which builds an atlas and an SDF material.
        var asset = new TMP_FontAsset();
        asset.name = font.name;
        asset.isMultiAtlasTexturesEnabled = enableMultiAtlasSupport;
        asset.faceInfo = FaceInfo.WithPointSize(samplingPointSize);
        asset.material = new Material((Shader)null) { name = font.name + " Material" };
        return asset;
    }

    // Every character is taken to be in the font: the stand-in draws nothing.
    public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => true;
    public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false) { missingCharacters = new uint[0]; return true; }
}

public class TMP_SpriteAsset : TMP_Asset { }

public static class TMP_Settings
{
    public static TMP_FontAsset defaultFontAsset { get; set; }
}

public class MaterialReferenceManager
{
    private static MaterialReferenceManager s_Instance;
    public static MaterialReferenceManager instance => s_Instance ??= new MaterialReferenceManager();

    // Font assets by the hash of their name (TMP_TextUtilities.GetHashCode), for <font="name"> tags.
    public Dictionary<int, TMP_FontAsset> m_FontAssetReferenceLookup = new();
}
