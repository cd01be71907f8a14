using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ModConfigEnhance.Updating
{
    // Which manifest is authoritative when more than one exists for a mod. A left-behind copy is
    // expected in the general case (an older version's folder reinstalled over a newer tree), so
    // a file's verdict comes from the effective mod, never from the file in isolation.
    public static class ManifestCopies
    {
        public sealed class Copy
        {
            public string Key = "";
            public string Version = "";
            public string ManifestPath = "";
        }

        public sealed class Verdict
        {
            public string Key = "";
            public string Version = "";
            public string Authoritative = "";
            public List<Copy> Stale = new List<Copy>();
            public bool HasStale { get { return Stale.Count > 0; } }
        }

        // The copy holding the highest version is authoritative; copies with a lower version are
        // stale. Copies at an equal version are not stale, and among them the first one seen wins.
        // Copies whose version does not parse take no part.
        public static IReadOnlyList<Verdict> Resolve(IEnumerable<Copy> copies)
        {
            var results = new List<Verdict>();
            // Copies with an empty key are dropped. Keys group regardless of case, so "Author-Mod"
            // and "author-mod" are one mod.
            foreach (var group in copies.Where(c => c.Key.Length > 0).GroupBy(c => c.Key, StringComparer.OrdinalIgnoreCase))
            {
                // A group in which no version parses gets no verdict at all.
                var parsed = group.Where(c => TryVersion(c.Version, out _)).ToList();
                if (parsed.Count == 0)
                    continue;
                var best = parsed[0];
                foreach (var candidate in parsed.Skip(1))
                    if (Compare(candidate.Version, best.Version) > 0)
                        best = candidate;
                results.Add(new Verdict
                {
                    Key = group.Key,
                    Version = best.Version,
                    Authoritative = best.ManifestPath,
                    Stale = parsed.Where(c => !ReferenceEquals(c, best) && Compare(c.Version, best.Version) < 0).ToList()
                });
            }
            return results;
        }

        public static Copy Read(string manifestPath, Func<string, string> readAllText)
        {
            string json;
            // Only IO and access failures turn into null; any other exception from readAllText
            // propagates.
            try { json = readAllText(manifestPath); } catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { return null; }
            // Fields are found by regex, not parsed as JSON. The first string-valued match
            // anywhere wins, escapes are left as written, and a missing or non-string field reads
            // as "".
            string name = Field(json, "name");
            string author = Field(json, "namespace");
            if (author.Length == 0) author = Field(json, "author");
            string version = Field(json, "version_number");
            if (author.Length == 0)
            {
                // A manifest that omits namespace still normally sits in `Namespace-ModName`:
                // one level up proves the author, while the leaf proves the mod.
                string[] directory = (Path.GetFileName(Path.GetDirectoryName(manifestPath) ?? "") ?? "").Split('-');
                if (directory.Length == 2 && directory[1].Equals(name, StringComparison.OrdinalIgnoreCase))
                    author = directory[0];
            }
            if (!Valid(author) || !Valid(name) || !TryVersion(version, out _)) return null;
            // For example, "Author-Lantern".
            return new Copy { Key = author + "-" + name, Version = version, ManifestPath = manifestPath };
        }

        // A completed version contradicts the scan when it is newer than what was scanned while
        // the latest known version is not newer than it.
        public static bool Contradicts(string scannedVersion, string latestVersion, string completedVersion)
        {
            if (!TryVersion(scannedVersion, out _) || !TryVersion(completedVersion, out _) || !TryVersion(latestVersion, out _))
                return false;
            // With scanned 1.0.0 and completed 1.1.0, this is true when latest is 1.1.0 and false
            // when latest is 1.2.0. Any unparseable input gives false.
            return Compare(completedVersion, scannedVersion) > 0 && !(Compare(latestVersion, completedVersion) > 0);
        }

        // Namespace and name are plain identifiers; anything else never forms a key.
        static bool Valid(string value)
        {
            return value.Length > 0 && Regex.IsMatch(value, "^[A-Za-z0-9_]+$");
        }

        static string Field(string json, string name)
        {
            var match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return match.Success ? match.Groups[1].Value.Trim() : "";
        }

        // Version_number grammar is x.y.z with an optional build/pre-release tail ("-4bf13b1");
        // System.Version carries neither, and dirty working-tree builds publish such numbers.
        internal static bool TryVersion(string value, out Version version)
        {
            version = new Version(0, 0);
            // Only the text before the first '-' or '+' is parsed, so "1.2.3-4bf13b1" reads as
            // 1.2.3. A bare "3" becomes "3.0" because Version needs at least two parts.
            string core = (value ?? "").Split('-', '+')[0].Trim();
            return core.Length > 0 && Version.TryParse(core.IndexOf('.') >= 0 ? core : core + ".0", out version);
        }

        // A tail-less release outranks the same number with any prerelease or build suffix:
        // 2026.1.2 > 2026.1.2-abc, as semver ordering requires.
        public static int Compare(string left, string right)
        {
            TryVersion(left, out var lhs);
            TryVersion(right, out var rhs);
            int cmp = lhs.CompareTo(rhs);
            if (cmp != 0) return cmp;
            // Only '-' marks a tail. "1.2.3+b" compares equal to "1.2.3", and two tailed copies of
            // one number compare equal whatever their tails.
            bool leftTail = left.IndexOf('-') >= 0, rightTail = right.IndexOf('-') >= 0;
            return leftTail == rightTail ? 0 : (leftTail ? -1 : 1);
        }
    }
}
