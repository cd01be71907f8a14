using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModConfigEnhance;

/// <summary>
/// While the player types into one of the overview's text fields, keys read through the legacy
/// Input API (other mods' hotkeys, the game's B/Enter) read as not pressed, so typing a letter
/// never fires a hotkey. Combos and the log key check <see cref="FieldFocusedNow"/> themselves.
/// </summary>
internal static class TypingGuard
{
    /// <summary>Set each frame by <see cref="Driver"/> on the overview page; cleared when it closes.</summary>
    internal static bool Active;

    private static bool _applied;

    internal static void TryApply(Harmony harmony)
    {
        if (_applied) return;
        _applied = true;
        foreach (var name in new[] { "GetKey", "GetKeyDown", "GetKeyUp" })
        {
            try
            {
                var method = AccessTools.Method(typeof(Input), name, new[] { typeof(KeyCode) });
                if (method != null) harmony.Patch(method, postfix: new HarmonyMethod(typeof(TypingGuard), nameof(Quiet)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[输入保护] Input." + name + " 挂不上：" + e.Message); }
        }
    }

    private static void Quiet(ref bool __result)
    {
        if (__result && Active) __result = false;
    }

    /// <summary>True while the selected object is a text field that is being edited.</summary>
    internal static bool FieldFocusedNow()
    {
        var es = EventSystem.current;
        var selected = es != null ? es.currentSelectedGameObject : null;
        var field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
        return field != null && field.isFocused;
    }

    /// <summary>Keeps <see cref="Active"/> in step with the focus while its page is open.</summary>
    internal sealed class Driver : MonoBehaviour
    {
        private void Update() => Active = FieldFocusedNow();

        private void OnDisable() => Active = false;
    }
}
