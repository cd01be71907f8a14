using System;

namespace ModConfigEnhance.Overview
{
    /// <summary>Separates UI row reuse from dataset identity. A dynamic binding first invalidates old callbacks,
    /// then captures only the refreshed item; static callers can simply Bind on every render.</summary>
    internal sealed class RowIdentityLease
    {
        private int _generation;

        internal string Identity { get; private set; }

        internal void Bind(string identity)
        {
            _generation++;
            Identity = identity;
        }

        internal void Release()
        {
            _generation++;
            Identity = null;
        }

        internal Action Guard(Action action)
        {
            // A callback made before a later Bind or Release becomes a no-op, as does any callback
            // while released.
            var generation = _generation;
            return () =>
            {
                if (Identity != null && generation == _generation) action();
            };
        }
    }
}
