namespace ModConfigEnhance.Diagnostics
{
    /// <summary>One diagnostic source in a composed bundle, with the name its archive entry takes.</summary>
    internal sealed class LogExportSource
    {
        /// <summary>
        /// Name is the entry name inside the archive, kept separate from Path.
        /// </summary>
        internal string Name = "";
        internal string Path = "";
        internal MceLogRecord[] Records;
    }
}
