/*
 * Detects a double press: Press reports true when a second call falls within the clamped interval
 * of the first, then forgets both.
 */
using System;

namespace ModConfigEnhance;

/// <summary>Recognises two presses of a hotkey within a short interval.</summary>
internal sealed class LogHotkeyTap
{
    internal const float DefaultInterval = 0.35f;
    internal const float MinInterval = 0.15f;
    internal const float MaxInterval = 1f;

    private double _first = double.NegativeInfinity;

    internal bool Press(double now, float interval)
    {
        double limit = ClampInterval(interval);
        // With 0.35, presses at 10.0 and 10.3 give true, while 10.0 then 10.5 gives false and 10.5
        // starts a new pair; a time earlier than the stored one also starts afresh.
        if (now >= _first && now - _first <= limit)
        {
            _first = double.NegativeInfinity;
            return true;
        }
        _first = now;
        return false;
    }

    internal void Reset() => _first = double.NegativeInfinity;

    internal static float ClampInterval(float value)
    {
        // Non-finite input falls back to 0.35; anything else is held to 0.15..1, so 5 becomes 1.
        if (float.IsNaN(value) || float.IsInfinity(value)) return DefaultInterval;
        return Math.Min(MaxInterval, Math.Max(MinInterval, value));
    }
}
