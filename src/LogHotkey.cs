using System;
using System.Collections.Generic;
using HarmonyLib;
using ModConfigEnhance.Overview;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.UI;

namespace ModConfigEnhance;

/// <summary>A double tap of the log key opens the log window in any scene; the same gesture closes it.</summary>
internal static class LogHotkey
{
    private static readonly LogHotkeyTap Tap = new();

    internal static void Install(Harmony harmony)
    {
        // One object lives across scenes: it checks the key every frame and is the window's canvas
        // whenever the overview (the usual modal host) is not open.
        var host = new GameObject("MCE_LogHotkey", typeof(RectTransform));
        UnityEngine.Object.DontDestroyOnLoad(host);
        var canvas = host.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 31000;
        var scaler = host.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 1f;
        host.AddComponent<GraphicRaycaster>();
        host.AddComponent<Driver>();
        // A Back used up this frame (a layer closed here, a slider let go) leaves the page where it is.
        harmony.Patch(AccessTools.Method(typeof(UIPageHandler), "Update"), prefix: new HarmonyMethod(typeof(LogHotkey), nameof(PageBackPrefix)));
    }

    private static bool PageBackPrefix() => !Back();

    /// <summary>Escape or pad B ends typing or else closes the top layer of a window hosted here, as the overview's Back does; true once a Back is used up this frame.</summary>
    private static bool Back()
    {
        if (GamepadSupport.BackSwallowed) return true;
        if (LogWindow.Current == null || OverviewUi.ModalParent == null || OverviewUi.ModalParent.GetComponent<Driver>() == null
            || !(Keyboard.current?.escapeKey.wasPressedThisFrame == true || Gamepad.current?.buttonEast.wasPressedThisFrame == true)) return false;
        if (!GamepadSupport.ConsumeTypingBack()) OverviewUi.TryCloseTopModal();
        GamepadSupport.SwallowBackUntil = Time.frameCount;
        return true;
    }

    private sealed class Driver : MonoBehaviour
    {
        private void Update()
        {
            // The host is given back once the window it held has closed.
            if (OverviewUi.ModalParent == transform && LogWindow.Current == null) OverviewUi.ModalParent = null;
            if (Back()) return;
            if (!Plugin.LogHotkeyEnabled.Value || !Input.GetKeyDown(Plugin.LogHotkeyKey.Value)
                || TypingGuard.Active || TypingGuard.FieldFocusedNow()
                || !Tap.Press(Time.unscaledTime, Plugin.LogHotkeyInterval.Value)) return;
            if (LogWindow.Current != null) { OverviewUi.CloseModal(); return; }
            // Inside the overview the window uses its repository and mod list.
            var page = OverviewUi.ModalParent != null ? OverviewUi.ModalParent.GetComponent<OverviewPage>() : null;
            if (page != null && page.Repository != null) { LogWindow.Open(page.Repository, page.Mods); return; }
            if (OverviewUi.ModalParent == null) OverviewUi.ModalParent = transform;
            var repo = new OverviewRepository(null);
            LogWindow.Open(repo, Mods(repo));
            // As on the overview page, the typing state is kept each frame, so a Back that ended the typing is known.
            LogWindow.Current?.gameObject.AddComponent<TypingGuard.Driver>();
        }

        private static IReadOnlyList<OverviewMod> Mods(OverviewRepository repo)
        {
            try { return new OverviewCatalogue().Scan(repo); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[日志快捷键] 读取模组清单失败：" + ex.Message);
                return Array.Empty<OverviewMod>();
            }
        }
    }
}
