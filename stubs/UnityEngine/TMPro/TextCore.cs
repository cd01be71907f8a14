// Stand-in for Unity's UnityEngine.TextCore: a font's face metrics.
namespace UnityEngine.TextCore;

public struct FaceInfo
{
    public string familyName { get; set; }
    public string styleName { get; set; }
    public int pointSize { get; set; }
    public float scale { get; set; }
    public float lineHeight { get; set; }
    public float ascentLine { get; set; }
    public float capLine { get; set; }
    public float meanLine { get; set; }
    public float baseline { get; set; }
    public float descentLine { get; set; }
    public float underlineOffset { get; set; }
    public float tabWidth { get; set; }

    // Metrics matching the text measure: a line is 1.2 point sizes, ascent 0.8 and descent 0.2.
    internal static FaceInfo Default => new FaceInfo().WithPointSize(90, "Stand-in");

    internal FaceInfo WithPointSize(int size, string family) => new()
    {
        familyName = family, styleName = "Regular", pointSize = size, scale = 1f,
        lineHeight = size * 1.2f, ascentLine = size * 0.8f, capLine = size * 0.7f, meanLine = size * 0.5f,
        baseline = 0f, descentLine = -size * 0.2f, underlineOffset = -size * 0.1f, tabWidth = size * 2f,
    };
}
