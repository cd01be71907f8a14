using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ModConfigEnhance.Updating;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModConfigEnhance.Overview
{
    /// <summary>A locally installed Thunderstore package, observed read-only.</summary>
    internal static class ShopInstalled
    {
        /// <summary>Thunderstore name rule: each segment letters/digits/underscore; non-empty.</summary>
        internal static bool Valid(string value)
        {
            // A null value counts as invalid, because the pattern needs at least one character.
            return Regex.IsMatch(value ?? "", "^[A-Za-z0-9_]+$");
        }

        /// <summary>Loader package keys are exactly <c>Namespace-Name</c> (two valid halves).</summary>
        internal static bool Key(string key)
        {
            // A hyphen inside either half makes more than two parts, so "A-B-C" is rejected rather
            // than split at the first hyphen.
            string[] pair = key.Split('-');
            return pair.Length == 2 && pair.All(Valid);
        }

        /// <summary>Runtime assemblies stay physical links; everything else is an overlay.</summary>
        internal static bool Runtime(string path) => PluginFileNames.IsAssembly(path);

        /// <summary>Every file under <paramref name="root"/>, without following links and without descending
        /// into backup, build or parked folders.</summary>
        internal static IEnumerable<string> Files(string root, Action<string> failure = null)
        {
            // An explicit stack keeps deep folder trees off the call stack. Directories are walked
            // depth-first, last listed first.
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                string[] files, directories;
                try
                {
                    // Linked directories are never entered, so a junction cannot loop the walk. A
                    // folder that cannot be read is reported and skipped, and the walk goes on.
                    if (!Directory.Exists(current) || (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) continue;
                    files = Directory.GetFiles(current); directories = Directory.GetDirectories(current);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { failure?.Invoke(ex.Message); continue; }
                foreach (var file in files)
                {
                    bool plainFile;
                    // plainFile is true for a plain file. Linked files are skipped, not returned.
                    try { plainFile = (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0; }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { failure?.Invoke(ex.Message); continue; }
                    if (!plainFile) continue;
                    yield return file;
                }
                // Only the folder's own name is compared, ignoring case. The prefix check drops a
                // whole family of names. Because this is a lazy iterator, failures surface while
                // the caller enumerates.
                foreach (var directory in directories)
                    if (!new[] { "backup", "backups", "备份", "bin", "obj", "Demo", "验证" }.Contains(Path.GetFileName(directory), StringComparer.OrdinalIgnoreCase)
                        && !Path.GetFileName(directory).StartsWith("待安装", StringComparison.OrdinalIgnoreCase))
                        pending.Push(directory);
            }
        }

        /// <summary>Reads one manifest into an identity claim, or null when it rests on no evidence at all.
        /// Without a namespace it falls back to the folder name or a confirmed key.</summary>
        internal static Evidence Manifest(string file, string area, string confirmedKey = "")
        {
            try
            {
                // Any read, parse or shape failure makes the whole claim null rather than partial.
                var manifest = JObject.Parse(File.ReadAllText(file));
                var name = manifest.Value<string>("name") ?? "";
                // namespace wins over author when both are present.
                var author = manifest.Value<string>("namespace") ?? manifest.Value<string>("author") ?? "";
                var version = manifest.Value<string>("version_number") ?? "";
                var folder = (Path.GetFileName(Path.GetDirectoryName(file)) ?? "").Split('-');
                // Folder fallback example: folder "Foo-Bar" with manifest name "Bar" and no
                // namespace gives author "Foo". The name match is case-sensitive.
                if (author.Length == 0 && folder.Length == 2 && folder[1] == name) author = folder[0];
                if (author.Length == 0 && Key(confirmedKey) && confirmedKey.Split('-')[1] == name) author = confirmedKey.Split('-')[0];
                // version_number must parse as System.Version, so "1.2.3" passes and "1.2.3-beta"
                // does not.
                if (!Valid(author) || !Valid(name) || !Version.TryParse(version, out _)) return null;
                var key = author + "-" + name;
                var fullName = manifest.Value<string>("FullName") ?? "";
                // A FullName that is present must agree with the derived key, ignoring case.
                if (fullName.Length > 0 && !fullName.Equals(key, StringComparison.OrdinalIgnoreCase)) return null;
                // A Namespace-Name folder whose name half matches must not name a different
                // author.
                if (folder.Length == 2 && folder[1] == name && !folder[0].Equals(author, StringComparison.OrdinalIgnoreCase)) return null;
                return new Evidence { Key = key, Version = version, Path = Path.GetDirectoryName(file), Area = area };
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is ArgumentException || ex is FormatException || ex is InvalidCastException) { return null; }
        }

        internal sealed class Evidence
        {
            /// <summary>
            /// Name is never filled by Manifest.
            /// </summary>
            internal string Key = "", Version = "", Path = "", Area = "", Name = "";
        }
    }
}
