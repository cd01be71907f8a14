// Stand-in for UnityEngine's services and assets: Debug, Application, Screen, Resources, GUIUtility, Sprite, Texture, Canvas…
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
[AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
[AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type? m_Type0, m_Type1, m_Type2;
    public RequireComponent(Type type) { m_Type0 = type; }
    public RequireComponent(Type type, Type type2) { m_Type0 = type; m_Type1 = type2; }
    public RequireComponent(Type type, Type type2, Type type3) { m_Type0 = type; m_Type1 = type2; m_Type2 = type3; }
}
[AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
[AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }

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
    public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
    public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
    public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
    public static void LogException(Exception exception) => LogException(exception, null);
    public static void LogException(Exception exception, Object? context)
    {
        Application.RaiseLog(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }
    public static bool isDebugBuild => false;
}

public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13 }
public enum SystemLanguage { English = 10, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 43 }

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
    public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
    public static string temporaryCachePath => Temp("cache");
    public static string consoleLogPath { get; set; } = Temp("Player.log");
    public static bool isPlaying { get; set; } = true;
    public static bool isFocused { get; set; } = true;
    public static bool isEditor => false;
    public static bool runInBackground { get; set; }
    public static int targetFrameRate { get; set; } = 60;
    public static string version { get; set; } = "1.0";
    public static string unityVersion => "2022.3.0f1";
    public static string productName { get; set; } = "Game";
    public static string companyName { get; set; } = "Company";
    public static string identifier => "com.company.game";
    public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
    public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;

    // Every address opened, for the host to read.
    public static readonly List<string> OpenedURLs = new();
    public static void OpenURL(string url) { OpenedURLs.Add(url); Console.WriteLine("OpenURL: " + url); }
    public static bool HasQuit { get; private set; }
    public static void Quit() => Quit(0);
    public static void Quit(int exitCode)
    {
        if (HasQuit) return;
        HasQuit = true; isPlaying = false;
        quitting?.Invoke();
    }
}

public static class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
    public static float dpi => 96f;
    public static bool fullScreen { get; set; } = true;
}

public static class GUIUtility
{
    public static string systemCopyBuffer { get; set; } = "";
}

public static class ColorUtility
{
    public static bool TryParseHtmlString(string htmlString, out Color color)
    {
        color = Color.clear;
        if (string.IsNullOrEmpty(htmlString)) return false;
        var s = htmlString.Trim();
        if (s[0] != '#') return Named(s.ToLowerInvariant(), out color);
        s = s.Substring(1);
        if (s.Length is 3 or 4) s = string.Concat(s.Select(c => new string(c, 2)));
        if (s.Length is not (6 or 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
        if (s.Length == 6) v = (v << 8) | 0xFF;
        color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }
    static bool Named(string n, out Color c)
    {
        c = n switch { "red" => Color.red, "white" => Color.white, "black" => Color.black, "green" => Color.green, "blue" => Color.blue, "yellow" => Color.yellow, "gray" or "grey" => Color.gray, "clear" => Color.clear, _ => Color.clear };
        return n is "red" or "white" or "black" or "green" or "blue" or "yellow" or "gray" or "grey" or "clear";
    }
    public static string ToHtmlStringRGB(Color c) { Color32 x = c; return $"{x.r:X2}{x.g:X2}{x.b:X2}"; }
    public static string ToHtmlStringRGBA(Color c) { Color32 x = c; return $"{x.r:X2}{x.g:X2}{x.b:X2}{x.a:X2}"; }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.m_Destroyed).ToArray();
    public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(o => type.IsInstanceOfType(o) && !o.m_Destroyed).ToArray();
    public static T? Load<T>(string path) where T : Object => null;
    public static void UnloadAsset(Object asset) { }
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
    public static Texture2D whiteTexture { get; } = new(4, 4) { name = "UnityWhite" };
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width; this.height = height; format = textureFormat;
        m_Pixels = Enumerable.Repeat(new Color32(255, 255, 255, 255), width * height).ToArray();
    }
    public void SetPixels32(Color32[] colors) => m_Pixels = (Color32[])colors.Clone();
    public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
    public void SetPixels(Color[] colors) => m_Pixels = colors.Select(c => (Color32)c).ToArray();
    public Color[] GetPixels() => m_Pixels.Select(c => (Color)c).ToArray();
    public void SetPixel(int x, int y, Color c) => m_Pixels[y * width + x] = c;
    public Color GetPixel(int x, int y) => m_Pixels[y * width + x];
    public void Apply() { }
    public void Apply(bool updateMipmaps) { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; } = null!;
    public Rect rect { get; private set; }
    public Rect textureRect => rect;
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; } = 100f;
    public Vector4 border { get; private set; }
    public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        => new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
}

public class Shader : Object
{
    public static Shader? Find(string name) => new() { name = name };
    public static int PropertyToID(string name) => name.GetHashCode();
}

