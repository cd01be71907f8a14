/*
 * Small Unity components forward event-system callbacks (move, select, pointer clicks, hover) to
 * delegate fields that the overview screen assigns, and each handler does nothing while its
 * delegate is null. OverviewHotkeyJumpFlash briefly tints an Image and then removes itself, and
 * OverviewListPump spreads queued work across frames before running a per-frame Tick.
 * OverviewLanguageBridge is the overview's route into Loc: it resolves mod names, authors and
 * descriptions through the selected language group or external translations. It also switches the
 * language setting and writes user-entered translations back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.UI;

namespace ModConfigEnhance.Overview;

internal sealed class HotkeyGridMove : MonoBehaviour, IMoveHandler
{
    /// <summary>
    /// Returns true when it handled the direction, and only then is the event marked used, so a
    /// direction the grid ignores is left unused.
    /// </summary>
    internal Func<MoveDirection, bool> Move;

    public void OnMove(AxisEventData data)
    {
        if (Move != null && Move(data.moveDir)) data.Use();
    }
}
internal sealed class ScrollFollow : MonoBehaviour, ISelectHandler
{
    internal Action Selected;
    public void OnSelect(BaseEventData data) => Selected?.Invoke();
}

internal sealed class OverviewHotkeyFocus : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    internal Action Selected, Deselected;
    public void OnSelect(BaseEventData data) => Selected?.Invoke();
    public void OnDeselect(BaseEventData data) => Deselected?.Invoke();
}

internal sealed class OverviewHotkeyJumpFlash : MonoBehaviour
{
    private Image _image;
    private Color _original;
    private float _until;

    /// <summary>
    /// The colour is captured only when no flash is running, so a repeated Begin during a flash
    /// keeps the true original instead of the highlight; each call restarts the 1.2 second window.
    /// </summary>
    internal void Begin(Image image)
    {
        if (_image == null) _original = image.color;
        _image = image;
        _until = Time.unscaledTime + 1.2f;
        image.color = ModConfigLook.Surface(new Color(0.15f, 0.31f, 0.38f, 0.85f));
    }

    /// <summary>
    /// Unscaled time keeps the flash length independent of timeScale; once the window ends the
    /// colour is restored and the component destroys itself, so the next Begin needs a fresh
    /// component.
    /// </summary>
    private void Update()
    {
        if (_image == null || Time.unscaledTime < _until) return;
        _image.color = _original;
        Destroy(this);
    }
}

internal sealed class OverviewHotkeyTextAction : MonoBehaviour,
    IPointerClickHandler
{
    internal Action DoubleClicked, ContextRequested;

    /// <summary>
    /// A right click always requests the context action, even on a double click; any other button
    /// fires DoubleClicked only from the second click on.
    /// </summary>
    public void OnPointerClick(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Right)
            ContextRequested?.Invoke();
        else if (data.clickCount >= 2) DoubleClicked?.Invoke();
    }

    /// <summary>
    /// The gamepad north button opens the context action for the selected object, except while a
    /// combo is being recorded or the gamepad lock is active.
    /// </summary>
    private void Update()
    {
        if (OverviewHotkeyView.ComboRecordingActive || GamepadLock.Active) return;
        if (EventSystem.current?.currentSelectedGameObject == gameObject
            && Gamepad.current?.buttonNorth.wasPressedThisFrame == true)
            ContextRequested?.Invoke();
    }
}

internal sealed class OverviewListPump : MonoBehaviour
{
    /// <summary>
    /// A concurrent queue lets Enqueue be called from any thread while the actions themselves run
    /// in Update.
    /// </summary>
    private readonly ConcurrentQueue<Action> _queue = new();

    internal Action Tick;
    internal void Enqueue(Action action) => _queue.Enqueue(action);

    /// <summary>
    /// Actions are drained while under about 4 ms, checked before each dequeue, so one slow action
    /// can overrun; what is left waits for the next frame. A failing action is logged as a warning
    /// and the rest still run.
    /// </summary>
    private void Update()
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 4 && _queue.TryDequeue(out Action action))
            try { action(); }
            catch (Exception e) { Plugin.Log.LogWarning("[概览] 列表更新失败：" + e.Message); }
        try { Tick?.Invoke(); }
        catch (Exception e)
        {
            // Tick runs every frame, so a persistent failure is logged only once per component to
            // avoid flooding the log.
            if (!TickWarned)
            {
                TickWarned = true;
                Plugin.Log.LogError("[概览] 快捷键页每帧更新失败：" + e);
            }
        }
    }

    private bool TickWarned;
}

internal sealed class OverviewTextClick : MonoBehaviour, IPointerClickHandler
{
    internal Action<PointerEventData> Clicked;
    public void OnPointerClick(PointerEventData data) => Clicked?.Invoke(data);
}
internal sealed class OverviewHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal Action Enter, Exit;
    public void OnPointerEnter(PointerEventData data) => Enter?.Invoke();
    public void OnPointerExit(PointerEventData data) => Exit?.Invoke();
}

internal static class OverviewLanguageBridge
{
    internal static int Revision => Loc.TranslationRevision;
    internal static string Selection => Plugin.LanguageFile.Value ?? "";
    internal static List<Loc.LanguageFile> LanguageOptions => Loc.Scan();
    /// <summary>
    /// An empty selection means following the game language; otherwise the group's display name is
    /// used, falling back to the raw selection.
    /// </summary>
    internal static string CurrentDisplayName => Selection.Length == 0
        ? Loc.Get("LANG_FOLLOW") : Loc.SelectedLanguageGroup?.DisplayOrStem ?? Selection;
    /// <summary>
    /// The setting is written before Apply runs; if Apply fails the previous value is restored,
    /// editing translations are invalidated and Apply's message becomes the error.
    /// </summary>
    internal static bool Select(string selection, out string error)
    {
        string previous = Selection;
        error = "";
        Plugin.LanguageFile.Value = selection ?? "";
        Loc.ApplyResult result = Loc.Apply(selection ?? "", false, true);
        if (result.Success) return true;
        Plugin.LanguageFile.Value = previous;
        Loc.InvalidateEditingTranslations();
        error = result.Message;
        return false;
    }

    internal static string GetDisplayName(OverviewMod mod)
    {
        // This one GUID always gets a fixed English name and skips translation.
        if (string.Equals(mod.Guid, "com.ixlavik.modconfigenhance",
                StringComparison.OrdinalIgnoreCase))
            return "ModConfig Enhance";
        string raw = string.IsNullOrEmpty(mod.RawName) ? mod.Name : mod.RawName;
        string setting = string.IsNullOrEmpty(mod.SettingDisplayName)
            ? Plugin.FixNaming(raw) : mod.SettingDisplayName;
        return GetName(raw, setting);
    }
    internal static string DisplayNameWithOriginal(OverviewMod mod)
    {
        // Angle brackets become fullwidth ones so names cannot open rich-text tags; the original
        // is appended small and grey only when ModNameLayout.Equivalent finds it differs from the
        // translation.
        string Safe(string text) => text.Replace("<", "＜").Replace(">", "＞");
        string translated = GetDisplayName(mod);
        string original = string.IsNullOrWhiteSpace(mod.RawName) ? mod.Name : mod.RawName;
        return Safe(translated) + (ModNameLayout.Equivalent(translated, original)
            ? "" : " <size=70%><color=#777E78>（" + Safe(original) + "）</color></size>");
    }
    /// <summary>
    /// In original mode the setting name is returned as is; otherwise the group is searched by
    /// trimmed setting name, then trimmed raw name, skipping blank values, before falling back to
    /// external translation.
    /// </summary>
    internal static string GetName(string rawName, string settingName)
    {
        if (Loc.ShowingOriginal) return settingName;
        Dictionary<string, string> dictionary = Loc.SelectedLanguageGroup?.Entries;
        if (dictionary != null)
        {
            if (dictionary.TryGetValue(settingName.Trim(), out string translation)
                && !string.IsNullOrWhiteSpace(translation)) return translation;
            if (dictionary.TryGetValue(rawName.Trim(), out translation)
                && !string.IsNullOrWhiteSpace(translation)) return translation;
        }
        return Loc.TranslateExternal(settingName);
    }
    /// <summary>The author as a plain label: brackets cannot open rich-text tags; none reads "—".</summary>
    internal static string GetAuthor(OverviewMod mod) => string.IsNullOrWhiteSpace(mod.Author) ? "—"
        : mod.Author.Trim().Replace("<", "＜").Replace(">", "＞");
    internal static string GetDescription(OverviewMod mod) => GetDescription(mod.Guid,
        string.IsNullOrEmpty(mod.RawDescription) ? mod.Description : mod.RawDescription);
    private static string DescriptionKey(string guid) => "ModConfigEnhance.Description." + guid;
    /// <summary>
    /// Existing description text goes through external translation; only an empty one uses a
    /// per-GUID key, e.g. guid a.b looks up ModConfigEnhance.Description.a.b, and a value equal to
    /// the key counts as missing.
    /// </summary>
    internal static string GetDescription(string guid, string original)
    {
        if (!string.IsNullOrWhiteSpace(original)) return Translate(original);
        string key = DescriptionKey(guid);
        if (!string.IsNullOrWhiteSpace(guid) && !Loc.ShowingOriginal
            && Loc.SelectedLanguageGroup?.Entries.TryGetValue(key, out string translation) == true
            && !string.IsNullOrEmpty(translation) && translation != key) return translation;
        return "";
    }
    /// <summary>
    /// The first loaded plugin whose fixed-up name matches is used, so its raw name can also be
    /// looked up.
    /// </summary>
    internal static string GetSettingName(string settingName)
    {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            if (Plugin.FixNaming(info.Metadata.Name) == settingName)
                return GetName(info.Metadata.Name, settingName);
        return Translate(settingName);
    }
    internal static string Translate(string original) => Loc.TranslateExternal(original);
    /// <summary>
    /// The same value is stored under both raw and setting name, matching both lookups in GetName.
    /// </summary>
    internal static bool SetName(OverviewMod mod, string value, out string error)
    {
        string raw = string.IsNullOrEmpty(mod.RawName) ? mod.Name : mod.RawName;
        string setting = string.IsNullOrEmpty(mod.SettingDisplayName)
            ? Plugin.FixNaming(raw) : mod.SettingDisplayName;
        return Loc.WriteExternalTranslations(new[] { raw, setting }, value, out error);
    }
    /// <summary>
    /// With no original description the value is stored under the GUID key that GetDescription
    /// falls back to, which requires a non-blank GUID.
    /// </summary>
    internal static bool SetDescription(OverviewMod mod, string value, out string error)
    {
        string original = string.IsNullOrEmpty(mod.RawDescription) ? mod.Description : mod.RawDescription;
        if (string.IsNullOrWhiteSpace(original))
        {
            if (string.IsNullOrWhiteSpace(mod.Guid))
            {
                error = Loc.T("The mod identity is unavailable.",
                    "无法确认该模组身份。",
                    "無法確認該模組身分。");
                return false;
            }
            return Loc.WriteExternalTranslations(new[] { DescriptionKey(mod.Guid) },
                value, out error);
        }
        return Loc.WriteExternalTranslations(new[] { original }, value, out error);
    }
}
