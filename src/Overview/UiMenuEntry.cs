using System;

namespace ModConfigEnhance.Overview
{
    /// <summary>A command menu row. Checked means already chosen; Header means the current context.</summary>
    internal sealed class UiMenuEntry
    {
        internal string Label = "";
        internal bool Header;
        internal bool Enabled = true;
        internal bool Checked;
        internal string DisabledReason = "";
        internal UiActionRole Role;
        internal Func<bool> CanInvoke;
        internal Action Invoke = () => { };

        internal bool Execute()
        {
            // Headers never run. A null CanInvoke allows the entry; only an explicit false blocks
            // it. The result says whether Invoke ran.
            if (Header || !Enabled || CanInvoke?.Invoke() == false) return false;
            Invoke();
            return true;
        }
    }
}