public class Material : Object
{
    readonly Dictionary<string, object> m_Values = new();
    public Shader shader { get; set; }
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source)
    {
        shader = source.shader; name = source.name; color = source.color; mainTexture = source.mainTexture;
        foreach (var kv in source.m_Values) m_Values[kv.Key] = kv.Value;
    }
    public Color color { get; set; } = Color.white;
    public Texture? mainTexture { get; set; }
    public bool HasProperty(string name) => m_Values.ContainsKey(name);
    public bool HasProperty(int id) => true;
    public float GetFloat(string name) => m_Values.TryGetValue(name, out var v) && v is float f ? f : 0f;
    public void SetFloat(string name, float value) => m_Values[name] = value;
    public Color GetColor(string name) => m_Values.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
    public void SetColor(string name, Color value) => m_Values[name] = value;
    public Texture? GetTexture(string name) => m_Values.TryGetValue(name, out var v) ? v as Texture : null;
    public void SetTexture(string name, Texture? value) => m_Values[name] = value!;
    public void EnableKeyword(string keyword) => m_Values["keyword:" + keyword] = true;
    public void DisableKeyword(string keyword) => m_Values.Remove("keyword:" + keyword);
    public bool IsKeywordEnabled(string keyword) => m_Values.ContainsKey("keyword:" + keyword);
    public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m.m_Values) m_Values[kv.Key] = kv.Value; color = m.color; mainTexture = m.mainTexture; }
}

public sealed class Font : Object
{
    public string[] fontNames { get; set; } = Array.Empty<string>();
    public int fontSize { get; private set; }
    public Material material { get; set; } = new(new Shader { name = "UI/Default Font" });
    public Font() { }
    public Font(string name) { this.name = name; }
    public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new(fontname) { fontNames = new[] { fontname }, fontSize = size };
    public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new(fontnames.FirstOrDefault() ?? "") { fontNames = fontnames, fontSize = size };
    public static string[] GetOSInstalledFontNames() => new[] { "Arial", "Segoe UI", "Noto Sans" };
}

public sealed class Camera : Behaviour
{
    public static Camera? main => Object.FindObjectOfType<Camera>();
    public Vector3 WorldToScreenPoint(Vector3 position) => position;
    public Vector3 ScreenToWorldPoint(Vector3 position) => position;
    public float orthographicSize { get; set; } = 5f;
    public bool orthographic { get; set; }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
[Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    public Camera? worldCamera { get; set; }
    public bool overrideSorting { get; set; }
    public int sortingOrder { get; set; }
    public int sortingLayerID { get; set; }
    public string sortingLayerName { get; set; } = "Default";
    public float scaleFactor { get; set; } = 1f;
    public float referencePixelsPerUnit { get; set; } = 100f;
    public bool pixelPerfect { get; set; }
    public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    public bool isRootCanvas => rootCanvas == this;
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
    public Rect pixelRect => new(0, 0, Screen.width, Screen.height);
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
    public bool cull { get; set; }
    public bool cullTransparentMesh { get; set; }
    public void SetColor(Color color) => m_Color = color;
    public Color GetColor() => m_Color;
    public void SetAlpha(float alpha) => m_Color.a = alpha;
    public float GetAlpha() => m_Color.a;
    public void Clear() { }
}

public class RuntimeAnimatorController : Object { }

public struct AnimatorStateInfo
{
    public int fullPathHash, shortNameHash;
    public float normalizedTime, length, speed;
    public bool loop;
    public bool IsName(string name) => Animator.StringToHash(name) == fullPathHash;
}

// One layer of states named by the triggers (a button's Normal/Highlighted/Pressed…), each lasting a quarter second.
public sealed class Animator : Behaviour
{
    public RuntimeAnimatorController? runtimeAnimatorController { get; set; }
    public bool keepAnimatorStateOnDisable { get; set; }
    public bool writeDefaultValuesOnDisable { get; set; }
    public float speed { get; set; } = 1f;
    public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;
    public int layerCount => runtimeAnimatorController != null ? 1 : 0;
    readonly Dictionary<string, object> m_Params = new();
    string m_State = "Normal";
    float m_EnteredAt;
    public static int StringToHash(string name) => name.Aggregate(17, (h, c) => h * 31 + c);
    public bool IsInTransition(int layerIndex) => false;
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new()
    {
        fullPathHash = StringToHash(m_State), shortNameHash = StringToHash(m_State), length = 0.25f, speed = 1f,
        normalizedTime = (Time.unscaledTime - m_EnteredAt) * speed / 0.25f,
    };
    public void SetTrigger(string name) { m_Params[name] = true; Play(name); }
    public void ResetTrigger(string name) => m_Params.Remove(name);
    public void SetBool(string name, bool value) => m_Params[name] = value;
    public bool GetBool(string name) => m_Params.TryGetValue(name, out var v) && v is true;
    public void SetFloat(string name, float value) => m_Params[name] = value;
    public void SetInteger(string name, int value) => m_Params[name] = value;
    public void Play(string stateName) { m_State = stateName; m_EnteredAt = Time.unscaledTime; }
    public void Rebind() => Play("Normal");
    public void Update(float deltaTime) { }
}

public sealed class Light : Behaviour
{
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
}

public sealed class AudioClip : Object { public float length { get; set; } }
public sealed class AudioSource : Behaviour
{
    public AudioClip? clip { get; set; }
    public float volume { get; set; } = 1f;
    public bool isPlaying { get; private set; }
    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
    public void PlayOneShot(AudioClip clip) { }
    public void PlayOneShot(AudioClip clip, float volumeScale) { }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true)!;
}
