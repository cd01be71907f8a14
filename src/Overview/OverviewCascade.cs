/*
 * Fades the rows of a scroll view in by waves. Play stores the scroll rect, a row provider and an
 * optional header and layout callback, then starts a coroutine, or OnEnable starts it later. The
 * coroutine calls Prepare, which hides each eligible row's CanvasGroup and queues it by wave,
 * outward from the first row that overlaps the viewport. Update starts one wave per tick, plays
 * the cell fade-in sound for each row it starts, and lerps each row's alpha back to its saved
 * value. RegisterBuiltRow appends rows built later as new waves, BeforeRebuild and
 * CompleteAppearance schedule a non-animated refresh, PauseForExit freezes Update, and Finish
 * clears all state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PEAKLib.UI.Elements;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

/// <summary>
/// Overview 单轮出现：自首个可见行起上下分波淡入，每波播放元素声音。
/// </summary>
internal sealed class OverviewCascade : MonoBehaviour
{
    /// <summary>
    /// Starting value of _speed. Waves start every Interval / _speed seconds of unscaled time: 0.05
    /// / 2.5 = 0.02 s.
    /// </summary>
    private const float AppearanceSpeed = 2.5f;
    private const float Interval = 0.05f;
    /// <summary>
    /// The per-frame lerp factor is unscaledDeltaTime * 10 * _speed. At 60 fps and speed 2.5 that
    /// is about 0.0167 * 25 ≈ 0.42, so each frame closes about 42% of the remaining gap.
    /// </summary>
    private const float LerpSpeed = 10f;
    /// <summary>
    /// Entries that are still hidden or fading. List order matters, because Update starts waves by
    /// scanning this list and stops at the first entry whose wave differs.
    /// </summary>
    private readonly List<Entry> _rows = [];
    /// <summary>
    /// Rows known to the current sequence. Queue orders waves by index in this list, and
    /// RegisterBuiltRow checks it so a row is never registered twice.
    /// </summary>
    private readonly List<Row> _targets = [];
    /// <summary>
    /// Reused as the GetWorldCorners buffer, so Bounds does not allocate on each call.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];
    private Entry _header;
    private ScrollRect _scroll;
    private RectTransform _headerRect;
    private Func<IEnumerable<Row>> _getRows;
    private Action _layout;
    private Coroutine _run;
    private SFX_Instance _sfx;
    /// <summary>
    /// Set from Play until the coroutine's second frame or CompleteAppearance. Update does nothing
    /// while it is set.
    /// </summary>
    private bool _preparing;
    private bool _closing;
    private bool _refreshPending;
    private float _nextStartTime;
    /// <summary>
    /// Wave index for the next late-registered row. After Queue it equals the target count, so late
    /// rows come after every initial wave.
    /// </summary>
    private int _appendWave;
    private float _speed = AppearanceSpeed;
    private GameObject _selection;

    internal bool HasSequence => _scroll != null;

    internal void Resume()
    {
        _closing = false;
        // Restarts preparation only if it was interrupted, for example by PauseForExit, and no
        // coroutine is running.
        if (_preparing && _run == null && isActiveAndEnabled)
            _run = StartCoroutine(Run());
    }

    /// <summary>
    /// Stays true until preparation ends, any pending refresh is applied, every queued row is
    /// removed and the header has finished fading.
    /// </summary>
    internal bool IsAnimating => _preparing || _refreshPending || _rows.Count > 0 || _header is { Done: false };

    internal void Play(ScrollRect scroll, Func<IEnumerable<Row>> rows, RectTransform header = null, Action layout = null)
    {
        // Restores every row of any earlier sequence first, so none of them is left at alpha 0.
        Finish();
        _scroll = scroll;
        _getRows = rows;
        _headerRect = header;
        _layout = layout;
        _speed = AppearanceSpeed;

        _preparing = true;
        _appendWave = 0;
        // If the component is inactive, OnEnable starts the coroutine later because _preparing
        // stays set.
        if (isActiveAndEnabled)
            _run = StartCoroutine(Run());
    }

    internal void RegisterBuiltRow(RectTransform row)
    {
        // 选中项会在首帧构建时立刻渲染；若此时未注册，它会持续占据初始 alpha=1。
        if (_closing || _scroll == null ||
            _rows.Exists(e => e.Row.Target == row) ||
            _targets.Exists(e => e.Target == row))
            return;

        // The row goes into _targets even when Hide refuses it, so it is never registered again.
        // With 5 initial targets, the first late row gets wave 5 and the next gets wave 6.
        _targets.Add(new Row(row));
        Enqueue(new Row(row), _appendWave++);
    }

    /// <summary>重建前还原所有行；若序列已在运行，则交给稳态刷新。</summary>
    internal bool BeforeRebuild()
    {
        // While closing, Finish drops _scroll, so the refresh below is not scheduled.
        if (_closing) Finish();
        ResetRows();
        ClearTargets();
        // A refresh is scheduled only after preparation has ended. During preparation the
        // coroutine's Prepare collects the rows instead.
        if (!_preparing && _scroll != null && _getRows != null)
            _refreshPending = true;
        return true;
    }

    internal void CompleteAppearance()
    {
        if (_closing) return;
        if (_run != null)
        {
            StopCoroutine(_run);
            _run = null;
        }

        // Shows every queued row at once at its saved alpha. If preparation had not finished,
        // Update then rebuilds the targets without animation.
        ResetRows();
        if (_preparing && _scroll != null && _getRows != null)
            _refreshPending = true;
        _preparing = false;
    }

    internal void PauseForExit()
    {
        if (_run != null)
        {
            StopCoroutine(_run);
            _run = null;
        }
        // Update and RegisterBuiltRow ignore work while closing. Rows keep their current alpha
        // until Resume or Finish.
        _closing = true;
    }

    internal void Finish()
    {
        if (_run != null)
        {
            StopCoroutine(_run);
            _run = null;
        }

        ResetRows();
        ClearTargets();
        _preparing = false;
        _closing = false;
        _refreshPending = false;
        _getRows = null;
        _layout = null;
        _scroll = null;
        _headerRect = null;
        _selection = null;
    }

    private void OnEnable()
    {
        if (!_closing && _preparing && _scroll != null) _run = StartCoroutine(Run());
    }

    private void OnDisable()
    {
        // _preparing is left as it is, so OnEnable can restart an interrupted preparation.
        if (_run != null)
        {
            StopCoroutine(_run);
            _run = null;
        }
    }

    private void OnDestroy() => Finish();

    private IEnumerator Run()
    {
        // Rows are hidden in this frame. _preparing is cleared one frame later, so fading begins
        // on the following Update.
        Prepare(true);
        yield return null;

        _preparing = false;
        if (_header != null) _header.Started = true;
        // The header is not part of the waves. When no row was queued, its start still plays the
        // sound once.
        if (_rows.Count == 0 && _header != null) PlaySound();
        _run = null;
    }

    private void Prepare(bool animate)
    {
        ResetRows();
        ClearTargets();
        // Layout runs before the rows are read, so Visible measures current positions.
        _layout?.Invoke();
        if (_scroll == null || _scroll.viewport == null || _getRows == null)
            return;

        HashSet<RectTransform> added = [];
        foreach (Row row in _getRows())
        {
            // Skips null, inactive and repeated targets. The added set keeps the first occurrence
            // of each target.
            if (row.Target == null || row.Bounds == null ||
                !row.Target.gameObject.activeInHierarchy ||
                !added.Add(row.Target))
                continue;
            _targets.Add(row);
        }

        if (animate)
        {
            Queue();
            // 选中行在首帧必须可见；启动后只把“隐藏后新生成”的行纳入自上而下队列。
            _appendWave = _targets.Count;
        }

        if (animate && _headerRect != null && _headerRect.gameObject.activeInHierarchy)
            _header = Hide(new Row(_headerRect));

        _nextStartTime = Time.unscaledTime;
        _selection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
    }

    private void Queue()
    {
        // With 10 targets and index 3 first visible: wave 0 is row 3; waves 1–3 are 4/2, 5/1 and
        // 6/0; waves 4–6 are only 7, 8 and 9. If no target is visible, nothing is hidden.
        int center = -1;
        for (int i = 0; i < _targets.Count; i++)
        {
            if (!Visible(_targets[i].Bounds)) continue;
            center = i;
            break;
        }
        if (center < 0) return;

        Enqueue(_targets[center], 0);
        for (int wave = 1; center - wave >= 0 || center + wave < _targets.Count; wave++)
        {
            // Within each wave, the row below is added before the row above, so it starts first in
            // list order.
            if (center + wave < _targets.Count) Enqueue(_targets[center + wave], wave);
            if (center - wave >= 0) Enqueue(_targets[center - wave], wave);
        }
    }

    private void Enqueue(Row row, int wave)
    {
        Entry entry = Hide(row);
        if (entry == null) return;
        entry.Wave = wave;
        _rows.Add(entry);
    }

    private Entry Hide(Row row)
    {
        // 输入框/开关的惰性构建会重置其 UI alpha；临时从原点淡入会看起来像白边或残留框。
        // 这些控件首次可见时直接出现，避免其自身构建把动画 alpha 打回 1。
        if (row.Target.GetComponentInChildren<Selectable>(true) != null)
            return null;

        CanvasGroup group = row.Target.GetComponent<CanvasGroup>() ?? row.Target.gameObject.AddComponent<CanvasGroup>();
        // Rows that are already transparent are not tracked, since fading toward a saved alpha of
        // 0 would do nothing.
        if (group.alpha <= 0)
            return null;

        var entry = new Entry
        {
            Row = row,
            Group = group,
            Alpha = group.alpha,
            Interactable = group.interactable,
            BlocksRaycasts = group.blocksRaycasts
        };

        group.alpha = 0;
        // interactable is saved but left unchanged here; only blocksRaycasts is turned off while
        // the row is hidden.
        group.blocksRaycasts = false;
        return entry;
    }

    private bool Visible(RectTransform rect)
    {
        if (_scroll == null || _scroll.viewport == null || rect == null || !rect.gameObject.activeInHierarchy)
            return false;

        Rect bounds = Bounds(rect);
        // A rect with zero width or height counts as not visible. The bounds and viewport.rect are
        // both in viewport-local space.
        return bounds.width > 0 && bounds.height > 0 && bounds.Overlaps(_scroll.viewport.rect);
    }

    /// <summary>
    /// Axis-aligned box around the four world corners, mapped into viewport-local space, so
    /// rotation and scale on the way are taken into account.
    /// </summary>
    private Rect Bounds(RectTransform rect)
    {
        rect.GetWorldCorners(_corners);
        float minX = float.PositiveInfinity, minY = float.PositiveInfinity;
        float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
        for (int i = 0; i < _corners.Length; i++)
        {
            Vector3 local = _scroll.viewport.InverseTransformPoint(_corners[i]);
            minX = Mathf.Min(minX, local.x);
            maxX = Mathf.Max(maxX, local.x);
            minY = Mathf.Min(minY, local.y);
            maxY = Mathf.Max(maxY, local.y);
        }

        return Rect.MinMaxRect(minX, minY, maxX, maxY);
    }

    private void Update()
    {
        if (_closing || _preparing || _scroll == null) return;
        if (_refreshPending)
        {
            // Rebuilds _targets without hiding anything. Prepare also restores and clears every
            // queued row and the header.
            Prepare(false);
            _refreshPending = false;
        }
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != _selection)
            _selection = EventSystem.current.currentSelectedGameObject;
        if (_header != null) Fade(_header);

        // 加载瞬间背景框、标题、不同字体字符可先绘出；未开始的条目保持 0，避免突然显示一块空壳。
        if (Time.unscaledTime >= _nextStartTime)
        {
            // With queued waves [0,1,1,2], the first tick starts wave 0 and stops at wave 1; the
            // next tick starts both wave-1 rows.
            int waveToStart = -1;
            foreach (Entry entry in _rows)
            {
                // 一次只展开下一圈。
                if (entry.Started || entry.Done)
                    continue;
                if (waveToStart < 0)
                    waveToStart = entry.Wave;
                else if (entry.Wave != waveToStart)
                    break;
                entry.Started = true;
                PlaySound();
            }
            // The timer moves forward only when a wave actually started.
            if (waveToStart >= 0)
                _nextStartTime = Time.unscaledTime + Interval / _speed;
        }

        // Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = _rows.Count - 1; i >= 0; i--)
        {
            Entry entry = _rows[i];
            if (entry.Group == null || entry.Row.Target == null || !entry.Row.Target.gameObject.activeInHierarchy)
            {
                // 行被复用、隐藏或销毁时直接还原并结束其淡入。
                Restore(entry);
            }
            Fade(entry);
            if (entry.Done) _rows.RemoveAt(i);
        }
    }

    private void Fade(Entry entry)
    {
        if (entry.Done || !entry.Started) return;
        if (entry.Group == null)
        {
            entry.Done = true;
            return;
        }

        entry.Group.alpha = Mathf.Lerp(entry.Group.alpha, entry.Alpha, Time.unscaledDeltaTime * LerpSpeed * _speed);
        // Lerp only approaches the target, so at 99.5% the alpha snaps to the exact saved value.
        // For a saved alpha of 1, this happens at 0.995.
        if (entry.Group.alpha >= entry.Alpha * 0.995f)
            Restore(entry);
    }

    private static void Restore(Entry entry)
    {
        if (entry.Group != null)
        {
            entry.Group.alpha = entry.Alpha;
            entry.Group.interactable = entry.Interactable;
            entry.Group.blocksRaycasts = entry.BlocksRaycasts;
        }
        entry.Done = true;
    }

    private void ResetRows()
    {
        // Puts every hidden or fading row back to its saved alpha, interactable and raycast state.
        if (_header != null) Restore(_header);
        foreach (Entry entry in _rows)
            Restore(entry);
        _header = null;
        _rows.Clear();
    }

    private void ClearTargets() => _targets.Clear();

    /// <summary>局部加载后的兼容音效；不承载布局/刷新职责。</summary>
    internal void PlayLoadedRowSound() => PlaySound();

    private void PlaySound()
    {
        // The sound comes from the settings cell prefab's fadeInSFX and is cached once found. If
        // nothing is found, the lookup is tried again on the next call.
        if (_sfx == null)
        {
            GameObject prefab = Templates.SettingsCellPrefab;
            _sfx = prefab != null ? prefab.GetComponent<SettingsUICell>()?.fadeInSFX : null;
        }

        if (_sfx != null) _sfx.Play(default);
    }

    internal readonly struct Row
    {
        internal readonly RectTransform Target;
        internal readonly RectTransform Bounds;

        /// <summary>
        /// When no bounds rect is given, the target itself is used for visibility.
        /// </summary>
        internal Row(RectTransform target, RectTransform bounds = null)
        {
            Target = target;
            Bounds = bounds ?? target;
        }
    }

    /// <summary>
    /// Holds a row's original alpha, interactable and raycast settings for Restore, its wave for
    /// ordering, and its fade progress.
    /// </summary>
    private sealed class Entry
    {
        internal Row Row;
        internal CanvasGroup Group;
        internal float Alpha;
        internal int Wave;
        internal bool Interactable;
        internal bool BlocksRaycasts;
        internal bool Started;
        internal bool Done;
    }
}
