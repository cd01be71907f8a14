/*
 * Puts idle animated buttons to sleep by disabling their Animator once the clip for the Normal
 * state has played through, and wakes them whenever the button changes state. Install patches
 * Selectable.DoStateTransition with a prefix. Attach adds one gate component per animated Button
 * and records it in a static map keyed by that button, which the prefix uses to find the gate.
 * Update polls until the same finished Normal clip passes three checks in a row, then saves the
 * animator's disable flags and turns it off. Wake, Restore and Detach undo this. Install must run
 * first, because Attach does nothing until the hook has succeeded.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

internal sealed class AnimatorRestGate : MonoBehaviour
{
    private static ConfigEntry<bool> _option;
    /// <summary>
    /// Maps each patched Selectable to its gate. Entries are removed in Detach and cleared in
    /// Shutdown.
    /// </summary>
    private static readonly Dictionary<Selectable, AnimatorRestGate> Gates = new();
    private static bool _hooked;
    private Animator _animator;
    private Selectable _button;
    private bool _sleeping;
    /// <summary>
    /// These hold the animator's disable flags as captured in Attach. They are written back
    /// whenever the animator wakes or is restored.
    /// </summary>
    private bool _originalKeep;
    private bool _originalWrite;
    private bool _installed;
    private int _state;
    private int _stable;
    /// <summary>
    /// The full-path hash of the state treated as Normal. Zero means it has not been learned yet.
    /// </summary>
    private int _normalHash;
    /// <summary>
    /// Once a non-zero state has been seen, the Normal hash is no longer learned. This stops a
    /// later clip from being recorded as Normal.
    /// </summary>
    private bool _observedNonNormal;
    private float _wakeAt;
    private float _nextCheck;

    internal static void Install(Harmony harmony, ConfigFile config)
    {
        _option = config.Bind("4. Mod overview", "Rest idle button animations", true,
            "Pause the manager's button animations once a non-looping Normal clip has finished. Original hover, click, selection and sounds are retained.");
        try
        {
            harmony.Patch(AccessTools.Method(typeof(Selectable), "DoStateTransition"),
                prefix: new HarmonyMethod(typeof(AnimatorRestGate), nameof(BeforeTransition)));
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("[按钮休眠] 保留原生动画：" + exception.Message);
            // If patching fails, _hooked stays false. Attach then adds no gates, and buttons keep
            // their native animation.
            return;
        }

        _hooked = true;
        _option.SettingChanged += OptionChanged;
    }

    internal static void Shutdown()
    {
        if (_option != null) _option.SettingChanged -= OptionChanged;
        foreach (var gate in Gates.Values)
            if (gate != null) gate.Restore();
        Gates.Clear();
        _hooked = false;
    }

    private static void OptionChanged(object sender, EventArgs e)
    {
        foreach (var gate in Gates.Values)
            if (gate != null) gate.Wake();
    }

    private static void BeforeTransition(Selectable __instance, int __0)
    {
        if (!Gates.TryGetValue(__instance, out var gate) || gate == null) return;
        // __0 is the first argument to DoStateTransition. A value of zero is treated as the Normal
        // state.
        if (__0 != 0) gate._observedNonNormal = true;
        gate._state = __0;
        gate.Wake();
    }

    internal static void Attach(Button button)
    {
        // A gate is added only to buttons that use animation transitions and have an enabled
        // Animator with a controller.
        if (!_hooked || button.transition != Selectable.Transition.Animation) return;
        var animator = button.GetComponent<Animator>();
        if (animator == null || !animator.enabled || animator.runtimeAnimatorController == null) return;
        var gate = button.gameObject.AddComponent<AnimatorRestGate>();
        gate._button = button;
        gate._animator = animator;
        gate._originalKeep = animator.keepAnimatorStateOnDisable;
        gate._originalWrite = animator.writeDefaultValuesOnDisable;
        gate._installed = true;
        Gates[button] = gate;
        // Starts the 0.2-second settle delay that Update waits out before judging the clip.
        gate._wakeAt = Time.unscaledTime;
    }

    private void Wake()
    {
        _stable = 0;
        _wakeAt = Time.unscaledTime;
        _nextCheck = 0;
        if (_sleeping && _animator != null)
        {
            _animator.enabled = true;
            _sleeping = false;
            _animator.keepAnimatorStateOnDisable = _originalKeep;
            _animator.writeDefaultValuesOnDisable = _originalWrite;
        }
        enabled = true;
    }

    private void Restore()
    {
        if (!_installed || _animator == null) return;
        if (_sleeping) _animator.enabled = true;
        _sleeping = false;
        _animator.keepAnimatorStateOnDisable = _originalKeep;
        _animator.writeDefaultValuesOnDisable = _originalWrite;
    }

    private void OnEnable()
    {
        _stable = 0;
        _wakeAt = Time.unscaledTime;
        _nextCheck = 0;
    }

    private void Update()
    {
        var animator = _animator;
        // _nextCheck throttles polling. A disabled option or a looping or stopped clip backs off
        // to one check every 2 seconds.
        if (_sleeping || Time.unscaledTime < _nextCheck) return;
        if (_option?.Value != true) { _nextCheck = Time.unscaledTime + 2; return; }
        // If any of these conditions holds, the stable count resets and the check repeats on the
        // next frame.
        if (!_installed || animator == null || !animator.enabled || !animator.isInitialized ||
            animator.layerCount != 1 || _state != 0 ||
            Time.unscaledTime - _wakeAt < 0.2f || animator.IsInTransition(0)) { _stable = 0; return; }
        var state = animator.GetCurrentAnimatorStateInfo(0);
        if (state.loop || state.speed <= 0 || animator.speed <= 0) { _stable = 0; _nextCheck = Time.unscaledTime + 2; return; }
        // A normalizedTime below 1 means the clip has not finished its first play.
        if (state.normalizedTime < 1) { _stable = 0; return; }
        if (_normalHash == 0 && !_observedNonNormal) _normalHash = state.fullPathHash;
        if (_normalHash == 0 || state.fullPathHash != _normalHash) { _stable = 0; return; }
        // Sleeping needs three passing checks in a row. At 60 fps that is about three frames after
        // the clip ends.
        if (++_stable < 3) return;
        // Keeping the animator state without writing defaults leaves the button in its final pose
        // while the animator is off.
        animator.keepAnimatorStateOnDisable = true;
        animator.writeDefaultValuesOnDisable = false;
        _sleeping = true;
        animator.enabled = false;
    }

    private void OnDisable() => Restore();

    internal static void DetachTree(Transform root)
    {
        foreach (var gate in root.GetComponentsInChildren<AnimatorRestGate>(true)) gate.Detach();
    }

    private void Detach()
    {
        Restore();
        if (_button != null) Gates.Remove(_button);
        _installed = false;
    }

    private void OnDestroy() => Detach();
}
