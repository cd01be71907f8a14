/*
 * Delays reactions to search-field text until typing pauses, and snapshots a reference
 * RectTransform's layout for comparison. SearchDebounce either adds its listener to an input's
 * change event or swaps in a fresh event that later forwards to the old one. Each change stores
 * the latest text and restarts a quarter-second timer, and Update invokes the stored callback once
 * that timer lapses. SettingsEntryLayout copies anchors, pivot, size, position and height along
 * with a font size and language value, then compares them field by field.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Zorro.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ModConfigEnhance.Overview;

internal sealed class SearchDebounce : MonoBehaviour
{
    private const float Delay = 0.25f;
    private System.Action<string> _apply;
    private string _value = "";
    private bool _pending;
    private float _after;

    internal static void Attach(TMP_InputField input, System.Action<string> apply)
    {
        var host = input.gameObject.GetComponent<SearchDebounce>() ?? input.gameObject.AddComponent<SearchDebounce>();
        host._apply = apply;
        input.onValueChanged.AddListener(host.Changed);
    }

    internal static void Wrap(TMP_InputField input)
    {
        // Null inputs and inputs already carrying the component are skipped, so an event is never
        // wrapped twice.
        if (input == null || input.gameObject.GetComponent<SearchDebounce>() != null)
            return;
        var original = input.onValueChanged;
        var host = input.gameObject.AddComponent<SearchDebounce>();
        host._apply = value => original.Invoke(value);
        // The old listeners now run only through the captured event after the delay, not on every
        // keystroke.
        input.onValueChanged = new TMP_InputField.OnChangeEvent();
        input.onValueChanged.AddListener(host.Changed);
    }

    private void Changed(string value)
    {
        _value = value;
        _pending = true;
        // Unscaled time keeps counting while the time scale is zero; typing at 3.0 sets the
        // deadline to 3.25, and a further key at 3.1 moves it to 3.35.
        _after = Time.unscaledTime + Delay;
    }

    private void Update()
    {
        // Application waits while IME composition text is present, so half-composed input is not
        // searched.
        if (!_pending || Time.unscaledTime < _after || !string.IsNullOrEmpty(Input.compositionString))
            return;
        // The flag is cleared before invoking, so a throwing callback is not retried every frame.
        _pending = false;
        try
        {
            _apply?.Invoke(_value);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[搜索] 刷新失败: {e.Message}");
        }
    }
}

internal readonly struct SettingsEntryLayout : System.IEquatable<SettingsEntryLayout>
{
    internal readonly Vector2 AnchorMin;
    internal readonly Vector2 AnchorMax;
    internal readonly Vector2 Pivot;
    internal readonly Vector2 Size;
    internal readonly Vector2 Position;
    internal readonly float Height;
    internal readonly float FontMax;
    internal readonly int Language;

    internal SettingsEntryLayout(RectTransform reference, float fontMax, int language)
    {
        AnchorMin = reference.anchorMin;
        AnchorMax = reference.anchorMax;
        Pivot = reference.pivot;
        Size = reference.sizeDelta;
        Position = reference.anchoredPosition;
        Height = reference.rect.height;
        FontMax = fontMax;
        Language = language;
    }

    /// <summary>
    /// Floats are compared exactly, so any difference at all makes the layouts unequal.
    /// </summary>
    public bool Equals(SettingsEntryLayout other) =>
        AnchorMin == other.AnchorMin &&
        AnchorMax == other.AnchorMax &&
        Pivot == other.Pivot &&
        Size == other.Size &&
        Position == other.Position &&
        Height == other.Height &&
        FontMax == other.FontMax &&
        Language == other.Language;
}
