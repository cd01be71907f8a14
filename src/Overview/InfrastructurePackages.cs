/*
 * Finds the packages installed under the loader's core and patchers folders and returns them as
 * Package records. A folder with a readable manifest and runtime files becomes a confirmed
 * package. Each other runtime folder is matched in one of two ways, or else gets a local file
 * identity. It can match a plugins-folder manifest for a known loose assembly set. It can also
 * match a confirmed package by file name and byte content. A last pass collects the manifest
 * copies for every confirmed key across core, patchers and plugins, lets ManifestCopies pick the
 * winning version, and records the losing copies as stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

internal static class InfrastructurePackages
{
	internal sealed class Package
	{
		/// <summary>
		/// Confirmed packages are keyed Team-Name; unidentified folders use LocalId instead, which
		/// Scan builds with a file: prefix.
		/// </summary>
		internal string Key
		{
			get
			{
				if (!IdentityConfirmed)
				{
					return LocalId;
				}
				return Team + "-" + Name;
			}
		}

		internal string Team = "";

		internal string Name = "";

		internal string Version = "";

		internal string Path = "";

		internal string Area = "";

		internal string Author = "";

		internal string Description = "";

		internal string[] Dependencies = Array.Empty<string>();

		/// <summary>
		/// Cleared only for folders Scan could not tie to exactly one identity; Key and
		/// ReconcileManifestCopies both depend on it.
		/// </summary>
		internal bool IdentityConfirmed = true;

		/// <summary>
		/// False for every package inferred from a folder rather than read from that folder's own
		/// confirmed manifest.
		/// </summary>
		internal bool ManifestVerified = true;

		internal string LocalId = "";

		internal string Homepage = "";

		internal JObject ManifestEvidence;

		/// <summary>
		/// Paths of manifest copies for this key that lost to the winning copy in
		/// ReconcileManifestCopies; replaced, not appended, on each verdict.
		/// </summary>
		internal List<string> StaleManifests = new List<string>();

		internal string[] RuntimeFiles = Array.Empty<string>();
	}

	/// <summary>
	/// Package keys whose assemblies may lie loose, either in an area root or in a folder named
	/// after the key, with no manifest beside them; file names compare case-insensitively.
	/// </summary>
	private static readonly Dictionary<string, string[]> LooseAssemblies = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
	{
		["MonoDetour-MonoDetour"] = new string[3] { "com.github.MonoDetour.dll", "com.github.MonoDetour.Reflection.dll", "com.github.MonoDetour.Bindings.Reorg.dll" },
		["MonoDetour-MonoDetour_BepInEx_5"] = new string[2] { "0.com.github.MonoDetour.BepInEx.5.dll", "com.github.MonoDetour.Interop.HarmonyX.dll" }
	};

	internal static List<Package> Scan()
	{
		return Scan(BepInEx.Paths.BepInExRootPath);
	}

	internal static List<Package> Scan(string loaderRoot)
	{
		List<Package> list = new List<Package>();
		// Runtime files of each confirmed package, kept so that candidate folders can later be
		// recognised as byte-identical copies of it.
		Dictionary<Package, string[]> payloads = new Dictionary<Package, string[]>();
		List<(string Area, string Root, string[] Files, bool Loose)> candidates = new List<(string, string, string[], bool)>();
		Dictionary<string, Package> externalManifests;
		string[] areas = new string[2] { "core", "patchers" };
		foreach (string area in areas)
		{
			string root = Path.Combine(loaderRoot, area);
			if (!Directory.Exists(root))
			{
				continue;
			}
			string[] files = ShopInstalled.Files(root).ToArray();
			string[] manifests = files.Where((string p) => Path.GetFileName(p).Equals("manifest.json", StringComparison.OrdinalIgnoreCase)).ToArray();
			HashSet<string> confirmed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string manifest in manifests)
			{
				ShopInstalled.Evidence evidence = ShopInstalled.Manifest(manifest, area);
				if (evidence == null)
				{
					continue;
				}
				// The trailing separator keeps a sibling such as Foo2 from passing the prefix test
				// meant for Foo.
				string prefix = evidence.Path + Path.DirectorySeparatorChar;
				// Files under a deeper folder with its own manifest are left to that manifest, so
				// with manifests in A and A/B the file A/B/x.dll counts only for A/B.
				string[] runtime = files.Where((string p) => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && ShopInstalled.Runtime(p) && !manifests.Any((string m) => m != manifest && Path.GetDirectoryName(m).Length > evidence.Path.Length && p.StartsWith(Path.GetDirectoryName(m) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToArray();
				// A manifest with no files of its own may describe assemblies dropped loose in the
				// area root; if none exist either, the manifest is ignored and its folder can
				// still become a candidate below.
				if (runtime.Length == 0)
				{
					runtime = LooseRuntime(root, evidence.Key, files);
					if (runtime.Length == 0)
					{
						continue;
					}
				}
				Package package = ManifestPackage(evidence, manifest);
				package.RuntimeFiles = runtime;
				list.Add(package);
				payloads[package] = runtime;
				confirmed.Add(evidence.Path);
			}
			// The remaining runtime files are grouped by owning folder; files loose in the area
			// root and folders already confirmed are left out.
			foreach (IGrouping<string, string> folder in files.Where(ShopInstalled.Runtime)
				.GroupBy((string p) => OwnerRoot(root, manifests, p), StringComparer.OrdinalIgnoreCase)
				.Where((IGrouping<string, string> g) => !g.Key.Equals(root, StringComparison.OrdinalIgnoreCase) && !confirmed.Contains(g.Key)))
			{
				// The flag is set when the folder holds its own manifest that was not confirmed
				// above; such a folder is never matched to another package.
				candidates.Add((area, folder.Key, folder.ToArray(), manifests.Any((string m) => Path.GetDirectoryName(m).Equals(folder.Key, StringComparison.OrdinalIgnoreCase))));
			}
		}
		externalManifests = ExternalManifests(loaderRoot);
		foreach (var folder in candidates)
		{
			string[] names;
			string team = Path.GetFileName(folder.Root);
			Package matching = null;
			// A folder named after a LooseAssemblies key, holding only that key's assemblies
			// directly inside it, takes the identity of the winning plugins manifest.
			if (!folder.Loose && externalManifests.TryGetValue(team, out var authoritative) && LooseAssemblies.TryGetValue(team, out names) && folder.Files.All((string file) => string.Equals(Path.GetDirectoryName(file), folder.Root, StringComparison.OrdinalIgnoreCase) && names.Contains(RuntimeName(file), StringComparer.OrdinalIgnoreCase)))
			{
				matching = authoritative;
			}
			// Otherwise a package matches when each candidate file has a payload file with the
			// same RuntimeName and identical bytes, so a.dll.old can match a.dll.
			List<Package> matches = (folder.Loose ? new List<Package>() : ((matching == null) ? payloads.Keys.Where((Package package) => folder.Files.All((string file) => payloads[package].Any((string candidate) => RuntimeName(candidate).Equals(RuntimeName(file), StringComparison.OrdinalIgnoreCase) && SameFileContent(file, candidate)))).ToList() : new List<Package> { matching }));
			IGrouping<string, Package>[] identities = matches.GroupBy((Package p) => p.Key + "|" + p.Version, StringComparer.OrdinalIgnoreCase).ToArray();
			// Exactly one Key|Version identity produces a copy of that package at the candidate
			// folder; no match, or conflicting matches, fall through to an unidentified record.
			if (identities.Length == 1)
			{
				Package chosen = identities[0].First();
				list.Add(new Package
				{
					Team = chosen.Team,
					Name = chosen.Name,
					Version = chosen.Version,
					Path = folder.Root,
					Area = folder.Area,
					Author = chosen.Author,
					Description = chosen.Description,
					Homepage = chosen.Homepage,
					ManifestEvidence = chosen.ManifestEvidence,
					Dependencies = chosen.Dependencies.ToArray(),
					ManifestVerified = false,
					RuntimeFiles = folder.Files
				});
			}
			else
			{
				// LocalId is the area plus the path below the area root, so root/core/Foo/Bar
				// becomes file:core/Foo/Bar.
				list.Add(new Package
				{
					Name = Path.GetFileName(folder.Root),
					Path = folder.Root,
					Area = folder.Area,
					LocalId = "file:" + folder.Area + "/" + folder.Root.Substring(Path.Combine(loaderRoot, folder.Area).TrimEnd('\\', '/').Length + 1).Replace('\\', '/'),
					IdentityConfirmed = false,
					ManifestVerified = false,
					RuntimeFiles = folder.Files
				});
			}
		}
		// This runs after every record exists, so copies inferred from candidates also receive the
		// resolved version and the stale list.
		ReconcileManifestCopies(loaderRoot, list);
		return list;
	}

	private static string OwnerRoot(string root, string[] manifests, string file)
	{
		// The deepest manifest folder that contains the file wins; without one, the file belongs
		// to its first-level folder under root, or to root itself when it lies directly there.
		string nearest = manifests.Select(Path.GetDirectoryName).Where((string p) => p != null && file.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).OrderByDescending((string p) => p.Length).FirstOrDefault();
		if (nearest != null)
		{
			return nearest;
		}
		string relative = file.Substring(root.TrimEnd('\\', '/').Length + 1);
		int separator = relative.IndexOf(Path.DirectorySeparatorChar);
		if (separator >= 0)
		{
			return Path.Combine(root, relative.Substring(0, separator));
		}
		return root;
	}

	private static Package ManifestPackage(ShopInstalled.Evidence item, string file)
	{
		// The key is split at its first hyphen, Team before it and Name after, so A-B-C gives team
		// A and name B-C.
		int hyphen = item.Key.IndexOf('-');
		string[] dependencies = Array.Empty<string>();
		string author = item.Key.Substring(0, hyphen);
		string description = "";
		string homepage = "";
		JObject evidence = null;
		try
		{
			// Fields are read after evidence is set, so a failure partway keeps the values already
			// read and defaults for the rest; author falls back to the team.
			JObject parsed = JObject.Parse(File.ReadAllText(file));
			evidence = parsed;
			homepage = (string)parsed["website_url"] ?? "";
			// Only non-blank dependency strings are kept; a missing or non-array field gives an
			// empty list.
			dependencies = (parsed["dependencies"] as JArray)?.Values<string>().Where((string d) => !string.IsNullOrWhiteSpace(d)).ToArray() ?? Array.Empty<string>();
			author = (string)parsed["author"] ?? author;
			description = (string)parsed["description"] ?? "";
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is ArgumentException || ex is InvalidCastException || ex is FormatException)
		{
		}
		return new Package
		{
			Team = item.Key.Substring(0, hyphen),
			Name = item.Key.Substring(hyphen + 1),
			Version = item.Version,
			Path = item.Path,
			Area = item.Area,
			Dependencies = dependencies,
			Author = author,
			Description = description,
			Homepage = homepage,
			ManifestEvidence = evidence
		};
	}

	/// <summary>
	/// Reads the manifests under plugins whose key is in LooseAssemblies, lets
	/// ManifestCopies.Resolve choose the winning copy per key, and maps each key to that copy's
	/// Package.
	/// </summary>
	private static Dictionary<string, Package> ExternalManifests(string loaderRoot)
	{
		Dictionary<string, Package> candidates = new Dictionary<string, Package>(StringComparer.OrdinalIgnoreCase);
		List<ModConfigEnhance.Updating.ManifestCopies.Copy> copies = new List<ModConfigEnhance.Updating.ManifestCopies.Copy>();
		foreach (string file in ShopInstalled.Files(Path.Combine(loaderRoot, "plugins")))
		{
			if (!Path.GetFileName(file).Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			ShopInstalled.Evidence item = ShopInstalled.Manifest(file, "plugins");
			if (item != null && LooseAssemblies.ContainsKey(item.Key))
			{
				candidates[file] = ManifestPackage(item, file);
				copies.Add(new ModConfigEnhance.Updating.ManifestCopies.Copy
				{
					Key = item.Key,
					Version = item.Version,
					ManifestPath = file
				});
			}
		}
		return ModConfigEnhance.Updating.ManifestCopies.Resolve(copies).ToDictionary((ModConfigEnhance.Updating.ManifestCopies.Verdict v) => v.Key, (ModConfigEnhance.Updating.ManifestCopies.Verdict v) => candidates[v.Authoritative], StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Only confirmed keys are considered; a package's version is raised when the verdict is newer
	/// and never lowered.
	/// </summary>
	private static void ReconcileManifestCopies(string loaderRoot, List<Package> result)
	{
		// With no confirmed identity there is nothing to reconcile, so no manifest is read.
		HashSet<string> identities = new HashSet<string>(result.Where((Package p) => p.IdentityConfirmed).Select((Package p) => p.Key), StringComparer.OrdinalIgnoreCase);
		if (identities.Count == 0)
		{
			return;
		}
		List<ModConfigEnhance.Updating.ManifestCopies.Copy> copies = new List<ModConfigEnhance.Updating.ManifestCopies.Copy>();
		foreach (string area in new string[3] { "core", "patchers", "plugins" })
		{
			string root = Path.Combine(loaderRoot, area);
			if (!Directory.Exists(root))
			{
				continue;
			}
			foreach (string file in ShopInstalled.Files(root))
			{
				if (Path.GetFileName(file).Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
				{
					ModConfigEnhance.Updating.ManifestCopies.Copy copy = ModConfigEnhance.Updating.ManifestCopies.Read(file, File.ReadAllText);
					if (copy != null && identities.Contains(copy.Key))
					{
						copies.Add(copy);
					}
				}
			}
		}
		foreach (ModConfigEnhance.Updating.ManifestCopies.Verdict verdict in ModConfigEnhance.Updating.ManifestCopies.Resolve(copies))
		{
			foreach (Package package in result.Where((Package p) => p.IdentityConfirmed && p.Key.Equals(verdict.Key, StringComparison.OrdinalIgnoreCase)))
			{
				if (ModConfigEnhance.Updating.ManifestCopies.Compare(verdict.Version, package.Version) > 0)
				{
					package.Version = verdict.Version;
				}
				package.StaleManifests = verdict.Stale.Select((ModConfigEnhance.Updating.ManifestCopies.Copy c) => c.ManifestPath).ToList();
			}
		}
	}

	/// <summary>
	/// Returns the key's listed assemblies that lie directly in the area root, or nothing for a key
	/// not in LooseAssemblies.
	/// </summary>
	private static string[] LooseRuntime(string areaRoot, string key, IEnumerable<string> files)
	{
		if (!LooseAssemblies.TryGetValue(key, out var names))
		{
			return Array.Empty<string>();
		}
		string root = areaRoot.TrimEnd('\\', '/');
		return files.Where((string p) => string.Equals(Path.GetDirectoryName(p), root, StringComparison.OrdinalIgnoreCase) && names.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase) && ShopInstalled.Runtime(p)).ToArray();
	}

	/// <summary>
	/// Cuts the file name after its first .dll, so Foo.dll.bak and Foo.dll compare equal; names
	/// without .dll are returned whole.
	/// </summary>
	private static string RuntimeName(string file)
	{
		string leaf = Path.GetFileName(file);
		int suffix = leaf.IndexOf(".dll", StringComparison.OrdinalIgnoreCase);
		if (suffix < 0)
		{
			return leaf;
		}
		return leaf.Substring(0, suffix + 4);
	}

	/// <summary>
	/// Compares two files byte for byte in 8 KB chunks after a length check; any IO or access error
	/// counts as different.
	/// </summary>
	private static bool SameFileContent(string left, string right)
	{
		try
		{
			using FileStream ls = File.OpenRead(left);
			using FileStream rs = File.OpenRead(right);
			if (ls.Length != rs.Length)
			{
				return false;
			}
			byte[] lb = new byte[8192];
			byte[] rb = new byte[8192];
			while (true)
			{
				int lr = ls.Read(lb, 0, lb.Length);
				if (lr == 0)
				{
					// The left file is exhausted, so the files are equal only if the right one is
					// too.
					return rs.Position == rs.Length;
				}
				// The right stream is read until it holds as many bytes as the left chunk; if it
				// ends early, the files differ.
				int loaded = 0;
				while (loaded < lr)
				{
					int rr = rs.Read(rb, loaded, lr - loaded);
					if (rr != 0)
					{
						loaded += rr;
						continue;
					}
					return false;
				}
				for (int i = 0; i < lr; i++)
				{
					if (lb[i] != rb[i])
					{
						return false;
					}
				}
			}
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			return false;
		}
	}
}
