using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ModConfigEnhance
{
    /// <summary>Small helpers for language pack files: a pack's suffix is its identity.</summary>
    internal static class LanguagePackFiles
    {
        private const string GroupsFolder = "groups";
        private const string PackListPrefix = "_pack-";

        /// <summary>Suffixes of every pack the user has, read from the _pack-*.json files.</summary>
        internal static HashSet<string> PackKeys(string configRoot)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string folder = Path.Combine(configRoot, GroupsFolder);
            try
            {
                if (!Directory.Exists(folder)) return keys;
                foreach (string file in Directory.GetFiles(folder, PackListPrefix + "*.json"))
                {
                    string key = "";
                    try
                    {
                        string text = File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF');
                        key = ((string)(JToken.Parse(text) as JObject)?["pack"] ?? "").Trim();
                    }
                    catch (Exception) { }
                    if (key.Length == 0)
                        key = Path.GetFileNameWithoutExtension(file).Substring(PackListPrefix.Length).Trim(); // fall back to the file name
                    if (key.Length > 0) keys.Add(key);
                }
            }
            catch (Exception) { }
            return keys;
        }

        /// <summary>True when path is a pack file: its suffix is a known pack (key or safe file name).</summary>
        internal static bool IsPackFile(string path, ICollection<string> packKeys)
        {
            // With no packs known, nothing counts as a pack file.
            if (packKeys.Count == 0) return false;
            string suffix = Suffix(path);
            if (suffix is null) return false;
            // Pack files are named with the safe form, so match both the raw key and its SafeName.
            return packKeys.Contains(suffix) || System.Linq.Enumerable.Any(packKeys, k => SafeName(k).Equals(suffix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The part after the first underscore of a file name, or null if there is none.</summary>
        internal static string Suffix(string path)
        {
            string stem = Path.GetFileNameWithoutExtension(path);
            int i = stem.IndexOf('_');
            // Needs a non-empty part on both sides of the first underscore: "ui_de.json" gives
            // "de", "a_b_c" gives "b_c", "_de" and "ui_" give null.
            return i > 0 && i < stem.Length - 1 ? stem.Substring(i + 1) : null;
        }

        /// <summary>Pack keys are free-form; the file name must be ASCII-safe.</summary>
        internal static string SafeName(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
                sb.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_') ? c : '_');
            string name = sb.ToString().TrimStart('_');
            if (name.Length > 48) name = name.Substring(0, 48);
            if (name != value || name.Length == 0)
            {
                // FNV-1a over the UTF-16 chars; uint multiply wraps. Any altered, truncated or
                // emptied key gets this suffix, so keys that sanitize alike still get distinct
                // names, e.g. "Français" becomes "Fran_ais-" plus 8 hex digits, while "Deutsch"
                // stays as is.
                uint hash = 2166136261;
                foreach (char c in value) hash = (hash ^ c) * 16777619;
                name = (name.Length == 0 ? "group" : name) + "-" + hash.ToString("x8");
            }
            return name;
        }

        /// <summary>Merge order: pack files first, other files after, each keeping its given order.</summary>
        internal static List<string> MergeOrder(IEnumerable<string> paths, ICollection<string> packKeys)
            => System.Linq.Enumerable.Select(
                   System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(paths, (path, index) => (path, index)), p => IsPackFile(p.path, packKeys) ? 0 : 1), p => p.index),
                   p => p.path).ToList();

        /// <summary>Files to look up when editing: personal files that are NOT packs, then the default pack.</summary>
        internal static List<string> EditTargets(IEnumerable<string> personalPaths, string defaultPath, ICollection<string> packKeys)
        {
            var targets = new List<string>();
            foreach (string p in personalPaths)
                if (!IsPackFile(p, packKeys) && !string.Equals(Path.GetFullPath(p), Path.GetFullPath(defaultPath), StringComparison.OrdinalIgnoreCase)
                    && !targets.Exists(t => string.Equals(t, p, StringComparison.OrdinalIgnoreCase)))
                    targets.Add(p);
            // The default file is always the last target, even when no personal file qualifies.
            targets.Add(defaultPath);
            return targets;
        }
    }
}
