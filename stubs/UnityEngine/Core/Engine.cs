// Stand-in for UnityEngine's services and assets: Debug, Application, Screen, Resources, GUIUtility, Sprite, Texture, Canvas…
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type? m_Type0, m_Type1, m_Type2;
    public RequireComponent(Type type) { m_Type0 = type; }
    public RequireComponent(Type type, Type type2) { m_Type0 = type; m_Type1 = type2; }
    public RequireComponent(Type type, Type type2, Type type3) { m_Type0 = type; m_Type1 = type2; m_Type2 = type3; }
}

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

public enum LogType { Error, Assert, Warning, Log, Exception }

public static class Debug
{
    // Lines go to Application.logMessageReceived (the host writes Player.log from it).
    static void Write(LogType type, object? message) => Application.RaiseLog(message?.ToString() ?? "Null", "", type);
    public static void Log(object? message) => Write(LogType.Log, message);
    public static void Log(object? message, Object? context) => Write(LogType.Log, message);
    public static void LogWarning(object? message) => Write(LogType.Warning, message);
    public static void LogWarning(object? message, Object? context) => Write(LogType.Warning, message);
    public static void LogError(object? message) => Write(LogType.Error, message);
    public static void LogError(object? message, Object? context) => Write(LogType.Error, message);
    public static void LogException(Exception exception) => LogException(exception, null);
    public static void LogException(Exception exception, Object? context)
    {
        Application.RaiseLog(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }
}

public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13 }

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback? logMessageReceived, logMessageReceivedThreaded;
    public static event Action? quitting;
    // With nobody listening, errors still show on the standard error stream.
    internal static void RaiseLog(string text, string stack, LogType type)
    {
        if (logMessageReceived == null && type is LogType.Error or LogType.Exception) Console.Error.WriteLine(text + (stack.Length > 0 ? "\n" + stack : ""));
        logMessageReceived?.Invoke(text, stack, type);
        logMessageReceivedThreaded?.Invoke(text, stack, type);
    }

    static string Temp(string name) => Path.Combine(Path.GetTempPath(), "UnityStandIn", name);
    // The host sets these (the game folder it made); the defaults lie under the temporary folder.
    public static string dataPath { get; set; } = Temp("Game_Data");
    public static string persistentDataPath { get; set; } = Temp("persistent");
    public static string consoleLogPath { get; set; } = Temp("Player.log");
    public static bool isPlaying { get; set; } = true;
    public static string version { get; set; } = "1.0";
    /// <summary>
    /// A fixed string here; Unity gives the version of the engine actually running.
    /// </summary>
    public static string unityVersion => "2022.3.0f1";
    public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;

    // Every address opened, for the host to read.
    public static readonly List<string> OpenedURLs = new();
    /// <summary>
    /// Only recorded and printed here; Unity hands the address to the system to open.
    /// </summary>
    public static void OpenURL(string url) { OpenedURLs.Add(url); Console.WriteLine("OpenURL: " + url); }
    public static bool HasQuit { get; private set; }
    public static void Quit() => Quit(0);
    /// <summary>
    /// The exit code is ignored and nothing stops here: only the flags change and quitting fires
    /// once. Unity ends the player.
    /// </summary>
    public static void Quit(int exitCode)
    {
        if (HasQuit) return;
        HasQuit = true; isPlaying = false;
        quitting?.Invoke();
    }
}

