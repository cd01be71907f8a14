/*
 * Scroll step: up is negative, and the d-pad triples it, for example -270.
 */
namespace ModConfigEnhance.Overview
{
    internal static class ReadingInput
    {
        internal static float Step(bool up, bool dpad) { return (up ? -90f : 90f) * (dpad ? 3f : 1f); }
    }
}
