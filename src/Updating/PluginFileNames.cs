using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ModConfigEnhance.Updating
{
    /// <summary>
    /// The names a plugin assembly takes on disk: enabled ".dll", disabled by our suffix or another
    /// loader's, staged update candidates, and backups.
    /// </summary>
    internal static class PluginFileNames
    {
        internal const string DisabledSuffix = ".d";
        internal const string LegacyDisabledSuffix = ".disabled-by-mce";

        internal static bool IsUpdateArtifact(string path)
        {
            string name = Path.GetFileName(path);
            // The marker must be a whole extension segment, as in "x.mce-part" or
            // "x.mce-candidate.dll". Such files are never counted as assemblies.
            return Regex.IsMatch(name, @"\.(?:mce-part|mce-candidate)(?:\.|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        internal static bool IsAssembly(string path)
        {
            if (IsUpdateArtifact(path))
                return false;
            // An assembly is either an enabled ".dll" or a name with a disabling tail after
            // ".dll", such as "Mod.dll.d".
            return path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || (!path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && DisabledOffset(path) > 0);
        }

        // A ".dll" followed by one of these tails is a companion file, never a disabled assembly,
        // so the tail is never stripped.
        static readonly string[] Companions = { ".config", ".mdb", ".pdb", ".xml" };

        // Offset just past the last ".dll" in the file name when a disabling suffix follows it;
        // -1 when nothing follows it or the tail names a companion file.
        static int DisabledOffset(string path)
        {
            string file = Path.GetFileName(path);
            int at = file.LastIndexOf(".dll", StringComparison.OrdinalIgnoreCase);
            // `at <= 0` rejects names that start with ".dll". Nothing after ".dll" means the file
            // is enabled, not disabled.
            if (at <= 0 || at + 4 >= file.Length)
                return -1;
            string rest = file.Substring(at + 4);
            // The offset is into the full path. For "plugins/A/Mod.dll.d" it is 10 + 3 + 4 = 17,
            // the length of "plugins/A/Mod.dll".
            return Companions.Any(c => rest.Equals(c, StringComparison.OrdinalIgnoreCase)) ? -1 : path.Length - file.Length + at + 4;
        }

        // The identity of a file across its enabled and disabled forms.
        internal static string OriginalPath(string path)
        {
            // Enabled ".dll" files and non-assemblies come back unchanged.
            if (!IsAssembly(path) || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                return path;
            int offset = DisabledOffset(path);
            return offset <= 0 ? path : path.Substring(0, offset);
        }

        internal static bool IsDisabled(string path)
        {
            return IsAssembly(path) && !path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsOursDisabled(string path)
        {
            if (!IsDisabled(path)) return false;
            // Our suffix is recognized by its tail after the original name.
            string suffix = path.Substring(OriginalPath(path).Length);
            return suffix.Equals(DisabledSuffix, StringComparison.OrdinalIgnoreCase)
                || suffix.Equals(LegacyDisabledSuffix, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsForeignDisabled(string path)
        {
            // Any other loader's rename scheme, "<from>.disabled-by-<owner>[.chunk]": a foreign
            // hide is not ours to restore.
            if (!IsDisabled(path) || IsOursDisabled(path))
                return false;
            string rest = path.Substring(OriginalPath(path).Length);
            bool ours = rest.Equals(DisabledSuffix, StringComparison.OrdinalIgnoreCase)
                     || rest.Equals(LegacyDisabledSuffix, StringComparison.OrdinalIgnoreCase);
            // For example, "Mod.dll.disabled-by-other.1" is foreign.
            return !ours && rest.IndexOf(".disabled-by-", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsUpdateCandidate(string path)
        {
            if (IsUpdateArtifact(path)) return true;
            // A staged candidate carries a "__mce_" tag before ".dll", as in
            // "Mod.__mce_1.2.3.dll". It is checked after OriginalPath, so a disabled candidate
            // counts too.
            return Regex.IsMatch(Path.GetFileName(OriginalPath(path)), @"\.__mce_[A-Za-z0-9.+_-]+\.dll$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        internal static string CanonicalPath(string path)
        {
            // "Mod.__mce_1.2.3.dll.d" becomes "Mod.dll".
            return Regex.Replace(OriginalPath(path), @"\.__mce_[A-Za-z0-9.+_-]+\.dll$", ".dll", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        // Every assembly in the original's directory that names the same plugin, enabled or disabled.
        internal static List<string> ExistingCopies(string original)
        {
            string directory = Path.GetDirectoryName(original);
            // A bare file name resolves against the current directory.
            if (string.IsNullOrEmpty(directory)) directory = ".";
            if (!Directory.Exists(directory)) return new List<string>();
            // Both sides are made full paths so relative and absolute spellings match. Only the
            // top level of the directory is scanned.
            return Directory.GetFiles(directory).Where(p => IsAssembly(p)
                && string.Equals(Path.GetFullPath(OriginalPath(p)), Path.GetFullPath(original), StringComparison.OrdinalIgnoreCase)).ToList();
        }

        static bool HasBackupSuffix(string path)
        {
            return IsDisabled(path);
        }

        internal static List<string> BackupCompanions(string original)
        {
            return BackupCompanions(original, ExistingCopies(original));
        }

        internal static List<string> ActionableCopies(string original)
        {
            // Normalizing to the enabled full path first means a disabled or relative argument
            // finds the same set.
            original = Path.GetFullPath(OriginalPath(original));
            var copies = ExistingCopies(original);
            var backups = new HashSet<string>(BackupCompanions(original, copies), StringComparer.OrdinalIgnoreCase);
            return copies.Where(p => !backups.Contains(p)).ToList();
        }

        internal static bool IsBackupCompanion(string path)
        {
            // Both sides are made full paths because ExistingCopies returns paths as
            // Directory.GetFiles spells them.
            return IsAssembly(path) && HasBackupSuffix(path) && BackupCompanions(Path.GetFullPath(OriginalPath(path))).Any(p => Path.GetFullPath(p).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        }

        // When the enabled file exists, every other copy of it is a backup; without it none is,
        // because a disabled copy may then be the only one left to restore.
        static List<string> BackupCompanions(string original, List<string> copies)
        {
            original = Path.GetFullPath(OriginalPath(original));
            var active = copies.FirstOrDefault(p => Path.GetFullPath(p).Equals(original, StringComparison.OrdinalIgnoreCase));
            // With Mod.dll and Mod.dll.d present, Mod.dll.d is a backup. With only Mod.dll.d
            // present, the result is empty.
            return active != null ? copies.Where(p => !p.Equals(active, StringComparison.OrdinalIgnoreCase)).ToList() : new List<string>();
        }
    }
}
