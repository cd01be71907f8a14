// Stand-in for TextMeshPro's assets: font and sprite assets, settings, the material reference manager.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro;

public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

public abstract class TMP_Asset : ScriptableObject
{
    public int hashCode;
    public Material material;
    public int materialHashCode;
    public FaceInfo faceInfo { get; set; } = FaceInfo.Default;
}

public class TMP_FontAsset : TMP_Asset
{
    public Font sourceFontFile { get; set; }
    public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new();
    public AtlasPopulationMode atlasPopulationMode { get; set; }
    public GlyphRenderMode atlasRenderMode { get; set; }
    public int atlasWidth { get; set; }
    public int atlasHeight { get; set; }
    public int atlasPadding { get; set; }
    public bool isMultiAtlasTexturesEnabled { get; set; }
    public float normalStyle;
    public float boldStyle = 0.75f;
    public Texture2D atlasTexture => null;

    public static TMP_FontAsset CreateFontAsset(Font font) => CreateFontAsset(font, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024);

    public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
    {
        if (font == null) return null;
        var asset = CreateInstance<TMP_FontAsset>();
        asset.name = font.name;
        asset.sourceFontFile = font;
        asset.atlasRenderMode = renderMode;
        asset.atlasWidth = atlasWidth;
        asset.atlasHeight = atlasHeight;
        asset.atlasPadding = atlasPadding;
        asset.atlasPopulationMode = atlasPopulationMode;
        asset.isMultiAtlasTexturesEnabled = enableMultiAtlasSupport;
        asset.faceInfo = FaceInfo.Default.WithPointSize(samplingPointSize, font.name);
        asset.material = new Material((Shader)null) { name = font.name + " Material" };
        asset.hashCode = TMP_TextUtilities.GetHashCode(asset.name);
        return asset;
    }

    // Every character is taken to be in the font: the stand-in draws nothing.
    public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => true;
    public bool HasCharacters(string text) => true;
    public bool HasCharacters(string text, out List<char> missingCharacters) { missingCharacters = new List<char>(); return true; }
    public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false) { missingCharacters = new uint[0]; return true; }
    public bool TryAddCharacters(string characters, bool includeFontFeatures = false) => true;
    public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false) { missingCharacters = ""; return true; }
    public void ReadFontAssetDefinition() { }
    public void ClearFontAssetData(bool setAtlasSizeToZero = false) { }
}

public class TMP_SpriteCharacter
{
    public string name;
    public uint unicode;
    public uint glyphIndex;
    public float scale = 1f;
}

public class TMP_SpriteAsset : TMP_Asset
{
    public Texture spriteSheet;
    public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new();
    public List<TMP_SpriteAsset> fallbackSpriteAssets { get; set; } = new();

    public int GetSpriteIndexFromName(string name) => spriteCharacterTable.FindIndex(c => c.name == name);
    public int GetSpriteIndexFromUnicode(uint unicode) => spriteCharacterTable.FindIndex(c => c.unicode == unicode);
    public void UpdateLookupTables() { }
}

public class TMP_Settings : ScriptableObject
{
    public static TMP_Settings instance { get; } = CreateInstance<TMP_Settings>();
    public static TMP_FontAsset defaultFontAsset { get; set; }
    public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new();
    public static float defaultFontSize { get; set; } = 36f;
    public static bool enableWordWrapping { get; set; } = true;
}

public class MaterialReferenceManager
{
    private static MaterialReferenceManager s_Instance;
    public static MaterialReferenceManager instance => s_Instance ??= new MaterialReferenceManager();

    public Dictionary<int, TMP_FontAsset> m_FontAssetReferenceLookup = new();
    public Dictionary<int, TMP_SpriteAsset> m_SpriteAssetReferenceLookup = new();
    public Dictionary<int, Material> m_FontMaterialReferenceLookup = new();

    public static void AddFontAsset(TMP_FontAsset fontAsset) => instance.m_FontAssetReferenceLookup[fontAsset.hashCode] = fontAsset;
    public static bool TryGetFontAsset(int hashCode, out TMP_FontAsset fontAsset) => instance.m_FontAssetReferenceLookup.TryGetValue(hashCode, out fontAsset);
    public static void AddSpriteAsset(TMP_SpriteAsset spriteAsset) => instance.m_SpriteAssetReferenceLookup[spriteAsset.hashCode] = spriteAsset;
    public static bool TryGetSpriteAsset(int hashCode, out TMP_SpriteAsset spriteAsset) => instance.m_SpriteAssetReferenceLookup.TryGetValue(hashCode, out spriteAsset);
}
