/*
 * A single hidden, scene-persistent component runs the refresh callbacks of registered UI owners
 * in LateUpdate, within a per-frame budget. Owners in Checks are rechecked every 0.2 s or when
 * PendingInvalidated is set. Owners in EventChecks are rechecked when dark mode or the translation
 * revision changes, or every 2 s. Mark puts an owner in the urgent queue, which is served before
 * the current round. Each pending refresh runs at most once, and only while its owner is active
 * and enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ModConfigEnhance.Overview;

internal sealed class OverviewMaintenance : MonoBehaviour {
    /// <summary>
    /// Owners whose refresh is queued again by the 0.2 s timer or by an invalidation.
    /// </summary>
    private static readonly Dictionary<MonoBehaviour, Action> Checks = new();
    /// <summary>
    /// Refreshes waiting to run. An entry is removed when it is taken, so marking an owner again
    /// before then only replaces its callback.
    /// </summary>
    private static readonly Dictionary<MonoBehaviour, Action> Dirty = new();
    private static readonly Dictionary<MonoBehaviour, Action> EventChecks = new();
    private static OverviewMaintenance _instance;
    private float _eventNext;
    private bool _dark;
    private int _language = -1;
    private float _next;
    /// <summary>
    /// Snapshot of the Dirty keys, worked through by _roundCursor across frames. _roundSet keeps
    /// each owner in it once.
    /// </summary>
    private readonly List<MonoBehaviour> _round = new();
    private int _roundCursor;
    private readonly HashSet<MonoBehaviour> _roundSet = new();
    private readonly List<MonoBehaviour> _urgent = new();
    private int _urgentCursor;
    private readonly HashSet<MonoBehaviour> _urgentSet = new();
    private readonly RowBuildBudget _sweepBudget = new(0L, 64);
    /// <summary>
    /// Read and cleared only by a LateUpdate that gets past the activity check, so it stays set
    /// while no owner is active.
    /// </summary>
    internal static bool PendingInvalidated;

    private static void Ensure() {
        if (_instance != null) {
            return;
        }
        // Created on first use. DontDestroyOnLoad keeps it alive across scene loads.
        var host = new GameObject("MCE display maintenance");
        DontDestroyOnLoad(host);
        _instance = host.AddComponent<OverviewMaintenance>();
    }

    internal static void Register(MonoBehaviour owner, Action refresh) {
        Ensure();
        Checks[owner] = refresh;
        // Marking right away means the first refresh does not wait for a timer.
        Mark(owner, refresh);
    }

    internal static void RegisterEvent(MonoBehaviour owner, Action refresh) {
        Ensure();
        EventChecks[owner] = refresh;
        Mark(owner, refresh);
    }

    internal static void Mark(MonoBehaviour owner, Action refresh) {
        Ensure();
        Dirty[owner] = refresh;
        Enqueue(owner);
    }

    /// <summary>
    /// Entries left in the urgent list or the round are skipped later, because their Dirty lookup
    /// fails.
    /// </summary>
    internal static void Remove(MonoBehaviour owner) {
        Checks.Remove(owner);
        EventChecks.Remove(owner);
        Dirty.Remove(owner);
        _instance?._urgentSet.Remove(owner);
    }

    private static void Enqueue(MonoBehaviour owner) {
        if (_instance == null || !_instance._urgentSet.Add(owner)) {
            return;
        }
        // One row gets one place in the urgent queue even if it is marked many
        // times.
        _instance._urgent.Add(owner);
    }

    private void LateUpdate() {
        var active = false;
        // Unity's overloaded null check also treats destroyed objects as null. The whole update is
        // skipped when no owner in any table is active.
        foreach (var owner in Checks.Keys) {
            if (owner != null && owner.isActiveAndEnabled) {
                active = true;
                break;
            }
        }
        if (!active) foreach (var owner in EventChecks.Keys) {
                if (owner != null && owner.isActiveAndEnabled) {
                    active = true;
                    break;
                }
            }
        if (!active) foreach (var owner in Dirty.Keys) {
                if (owner != null && owner.isActiveAndEnabled) {
                    active = true;
                    break;
                }
            }
        if (!active) {
            return;
        }

        var dark = ModConfigLook.IsDark;
        var language = Loc.TranslationRevision;
        // Unscaled time keeps both timers running while game time is paused or slowed.
        var periodic = Time.unscaledTime >= _next;
        // A dark-mode or language change triggers the event recheck in the same frame instead of
        // waiting up to 2 s.
        var eventCheck = dark != _dark || language != _language || Time.unscaledTime >= _eventNext;
        var invalidate = PendingInvalidated;
        PendingInvalidated = false;
        if (periodic) {
            _next = Time.unscaledTime + 0.2f;
        }
        if (eventCheck) {
            _dark = dark;
            _language = language;
            _eventNext = Time.unscaledTime + 2f;
        }
        // Finish the round already started before building a new one.
        if (_roundCursor >= _round.Count) {
            var recheckAll = periodic || invalidate;
            if (recheckAll) foreach (var pair in Checks) {
                    Dirty[pair.Key] = pair.Value;
                }
            if (eventCheck) foreach (var pair in EventChecks) {
                    Dirty[pair.Key] = pair.Value;
                }
            // A new round is built only when something requested one. It includes every Dirty
            // owner, including owners also queued as urgent.
            if (recheckAll || eventCheck || _urgent.Count > 0) {
                _round.Clear();
                _roundSet.Clear();
                _roundCursor = 0;
                foreach (var owner in Dirty.Keys) {
                    AddToRound(owner);
                }
            }
        }

        // Urgent owners come first. Round entries are handled only once the urgent list is
        // drained.
        while (_urgentCursor < _urgent.Count || _roundCursor < _round.Count) {
            if (_urgentCursor >= _urgent.Count && !Dirty.ContainsKey(_round[_roundCursor])) {
                // Rows already refreshed since the round was built cost no budget.
                _roundCursor++;
                continue;
            }
            // When the budget refuses, work stops for this frame and resumes next frame from both
            // cursors.
            if (!_sweepBudget.TryTake(Time.frameCount, Stopwatch.GetTimestamp(), false)) {
                break;
            }
            MonoBehaviour owner;
            if (_urgentCursor < _urgent.Count) {
                owner = _urgent[_urgentCursor++];
                _urgentSet.Remove(owner);
                // The list is reset once fully consumed so it does not grow without bound.
                if (_urgentCursor >= _urgent.Count) {
                    _urgent.Clear();
                    _urgentCursor = 0;
                }
            }
            else {
                owner = _round[_roundCursor++];
            }
            if (!Dirty.Remove(owner, out var refresh)) {
                continue;
            }
            // The owner has been destroyed, so its registrations are dropped. Its Dirty entry is
            // already gone.
            if (owner == null) {
                Checks.Remove(owner);
                EventChecks.Remove(owner);
                continue;
            }
            // The pending refresh of an inactive owner is dropped, not deferred. Owners registered
            // in Checks or EventChecks are queued again by the next recheck.
            if (owner.isActiveAndEnabled) {
                refresh();
            }
        }
    }

    private void AddToRound(MonoBehaviour owner) {
        // A plain reference check lets destroyed owners into the round, where the loop above
        // clears their registrations.
        if (owner is not null && _roundSet.Add(owner)) {
            _round.Add(owner);
        }
    }
}
