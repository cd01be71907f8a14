/*
 * Builds a ComponentDependencyGraph for a BepInEx-style loader folder. It scans the core, patchers
 * and plugins folders and assigns each file to owning components, using manifest.json directories
 * and optional confirmed-file claims. It then reads each assembly with Mono.Cecil to record
 * assembly names, BepInPlugin GUIDs and requirements. Requirements and manifest dependencies are
 * matched against the collected components to form edges; an unmatched assembly reference is
 * checked against the game's Managed folder before it is recorded as missing. Owners and Component
 * are called many times over the same graph, so Component reuses an existing node before creating
 * one.
 */
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ModConfigEnhance.Updating;
public static class ComponentDependencyCollector
{
 /// <summary>
 /// Key must pass ValidKey to be accepted; each entry in Dependencies is expected as a key followed
 /// by a hyphen and a version.
 /// </summary>
 public sealed class Manifest { public string Key=""; public string[] Dependencies=Array.Empty<string>(); }
 /// <summary>
 /// Path is resolved against the collection root; Hash is hex SHA-256 compared case-insensitively,
 /// and an empty Hash skips the check.
 /// </summary>
 public sealed class ConfirmedFile { public string PackageKey="", Path="", Hash=""; }
 sealed class AssemblyIdentity
 {
  /// <summary>
  /// Token holds BitConverter's dashed hex of the public key token and is empty when the reference
  /// has none.
  /// </summary>
  internal readonly string Name, Token, Culture; internal readonly Version Version;
  internal AssemblyIdentity(AssemblyNameReference name)
  { Name=name.Name; Version=name.Version; Culture=name.Culture ?? ""; Token=BitConverter.ToString(name.PublicKeyToken ?? Array.Empty<byte>()); }
  internal bool Matches(AssemblyIdentity other)
   => StringComparer.OrdinalIgnoreCase.Equals(Name,other.Name) && other.Version>=Version && StringComparer.OrdinalIgnoreCase.Equals(Token,other.Token) && StringComparer.OrdinalIgnoreCase.Equals(Culture,other.Culture);
  /// <summary>
  /// A token "AB-CD" prints as "abcd", and an empty token prints as null.
  /// </summary>
  public override string ToString() => Name+", Version="+Version+", Culture="+Culture+", PublicKeyToken="+(Token.Length==0?"null":Token.Replace("-","").ToLowerInvariant());
 }
 /// <summary>
 /// One instance per readable assembly. Owner is the node its requirement edges start from, which
 /// can be a shared node. Identity is set only for assembly references, which enables the platform
 /// fallback.
 /// </summary>
 sealed class Metadata { internal ComponentDependencyGraph.Component? Owner; internal string File=""; internal readonly List<(string Name, string Kind, bool Hard, AssemblyIdentity? Identity)> Requirements=new(); }
 // A native (non-CLR) PE is an opaque file rather than an unreadable assembly.
 static bool NativePe(string file)
 {
  try {
   using var stream=File.OpenRead(file); using var reader=new BinaryReader(stream);
   // Checks the DOS "MZ" signature; the 32-bit value at offset 60 points to the PE header.
   if(reader.ReadUInt16()!=0x5A4D||stream.Length<64) return false;
   stream.Position=60; int offset=reader.ReadInt32();
   // Keeps the header offset inside the file, with room left to read the optional header.
   if(offset<64||offset>stream.Length-256) return false;
   stream.Position=offset; if(reader.ReadUInt32()!=0x00004550) return false;
   stream.Position=offset+24; ushort magic=reader.ReadUInt16();
   // PE32 and PE32+ optional headers start their data directory table at 96 and 112 bytes; any
   // other magic is not classed as native.
   int optional=magic==0x10B?96:magic==0x20B?112:0; if(optional==0) return false;
   // The directory count sits just before the table. Fewer than 15 means the CLR entry, at index
   // 14 (14*8=112 bytes in), is absent.
   stream.Position=offset+24+optional-4; if(reader.ReadUInt32()<15) return false;
   stream.Position=offset+24+optional+112; // CLR data directory
   // A zero address and size mean no CLR header, so the file is native; any read error returns
   // false and the file is reported as unreadable.
   return reader.ReadUInt32()==0 && reader.ReadUInt32()==0;
  } catch { return false; }
 }
 /// <summary>
 /// Exactly two runs of letters, digits or underscores joined by one hyphen: "Team-Mod" passes,
 /// "Team-Mod-1.0" fails.
 /// </summary>
 static bool ValidKey(string key) => Regex.IsMatch(key,"^[A-Za-z0-9_]+-[A-Za-z0-9_]+$");
 /// <summary>
 /// Yields each type before its nested types, so plugin attributes on nested classes are also seen.
 /// </summary>
 static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> types)
 { foreach(var type in types){ yield return type; foreach(var nested in Types(type.NestedTypes)) yield return nested; } }
 /// <summary>
 /// readManifest runs once for each accepted manifest.json candidate, and any exception it throws
 /// becomes a failure instead of ending the collection.
 /// </summary>
 public static ComponentDependencyGraph Collect(string root,Func<string,Manifest> readManifest,
  IEnumerable<ConfirmedFile>? confirmedFiles=null,string? gameRootPath=null)
 {
  var graph=new ComponentDependencyGraph(); var compare=StringComparer.OrdinalIgnoreCase;
  // Without an explicit game root, a loader root named BepInEx lies inside the game root.
  var loaderRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  // Root "/g/BepInEx" gives game root "/g" and Managed folder "/g/PEAK_Data/Managed"; a root with
  // any other name is itself the game root.
  var gameRoot=!string.IsNullOrEmpty(gameRootPath)?Path.GetFullPath(gameRootPath).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar):compare.Equals(Path.GetFileName(loaderRoot),"BepInEx")?Path.GetDirectoryName(loaderRoot)!:loaderRoot;
  var dataRoot=Path.Combine(gameRoot,"PEAK_Data"); var managedRoot=Path.Combine(dataRoot,"Managed");
  // Caches, per assembly name, either the identity read from Managed or the error text, so each
  // platform file is read at most once.
  var platform=new Dictionary<string,(AssemblyIdentity? Identity,string Error)>(compare);
  var files=new List<string>(); var scanFailures=new List<(string File,string Reason)>();
  // Only the loader directories are scanned; linked directories and files are rejected.
  void Scan(string directory)
  {
   try {
    if(!Directory.Exists(directory)) return;
    // A linked directory drops its whole subtree, and the failure is recorded against the
    // directory path.
    if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked component directory: "+directory);
    foreach(var file in Directory.GetFiles(directory)) {
     try {
      if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked component file: "+file);
      // Full paths are what Owners, the claims and the failure scopes compare, always
      // case-insensitively.
      files.Add(Path.GetFullPath(file));
     } catch(Exception ex) { scanFailures.Add((file,"Component scan: "+file+": "+ex.Message)); }
    }
    foreach(var child in Directory.GetDirectories(directory)) Scan(child);
   } catch(Exception ex) { scanFailures.Add((directory,"Component scan: "+directory+": "+ex.Message)); }
  }
  foreach(var relative in new[]{"core","patchers","plugins"}) Scan(Path.Combine(loaderRoot,relative));
  // A confirmed path remains a claim rather than ownership evidence.  Ownership
  // still comes only from manifest.json.
  bool IsManifestFile(string file)=>compare.Equals(Path.GetFileName(file),"manifest.json");
  var manifests=new Dictionary<string,Manifest>(compare); var manifestFailures=new List<(string File,string Reason)>();
  var claims=new Dictionary<string,HashSet<string>>(compare); var claimFailures=new List<(string File,string Key,string Reason)>();
  foreach(var confirmed in confirmedFiles ?? Array.Empty<ConfirmedFile>())
  {
   if(!ValidKey(confirmed.PackageKey)) { graph.AddFailure("Invalid confirmed package key: "+confirmed.PackageKey,"",""); continue; }
   var file=Path.GetFullPath(Path.Combine(root,confirmed.Path));
   // Claims on files outside the scanned set are dropped without any failure.
   if(!files.Contains(file,compare)) continue;
   if(!claims.TryGetValue(file,out var claim)) claims[file]=claim=new HashSet<string>(compare);
   // Several packages may claim one file, and each key counts once. The live hash is checked only
   // when a recorded hash is present.
   claim.Add(confirmed.PackageKey);
   // Verify the live file against the recorded hash; a mismatch is reported
   // as a failure of the claiming package.
   try { using var fs=File.OpenRead(file); using var sha=SHA256.Create(); var hash=BitConverter.ToString(sha.ComputeHash(fs)).Replace("-",""); if(confirmed.Hash.Length>0 && !compare.Equals(confirmed.Hash,hash)) claimFailures.Add((file,confirmed.PackageKey,"Confirmed file hash mismatch: "+file)); }
   catch(Exception ex) { claimFailures.Add((file,confirmed.PackageKey,"Cannot verify confirmed file: "+file+": "+ex.Message)); }
  }
  // Shortest paths come first, so a parent package directory is accepted before the manifests
  // nested inside it.
  var manifestFiles=files.Where(IsManifestFile).OrderBy(f=>f.Length); // outer package wins over nested shared folders
  foreach(var file in manifestFiles) {
   string directory=Path.GetDirectoryName(file)!;
   // With plugins/Team-Mod accepted, plugins/Team-Mod/lib/manifest.json is skipped, but
   // plugins/Team-Mod/Other-Lib/manifest.json is still read.
   if(manifests.Keys.Any(d=>directory.StartsWith(d+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))&&!ValidKey(Path.GetFileName(directory))) continue;
   // Maps the manifest's directory to its contents; an invalid key leaves that directory without a
   // manifest owner.
   try { var manifest=readManifest(file); if(!ValidKey(manifest.Key)) throw new IOException("Unconfirmed package identity: "+file); manifests[directory]=manifest; }
   catch(Exception ex){ manifestFailures.Add((file,"Manifest evidence: "+file+": "+ex.Message)); }
  }
  // Only a file with no owner becomes a component of its own.
  ComponentDependencyGraph.Component Component(string key,string relative){
   // An unowned "plugins/x.dll" gets the id "file:plugins/x.dll"; Locations gathers every relative
   // path attributed to the component.
   string id=key.Length>0?key:"file:"+relative;
   var component=graph.Components.FirstOrDefault(c=>compare.Equals(c.Id,id));
   if(component==null){ component=new ComponentDependencyGraph.Component{Id=id,PackageKey=key}; graph.Components.Add(component); }
   if(!component.Locations.Contains(relative,compare)) component.Locations.Add(relative);
   return component; }
  List<ComponentDependencyGraph.Component> Owners(string file)
  {
   // The innermost manifest directory owns the file; claims add further owners.
   var owner=manifests.Keys.Where(d=>file.StartsWith(d+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
    .OrderByDescending(d=>d.Length).FirstOrDefault();
   var key=owner==null?"":manifests[owner].Key;
   // The file must lie below the loader root: "C:\g\BepInEx\plugins\A\x.dll" becomes
   // "plugins/A/x.dll".
   string relative=file.Substring(loaderRoot.Length+1).Replace('\\','/');
   var allowed=claims.TryGetValue(file,out var usable)?new HashSet<string>(usable,compare):new HashSet<string>(compare);
   if(key.Length>0)allowed.Add(key); // direct ownership, not sharing
   // One component per distinct key. A file with a manifest owner and claims from other packages
   // gets several, and the main loop turns that into a shared node.
   if(allowed.Count>0)
    return allowed.Select(k=>Component(k,relative)).ToList();
   return new List<ComponentDependencyGraph.Component>{Component("",relative)};
  }
  // Registers every component and location first, so the failures attached next name existing
  // component ids.
  foreach(var file in files) Owners(file);
  // A failed loader root is reported once, without an owning component.
  foreach(var failure in scanFailures) if(new[]{"core","patchers","plugins"}.Any(a=>compare.Equals(failure.File,Path.Combine(loaderRoot,a)))) graph.AddFailure(failure.Reason,"",failure.File); else foreach(var component in Owners(failure.File)) graph.AddFailure(failure.Reason,component.Id,failure.File);
  // Claim failures go to the claiming key, which may differ from the file's manifest owner.
  foreach(var failure in claimFailures)graph.AddFailure(failure.Reason,failure.Key,failure.File);
  // A failed manifest leaves its directory unowned, so the failure goes to an outer package or to
  // a file: component.
  foreach(var failure in manifestFailures) foreach(var component in Owners(failure.File)) graph.AddFailure(failure.Reason,component.Id,failure.File);
  var metadata=new List<Metadata>();
  // Resolve references only from the loader core and the game's Managed folder.
  using DefaultAssemblyResolver resolver=new DefaultAssemblyResolver();
  // Clearing the default search directories limits Cecil's resolution to the two folders added
  // next.
  foreach(var directory in resolver.GetSearchDirectories()) resolver.RemoveSearchDirectory(directory);
  foreach(var directory in new[]{Path.Combine(loaderRoot,"core"),managedRoot}) if(Directory.Exists(directory))resolver.AddSearchDirectory(directory);
  foreach(var file in files)
  {
   var owners=Owners(file);
   // Owners always returns at least one component, so this index is valid.
   var owner=owners[0];
   // A shared file is a component boundary, not a truth evidence source. Keep
   // its assembly/GUID metadata, but depend on a separate non-owning component.
   if(owners.Count>1)
   { owner=new ComponentDependencyGraph.Component{Id="shared:"+file.Substring(loaderRoot.Length+1).Replace('\\','/')};
     graph.Components.Add(owner); foreach(var real in owners) graph.Edges.Add(new ComponentDependencyGraph.Edge{From=real.Id,To=owner.Id,Evidence="contains shared file "+file}); }
   // Files that are not assemblies stay as owned locations but add no metadata.
   if(!PluginFileNames.IsAssembly(file)) continue;
   try {
    var parameters=new ReaderParameters{ReadSymbols=false,AssemblyResolver=resolver};
    using var assembly=AssemblyDefinition.ReadAssembly(file,parameters);
    var item=new Metadata{Owner=owner,File=file};
    // Records the simple assembly name so that references by name can find this component.
    metadata.Add(item); owner.Assemblies.Add(assembly.Name.Name);
    // Every assembly reference is a hard requirement.
    foreach(var reference in assembly.MainModule.AssemblyReferences)
     item.Requirements.Add((reference.Name,"assembly ref",true,new AssemblyIdentity(reference)));
    // Only types carrying BepInPlugin contribute plugin GUIDs and dependencies.
    foreach(var type in Types(assembly.MainModule.Types))
    {
     var guidAttributes=type.CustomAttributes.Where(a=>a.AttributeType.FullName=="BepInEx.BepInPlugin").ToList();
     foreach(var attribute in guidAttributes){
      // Throwing here stops reading this assembly and leads to a failure, while the GUIDs and
      // requirements already recorded for it stay.
      if(attribute.ConstructorArguments.Count!=3) throw new IOException("Invalid BepInPlugin: "+file);
      owner.PluginGuids.Add((string)attribute.ConstructorArguments[0].Value);}
     // Dependency attributes on types without BepInPlugin are ignored.
     if(guidAttributes.Count==0) continue;
     foreach(var dependency in type.CustomAttributes.Where(a=>a.AttributeType.FullName=="BepInEx.BepInDependency"))
     {
      // If the second argument is a string, the dependency stays hard; only a numeric flag is
      // tested.
      var id=(string)dependency.ConstructorArguments[0].Value; bool weak=dependency.ConstructorArguments.Count>1 && dependency.ConstructorArguments[1].Value is not string && (Convert.ToInt32(dependency.ConstructorArguments[1].Value)&2)!=0;
      // A soft dependency flag makes the requirement non-hard.
      item.Requirements.Add((id,"BepInDependency",!weak,null));
     }
    }
   } catch(BadImageFormatException){ if(!NativePe(file)) foreach(var component in owners.Concat(new[]{owner}).Distinct()) graph.AddFailure("Unreadable component metadata: "+file,component.Id,file); }
   catch(Exception ex) { foreach(var component in owners.Concat(new[]{owner}).Distinct()) graph.AddFailure(file+": "+ex.Message,component.Id,file); }
  }
  // Manifest dependencies become hard edges of the manifest's components.
  foreach(var manifest in manifests)
  {
   // Resolving the manifest file itself gives its directory's key plus any claims on it, so each
   // of those components receives the dependency edges.
   var owners=Owners(Path.Combine(manifest.Key,"manifest.json"));
   foreach(var dependency in manifest.Value.Dependencies)
   {
    // Splits at the last hyphen: "Team-Mod-1.2.3" gives id "Team-Mod" and version "1.2.3". "Mod"
    // and "Team-Mod-latest" are reported as invalid for each owner.
    var i=dependency.LastIndexOf('-'); if(i<1||!Version.TryParse(dependency.Substring(i+1),out _)) { foreach(var component in owners) graph.AddFailure("Invalid manifest dependency: "+dependency,component.Id,manifest.Key); continue; }
    // Dependencies on the BepInEx pack itself are not component edges.
    var id=dependency.Substring(0,i); if(!id.Equals("BepInEx-BepInExPack",StringComparison.OrdinalIgnoreCase)&&!id.Equals("BepInEx-BepInExPack_PEAK",StringComparison.OrdinalIgnoreCase)) foreach(var peer in owners) Edge(peer.Id,id,"manifest "+dependency,true);
   }
  }
  // Each requirement links to the components providing it, or to a missing target.
  foreach(var item in metadata)
  foreach(var owner in new[]{item.Owner!})
   foreach(var requirement in item.Requirements)
   {
    // Assembly references match component assembly names and BepInDependency matches plugin GUIDs,
    // both case-insensitively.
    var targets=graph.Components.Where(c=>(requirement.Kind=="assembly ref"?c.Assemblies:c.PluginGuids).Contains(requirement.Name,compare)).ToList();
    if(requirement.Kind=="assembly ref"){ // a failed file of that assembly name also counts as a target
     // An unreadable file records no assembly name. Instead, a failure whose path, after
     // PluginFileNames.OriginalPath, ends in Name.dll adds that failure's component as a target.
     foreach(var failure in graph.FailureScopes.Where(f=>compare.Equals(Path.GetFileName(PluginFileNames.OriginalPath(f.Path)),requirement.Name+".dll")))
      { var target=graph.Components.FirstOrDefault(c=>compare.Equals(c.Id,failure.Node)); if(target!=null&&!targets.Contains(target))targets.Add(target); }
    }
    // Only assembly references carry an identity, so an unmatched BepInDependency goes straight to
    // a "missing:" edge. A platform match suppresses the edge, and a mismatch adds its reason to
    // the evidence.
    if(targets.Count==0) // an unmatched assembly reference may be satisfied by the game's own assembly
    { string reason=requirement.Kind; if(requirement.Identity!=null) { if(PlatformMatches(requirement.Identity!,out var error)) continue; reason+=" ["+error+"]"; } Edge(owner.Id,"missing:"+requirement.Name,reason,requirement.Hard); }
    else foreach(var target in targets) Edge(owner.Id,target.Id,requirement.Kind+" "+requirement.Name,requirement.Hard);
   }
  // A shared file "contains" every attributed component. It is one component,
  // not proof that those unrelated updates are dependencies of one another.
  foreach(var file in files) { var owners=Owners(file);
   // Each entry lists the real owner ids followed by the shared node id.
   if(owners.Count>1) graph.SharedFileOwners.Add(owners.Select(o=>o.Id).Concat(new[]{"shared:"+file.Substring(loaderRoot.Length+1).Replace('\\','/')}).ToArray());
  }
  return graph;
  bool PlatformMatches(AssemblyIdentity required,out string reason)
  {
   if(!platform.TryGetValue(required.Name,out var found))
   {
    try {
     // A name with a separator, a colon or an invalid file-name character is rejected before use
     // as a path, and that error is cached like any other.
     if(required.Name.Length==0||required.Name.IndexOfAny(new[]{'/','\\',':'})>=0||required.Name.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new IOException("Invalid platform assembly name");
     // GetAttributes throws on a missing folder, which is cached as "platform unavailable".
     foreach(var directory in new[]{gameRoot,dataRoot,managedRoot})
      if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked platform directory: "+directory);
     var path=Path.Combine(managedRoot,required.Name+".dll");
     if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked platform assembly: "+path);
     using var assembly=AssemblyDefinition.ReadAssembly(path,new ReaderParameters{ReadSymbols=false});
     found=(new AssemblyIdentity(assembly.Name),"");
    } catch(Exception ex) { found=(null,ex.Message); }
    platform[required.Name]=found;
   }
   if(found.Identity==null) { reason="platform unavailable for "+required+": "+found.Error; return false; }
   if(!required.Matches(found.Identity)) { reason="platform identity mismatch: required "+required+"; found "+found.Identity; return false; }
   reason=""; return true;
  }
  // Skips an edge whose endpoints (case-insensitive), evidence and hardness already exist, so
  // repeated owners and requirements give one edge.
  void Edge(string from,string to,string evidence,bool hard)
  { if(!graph.Edges.Any(e=>compare.Equals(e.From,from)&&compare.Equals(e.To,to)&&e.Evidence==evidence&&e.Hard==hard))
     graph.Edges.Add(new ComponentDependencyGraph.Edge{From=from,To=to,Evidence=evidence,Hard=hard}); }
 }
}
