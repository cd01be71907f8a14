// Stand-in for Unity's UnityEngine.TextCore.LowLevel: glyph render modes.
namespace UnityEngine.TextCore.LowLevel;

public enum GlyphRenderMode { SMOOTH_HINTED, SMOOTH, RASTER_HINTED, RASTER, SDF, SDF8, SDF16, SDF32, SDFAA_HINTED, SDFAA, COLOR, COLOR_HINTED }
