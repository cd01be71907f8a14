using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ModConfigEnhance.Diagnostics;

/// <summary>Where a log export is saved.</summary>
internal static class LogSavePicker
{
    /// <summary>
    /// true with a path = chosen, true with null = cancelled, false = no dialog could be shown
    /// (reason says why). The dialog is the Windows common save dialog, owned by the game window.
    /// </summary>
    internal static bool TrySelect(string suggestedName, out string? destination, out string? reason)
    {
        destination = reason = null;
        const int capacity = 1024;
        var buffer = Marshal.AllocHGlobal(capacity * sizeof(char));
        try
        {
            // The rest of the buffer is zeros, so the name always ends in one.
            var name = new char[capacity];
            suggestedName.CopyTo(0, name, 0, Math.Min(suggestedName.Length, capacity - 1));
            Marshal.Copy(name, 0, buffer, capacity);
            var dialog = new OpenFileName
            {
                lStructSize = Marshal.SizeOf<OpenFileName>(), hwndOwner = GetActiveWindow(), lpstrFilter = "ZIP (*.zip)\0*.zip\0",
                lpstrFile = buffer, nMaxFile = capacity, lpstrDefExt = "zip",
                // OFN_OVERWRITEPROMPT | OFN_HIDEREADONLY | OFN_NOCHANGEDIR | OFN_PATHMUSTEXIST | OFN_EXPLORER
                Flags = 0x2 | 0x4 | 0x8 | 0x800 | 0x80000,
            };
            if (GetSaveFileNameW(ref dialog)) { destination = Marshal.PtrToStringUni(buffer); return true; }
            // A zero extended error means the player cancelled.
            var error = CommDlgExtendedError();
            if (error != 0) reason = "save dialog error 0x" + error.ToString("X");
            return error == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            reason = "no Windows save dialog here (" + ex.GetType().Name + ")";
            return false;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>OPENFILENAMEW, field for field.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public IntPtr hwndOwner, hInstance;
        public string lpstrFilter;
        public IntPtr lpstrCustomFilter;
        public int nMaxCustFilter, nFilterIndex;
        public IntPtr lpstrFile;
        public int nMaxFile;
        public IntPtr lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir, lpstrTitle;
        public int Flags;
        public short nFileOffset, nFileExtension;
        public string lpstrDefExt;
        public IntPtr lCustData, lpfnHook;
        public string? lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved, FlagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetSaveFileNameW(ref OpenFileName dialog);

    [DllImport("comdlg32.dll")]
    private static extern uint CommDlgExtendedError();

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    /// <summary>The fixed export folder used when no dialog is shown.</summary>
    internal static string FallbackPath(string configRoot, string fileName)
        => Path.Combine(configRoot, "log-exports", fileName);
}
