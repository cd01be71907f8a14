using System.IO;

namespace ModConfigEnhance.Diagnostics;

/// <summary>Where a log export is saved.</summary>
internal static class LogSavePicker
{
    /// <summary>
    /// true with a path = chosen, true with null = cancelled, false = no dialog could be shown
    /// (reason says why). No native save dialog exists here, so it is always false.
    /// </summary>
    internal static bool TrySelect(string suggestedName, out string? destination, out string? reason)
    {
        destination = null;
        reason = "no native save dialog on this host";
        return false;
    }

    /// <summary>The fixed export folder used when no dialog is shown.</summary>
    internal static string FallbackPath(string configRoot, string fileName)
        => Path.Combine(configRoot, "log-exports", fileName);
}
