/*
 * Works out which mod package folders sit inside another mod's folder, and supplies a Mono.Cecil
 * resolver for reading plugin assemblies. Paths are normalised to forward slashes without a
 * trailing slash. For each root, OuterOf keeps its deepest enclosing root that is not merely a
 * packaging copy, judged by folder name or by a matching manifest name.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using BepInEx; using Mono.Cecil;
using Newtonsoft.Json.Linq;
namespace ModConfigEnhance.Overview {
internal static class OverviewAssemblyReader {
    internal static DefaultAssemblyResolver ResolverFor(string file) {
        var resolver = new DefaultAssemblyResolver();
        // References are also searched in the assembly's own folder, BepInEx core and the game's
        // managed folder.
        var folder = Path.GetDirectoryName(file); if (folder != null) resolver.AddSearchDirectory(folder);
        resolver.AddSearchDirectory(Path.Combine(Paths.BepInExRootPath, "core"));
        resolver.AddSearchDirectory(Paths.ManagedPath);
        return resolver;
    }
}
internal static class NestedMods {
    private static readonly string[] PackagingFolders = new[] { "plugins", "BepInEx", "patchers" };
    internal static string Normalize(string path) => (path ?? "").Replace('\\', '/').TrimEnd('/');
    /// <summary>
    /// This is a strict descendant test that ignores case. The added '/' keeps "mods/ab" from
    /// counting as under "mods/a".
    /// </summary>
    private static bool Under(string inner, string outer) => inner.Length > outer.Length &&
        inner.StartsWith(outer + "/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True when <paramref name="inner"/> is a packaging copy of the same mod rather than a
    /// standalone mod living inside another mod's folder: it sits under a packaging folder,
    /// or its manifest.json carries the same name as the outer one.
    /// </summary>
    internal static bool IsPackaging(string inner, string outer, Func<string, string> manifestName = null) {
        // Inner must lie under outer. For example, outer "mods/X" with inner "mods/X/plugins/Y"
        // yields "plugins", which is a packaging folder.
        var firstFolder = inner.Substring(outer.Length + 1).Split('/')[0];
        if (PackagingFolders.Any(f => f.Equals(firstFolder, StringComparison.OrdinalIgnoreCase))) return true;
        if (manifestName != null) {
            var innerName = manifestName(inner);
            var outerName = manifestName(outer);
            if (!string.IsNullOrEmpty(innerName) &&
                string.Equals(innerName, outerName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
    internal static Dictionary<string, string> OuterOf(IEnumerable<string> packageRoots,
            Func<string, string> manifestName = null) {
        var all = packageRoots.Select(Normalize).Where(r => r.Length > 0).Distinct(
            StringComparer.OrdinalIgnoreCase).ToList();
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in all) {
            var outer = "";
            foreach (var candidate in all)
                if (Under(root, candidate) && !IsPackaging(root, candidate, manifestName) &&
                    candidate.Length > outer.Length)
                    outer = candidate;
            result[root] = outer;
        }
        return result;
    }
    internal static string ManifestName(string folder) {
        try {
            var path = Path.Combine(folder, "manifest.json");
            // The name falls back to manifest.json.old. A missing file or any read or parse error
            // yields null, which never matches in IsPackaging.
            if (!File.Exists(path)) path += ".old";
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)).Value<string>("name") : null;
        } catch (Exception) { return null; }
    }
}
}
