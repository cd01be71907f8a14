/*
 * Limits row building per frame: the first take in each frame always succeeds, and later ones fail
 * once maxSteps takes have been made or 2 ms have passed since that first take. With the default
 * of two, a third call in the same frame fails, while an immediate take always succeeds but still
 * counts.
 */
using System.Diagnostics;

namespace ModConfigEnhance.Overview
{
    internal sealed class RowBuildBudget
    {
        private readonly long _frequency;
        private readonly int _maxSteps;
        private int _count;
        private long _started;
        private int _frame = -1;

        internal RowBuildBudget(long frequency = 0, int maxSteps = 2)
        {
            // Ticks per second; a zero or negative value falls back to the Stopwatch frequency.
            _frequency = frequency > 0 ? frequency : Stopwatch.Frequency;
            _maxSteps = maxSteps;
        }

        internal bool TryTake(int frame, long now, bool immediate = false)
        {
            if (_frame != frame)
            {
                _frame = frame;
                _count = 0;
                _started = now;
            }
            if (!immediate && _count > 0 &&
                (_count >= _maxSteps || (now - _started) * 1000.0 / _frequency >= 2.0))
                return false;
            _count++;
            return true;
        }
    }
}