public static class Screen
{
    /// <summary>
    /// Settable here, with 1920 by 1080 as the default; in Unity both are read-only and follow the
    /// real window.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static class GUIUtility
{
    /// <summary>
    /// Held in memory here; Unity reads and writes the system clipboard.
    /// </summary>
    public static string systemCopyBuffer { get; set; } = "";
}

public static class ColorUtility
{
    public static bool TryParseHtmlString(string htmlString, out Color color)
    {
        color = Color.clear;
        if (string.IsNullOrEmpty(htmlString)) return false;
        var s = htmlString.Trim();
        // Only hex forms that begin with '#' pass here; Unity also accepts a set of colour names,
        // such as red or blue, without '#'.
        if (s[0] != '#') return false;
        s = s.Substring(1);
        if (s.Length is 3 or 4) s = string.Concat(s.Select(c => new string(c, 2)));
        if (s.Length is not (6 or 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
        if (s.Length == 6) v = (v << 8) | 0xFF;
        color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }
    public static string ToHtmlStringRGB(Color c) { Color32 x = c; return $"{x.r:X2}{x.g:X2}{x.b:X2}"; }
    public static string ToHtmlStringRGBA(Color c) { Color32 x = c; return $"{x.r:X2}{x.g:X2}{x.b:X2}{x.a:X2}"; }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.m_Destroyed).ToArray();
    public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(o => type.IsInstanceOfType(o) && !o.m_Destroyed).ToArray();
}

// Assets: plain holders of what the plug-in sets and reads.
public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum SpriteMeshType { FullRect, Tight }

public class Texture : Object
{
    public virtual int width { get; set; }
    public virtual int height { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

public class Texture2D : Texture
{
    Color32[] m_Pixels;
    public TextureFormat format { get; }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width; this.height = height; format = textureFormat;
        m_Pixels = Enumerable.Repeat(new Color32(255, 255, 255, 255), width * height).ToArray();
    }
    public void SetPixels32(Color32[] colors) => m_Pixels = (Color32[])colors.Clone();
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; } = null!;
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; } = 100f;
    public Vector4 border { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        => new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
}

public class Shader : Object { }

public class Material : Object
{
    readonly Dictionary<string, object> m_Values = new();
    public Shader shader { get; set; }
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source)
    {
        shader = source.shader; name = source.name;
        foreach (var kv in source.m_Values) m_Values[kv.Key] = kv.Value;
    }
    /// <summary>
    /// True here only for names set through SetFloat; Unity answers for every property the shader
    /// declares.
    /// </summary>
    public bool HasProperty(string name) => m_Values.ContainsKey(name);
    public void SetFloat(string name, float value) => m_Values[name] = value;
    public void DisableKeyword(string keyword) => m_Values.Remove("keyword:" + keyword);
}

public sealed class Font : Object
{
    public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new() { name = fontnames.FirstOrDefault() ?? "" };
}

public sealed class Camera : Behaviour
{
    /// <summary>
    /// Returns the point unchanged; Unity projects it through the camera into screen pixels.
    /// </summary>
    public Vector3 WorldToScreenPoint(Vector3 position) => position;
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
[Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    public Camera? worldCamera { get; set; }
    public bool overrideSorting { get; set; }
    public int sortingOrder { get; set; }
    public bool pixelPerfect { get; set; }
    public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    public Canvas rootCanvas
    {
        get
        {
            var root = this;
            for (var t = transform.parent; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() is { } c && c.isActiveAndEnabled) root = c;
            return root;
        }
    }
    public static event Action? willRenderCanvases;
    public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
    public bool ignoreParentGroups { get; set; }
}

public sealed class CanvasRenderer : Component
{
    Color m_Color = Color.white;
    public void SetColor(Color color) => m_Color = color;
    public Color GetColor() => m_Color;
    public void SetAlpha(float alpha) => m_Color.a = alpha;
}

// A controller whose states are named after the triggers that enter them; "Normal" is the default state.
public class RuntimeAnimatorController : Object { }

public struct AnimatorStateInfo
{
    public int fullPathHash;
    public float normalizedTime, speed;
    public bool loop;
}

// One layer; each state plays its clip once in a quarter second. The default state is entered when
// the animator is made, and a trigger enters the state of its name, its time running from then.
public sealed class Animator : Behaviour
{
    const float ClipLength = 0.25f;
    int m_State = Hash("Normal");
    float m_EnteredAt = Time.unscaledTime;
    public RuntimeAnimatorController? runtimeAnimatorController { get; set; }
    public bool keepAnimatorStateOnDisable { get; set; }
    public bool writeDefaultValuesOnDisable { get; set; }
    public float speed { get; set; } = 1f;
    public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;
    public int layerCount => runtimeAnimatorController != null ? 1 : 0;
    public bool IsInTransition(int layerIndex) => false;
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        => new() { fullPathHash = m_State, speed = 1f, normalizedTime = (Time.unscaledTime - m_EnteredAt) * speed / ClipLength };

    /// <summary>
    /// Here a trigger enters its state at once, with no transition, so IsInTransition is always
    /// false. In Unity a trigger is a parameter that the controller's transitions consume.
    /// </summary>
    public void SetTrigger(string name)
    {
        if (runtimeAnimatorController == null) return;
        m_State = Hash(name);
        m_EnteredAt = Time.unscaledTime;
    }

    // A state's hash from its name, the same in every run.
    static int Hash(string name)
    {
        int hash = 17;
        foreach (char c in name) hash = unchecked(hash * 31 + c);
        return hash;
    }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// Only constructs the object here; Unity also calls Awake and OnEnable on the new instance.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true)!;
}
