// Stand-in for UnityEngine.SceneManagement: one active scene plus the DontDestroyOnLoad scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single, Additive }

public struct Scene : IEquatable<Scene>
{
    internal int m_Handle;
    internal string m_Name;
    public string name => m_Name ?? "";
    public GameObject[] GetRootGameObjects()
    {
        var self = this;
        return SceneManager.Roots.Where(t => t.gameObject.m_Scene == self).Select(t => t.gameObject).ToArray();
    }
    public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
    public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    public bool Equals(Scene o) => m_Handle == o.m_Handle;
    public override bool Equals(object? o) => o is Scene s && Equals(s);
    public override int GetHashCode() => m_Handle;
}

public static class SceneManager
{
    // Root transforms of every scene, in sibling order.
    internal static readonly List<Transform> Roots = new();
    internal static Scene DontDestroyScene = new() { m_Handle = -1, m_Name = "DontDestroyOnLoad" };
    static Scene s_Active = new() { m_Handle = 1, m_Name = "Boot" };
    static int s_NextHandle = 2;

    public static event Action<Scene, LoadSceneMode>? sceneLoaded;
    public static event Action<Scene, Scene>? activeSceneChanged;
    public static Scene GetActiveScene() => s_Active;

    // The host's scene switch: destroys the old scene's roots (not DontDestroyOnLoad ones), then raises the events.
    public static Scene SwitchScene(string name)
    {
        // Unity's SceneManager.LoadScene finishes its load on a later frame, but this switch
        // destroys the old roots and raises both events before it returns.
        var old = s_Active;
        foreach (var root in old.GetRootGameObjects()) Object.DestroyImmediate(root);
        s_Active = new Scene { m_Handle = s_NextHandle++, m_Name = name };
        activeSceneChanged?.Invoke(old, s_Active);
        sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single);
        return s_Active;
    }
}
