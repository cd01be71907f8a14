// Stand-in for Unity's UnityEngine.TextCore: a font's face metrics.
namespace UnityEngine.TextCore;

public struct FaceInfo
{
    public int pointSize { get; set; }
    public float scale { get; set; }
    public float ascentLine { get; set; }
    public float descentLine { get; set; }

    // Metrics matching the text measure: ascent 0.8 and descent 0.2 of the point size.
    internal static FaceInfo Default => WithPointSize(90);
    internal static FaceInfo WithPointSize(int size) => new() { pointSize = size, scale = 1f, ascentLine = size * 0.8f, descentLine = -size * 0.2f };
}
