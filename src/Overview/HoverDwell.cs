namespace ModConfigEnhance.Overview
{
    // A hover can sweep across many rows in one gesture. Each of those rows
    // drawing its tooltip is noise, and rows under the pointer briefly once
    // it settles would draw a foreign panel too. A tooltip is held back
    // until the pointer has rested on the same target for a short while, so
    // a settled row gets its tooltip while a pass-through one does not.
    internal sealed class HoverDwell
    {
        internal const float Delay = 0.2f;

        private string _pending;
        private float _at;

        internal void Enter(string value, float now)
        {
            // Re-entering the same target does not restart its delay.
            if (_pending == value)
            {
                return;
            }
            _pending = value;
            // For example, entering at 1.0 means it can be taken from 1.2 on.
            _at = now + Delay;
        }

        internal void Cancel() { _pending = null; }

        // Take a target only once its delay has passed; until then it
        // stays pending.
        internal string Take(float now)
        {
            if (_pending == null || now < _at)
            {
                return null;
            }
            string value = _pending;
            // Taking is one-shot, so the same hover yields its target only once.
            _pending = null;
            return value;
        }
    }
}
