/*
 * Keeps versioned content profiles under releases/ in an application root and records the active
 * profile, plus a fallback, in current.json. Install, Repair and Rollback all end in Stage. Stage
 * expands a signed archive into a temporary directory, carries config over from an existing
 * profile, verifies the result and stores the release files. It then moves the directory into
 * releases/ and rewrites the pointer atomically. The three entry points differ in where the
 * archive comes from and which profile becomes the fallback; Ini does the config merging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixnefen {
    public sealed class ContentStore {
        private readonly string root;
        private readonly ManifestTrust trust;
        /// <summary>
        /// The root is made absolute once, so later Safe.Under checks compare full paths.
        /// </summary>
        public ContentStore(string appRoot,ManifestTrust manifestTrust){root=Path.GetFullPath(appRoot);Safe.PathCheck(root);trust=manifestTrust??throw new ArgumentNullException(nameof(manifestTrust));}
        public string Root=>root;
        /// <summary>
        /// Null means no pointer yet. The Profile calls discard their results; they only reject
        /// stored names with separators before callers build paths from them.
        /// </summary>
        public Pointer Current(){var p=Path.Combine(root,"current.json");Safe.PathCheck(p);if(!File.Exists(p))return null;var pointer=Json.FileRead<Pointer>(p);if(pointer==null||(pointer.schema!=1&&pointer.schema!=2)||string.IsNullOrEmpty(pointer.profile))throw Errors.Make("pointer-invalid");Profile(pointer.profile);if(!string.IsNullOrEmpty(pointer.previousProfile))Profile(pointer.previousProfile);return pointer;}
        /// <summary>
        /// A profile name must be one non-empty path segment. ReadRelease caps release.json at
        /// Safe.ManifestLimit and release.sig at 512 bytes before verifying.
        /// </summary>
        public string Profile(string name){if(string.IsNullOrEmpty(name)||name.Contains('/')||name.Contains('\\'))throw Errors.Make("profile-invalid");return Safe.Under(Path.Combine(root,"releases"),name);}        public SignedRelease ReadRelease(string profile){return trust.Verify(Safe.ReadBounded(Path.Combine(profile,"release.json"),Safe.ManifestLimit),Safe.ReadBounded(Path.Combine(profile,"release.sig"),512));}
        /// <summary>
        /// Returns the signed winhttp.dll hashes of the active and previous profiles, skipping any
        /// profile without release.sig. SingleOrDefault throws if a manifest lists that path twice,
        /// and no pointer gives an empty array.
        /// </summary>
        public string[] AuthorizedLoaderHashes(){var pointer=Current();if(pointer==null)return new string[0];var values=new List<string>();foreach(var name in new[]{pointer.profile,pointer.previousProfile}.Where(n=>!string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase)){var profile=Profile(name);if(!File.Exists(Safe.Under(profile,"release.sig")))continue;var file=ReadRelease(profile).Manifest.files.SingleOrDefault(f=>f.path=="winhttp.dll");if(file!=null)values.Add(file.sha256);}return values.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();}
        public Dictionary<string,string> RetainedMessages(){try{var pointer=Current();return pointer==null?null:ReadRelease(Profile(pointer.profile)).Manifest.messages;}catch{return null;}}
        public sealed class EmbeddedManifest{public int schema;public string platform;public string game_version;public int network_version;public FileSpec[] files;}
        /// <summary>
        /// When this release is already active, the stored bytes must match exactly or
        /// release-id-conflict is thrown. An intact profile without repair only gets approved
        /// config reapplied and reports Action None. Otherwise it is restaged from its stored
        /// source.zip without downloading, keeping the existing fallback.
        /// </summary>
        public PackResult Install(SignedRelease candidate,Func<ArchiveSpec,byte[]> download,bool repair,Func<string,Manifest,InstallTransaction> beforePromote){var verified=trust.Verify(candidate.Bytes,candidate.Signature);var manifest=verified.Manifest;var pointer=Current();var current=pointer==null?null:Profile(pointer.profile);if(pointer!=null&&pointer.releaseId==manifest.releaseId&&File.Exists(Safe.Under(current,"release.sig"))){if(!ReadRelease(current).Bytes.SequenceEqual(verified.Bytes))throw Errors.Make("release-id-conflict");if(!repair&&VerifyProfile(current,manifest)){ApplyConfig(current,manifest);return new PackResult{Action="None",Changed=false,ProfilePath=current,Pointer=pointer};}return Stage(verified,Safe.ReadBounded(Path.Combine(current,"source.zip"),Safe.ArchiveLimit),current,pointer.previousProfile,"Repair",beforePromote);}
            // The active profile becomes the fallback only if it was launched or the pointer is
            // schema 1; otherwise the older fallback is kept.
            var previous=pointer==null?null:pointer.launched||pointer.schema==1?pointer.profile:pointer.previousProfile;return Stage(verified,download(manifest.archive),current,previous,"Install",beforePromote);
        }
        /// <summary>
        /// Restores the fallback release from its stored archive and carries config over from the
        /// active profile. The active profile becomes the new fallback only if it was launched.
        /// </summary>
        public PackResult Rollback(Func<string,Manifest,InstallTransaction> beforePromote){var pointer=Current();if(pointer==null||string.IsNullOrEmpty(pointer.previousProfile))throw Errors.Make("no-previous-release");var old=Profile(pointer.previousProfile);var release=ReadRelease(old);return Stage(release,Safe.ReadBounded(Path.Combine(old,"source.zip"),Safe.ArchiveLimit),Profile(pointer.profile),pointer.launched?pointer.profile:pointer.previousProfile,"Rollback",beforePromote);}
        public PackResult Repair(Func<string,Manifest,InstallTransaction> beforePromote){var pointer=Current();if(pointer==null)throw Errors.Make("nothing-to-repair");var active=Profile(pointer.profile);var release=ReadRelease(active);return Stage(release,Safe.ReadBounded(Path.Combine(active,"source.zip"),Safe.ArchiveLimit),active,pointer.previousProfile,"Repair",beforePromote);}
        /// <summary>
        /// The order matters: expand, carry config over, apply approved config, verify, then store
        /// the release files so that Repair or Rollback can later restage without downloading.
        /// </summary>
        private PackResult Stage(SignedRelease release,byte[] archive,string old,string previous,string action,Func<string,Manifest,InstallTransaction> beforePromote){
            Safe.PathCheck(root);Directory.CreateDirectory(root);var stage=Safe.Under(root,".stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);string promoted=null;var committed=false;
            // Each promotion gets a new releaseId--guid directory, so restaging never overwrites
            // the live profile. The pointer is written before tx.Commit, so if Commit fails the
            // new profile stays active and its directory is kept. A failure before that point lets
            // finally delete the stage and any promoted directory.
            try{Expand(release.Manifest,archive,stage);Migrate(old,stage,release.Manifest);ApplyConfig(stage,release.Manifest);if(!VerifyProfile(stage,release.Manifest))throw Errors.Make("staged-verification-failed");Safe.Write(Path.Combine(stage,"release.json"),release.Bytes);Safe.Write(Path.Combine(stage,"release.sig"),release.Signature);Safe.Write(Path.Combine(stage,"source.zip"),archive);using(var tx=beforePromote==null?null:beforePromote(stage,release.Manifest)){var name=release.Manifest.releaseId+"--"+Guid.NewGuid().ToString("N");var final=Profile(name);Directory.CreateDirectory(Path.GetDirectoryName(final));Safe.PathCheck(stage);Safe.PathCheck(final);Directory.Move(stage,final);promoted=final;var pointer=new Pointer{releaseId=release.Manifest.releaseId,compatibilityId=release.Manifest.compatibilityId,profile=name,previousProfile=previous,launched=false};Safe.Atomic(Path.Combine(root,"current.json"),Json.Bytes(pointer));committed=true;if(tx!=null)tx.Commit();return new PackResult{Action=action,Changed=true,ProfilePath=final,Pointer=pointer};}
            }finally{if(Directory.Exists(stage))Safe.DeleteTree(stage);if(!committed&&promoted!=null&&Directory.Exists(promoted))Safe.DeleteTree(promoted);}
        }
        /// <summary>
        /// Throws pointer-changed if another install replaced the profile after expected was read.
        /// Schema 2 makes Install honour the launched flag instead of treating the profile as
        /// launched.
        /// </summary>
        public void MarkLaunched(Pointer expected){var pointer=Current();if(pointer==null||pointer.profile!=expected.profile)throw Errors.Make("pointer-changed");pointer.launched=true;pointer.schema=2;Safe.Atomic(Path.Combine(root,"current.json"),Json.Bytes(pointer));}
        public void Expand(Manifest manifest,byte[] archive,string stage){
            if(archive.Length!=manifest.archive.size||Safe.Hash(archive)!=manifest.archive.sha256)throw Errors.Make("archive-integrity");
            var files=manifest.files.ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
            // Only pack-manifest.json may be extra, so a manifest of 3 files needs exactly 4
            // entries.
            using(var input=new MemoryStream(archive))using(var zip=new ZipArchive(input,ZipArchiveMode.Read)){if(zip.Entries.Count!=files.Count+1)throw Errors.Make("archive-inventory");
                // Rejects duplicate normalized names, directory entries, Unix symlink modes
                // (0xA000 in the high attribute bits) and the Windows reparse-point attribute
                // (0x400). Declared sizes are summed with overflow checks against the fixed
                // expansion cap.
                foreach(var entry in zip.Entries){var name=Safe.Relative(entry.FullName);if(!seen.Add(name))throw Errors.Make("archive-entry-unsafe");if(entry.FullName.EndsWith("/")||(((entry.ExternalAttributes>>16)&0xF000)==0xA000)||((entry.ExternalAttributes&0x400)!=0))throw Errors.Make("archive-entry-unsafe");total=checked(total+entry.Length);if(total>270532608L)throw Errors.Make("archive-expansion-limit");FileSpec spec;
                    // Decoded as strict UTF-8. It must list each signed file once, with equal size
                    // and hash, and it is only checked, never written to the stage.
                    if(name=="pack-manifest.json"){using(var st=entry.Open()){var bytes=Safe.ReadBounded(st,Safe.ManifestLimit);var embedded=Json.Read<EmbeddedManifest>(new UTF8Encoding(false,true).GetString(bytes));if(embedded==null||embedded.schema!=1||embedded.platform!="client"||string.IsNullOrWhiteSpace(embedded.game_version)||embedded.network_version<1||embedded.files==null||embedded.files.Length!=files.Count)throw Errors.Make("embedded-manifest-invalid");var identities=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var file in embedded.files){FileSpec expected;if(file==null||!identities.Add(Safe.Relative(file.path))||!files.TryGetValue(file.path,out expected)||expected.size!=file.size||!string.Equals(expected.sha256,file.sha256,StringComparison.OrdinalIgnoreCase))throw Errors.Make("embedded-inventory-mismatch");}continue;}}
                    // The lookup ignores case, but the name must then equal the signed path
                    // exactly. Reads stop at the signed size and are rechecked, so an entry whose
                    // header understates its data fails.
                    if(!files.TryGetValue(name,out spec)||name!=spec.path||entry.Length!=spec.size)throw Errors.Make("archive-member-metadata");using(var es=entry.Open()){var output=Safe.ReadBounded(es,checked((int)spec.size));if(output.Length!=spec.size||Safe.Hash(output)!=spec.sha256)throw Errors.Make("archive-member-integrity");Safe.Write(Safe.Under(stage,name),output);}}}
            if(!seen.Contains("pack-manifest.json")||files.Keys.Any(k=>!seen.Contains(k)))throw Errors.Make("archive-member-missing");}
        /// <summary>
        /// Missing or altered signed files return false, but an unrecognized extra file throws
        /// profile-unexpected-file instead.
        /// </summary>
        public bool VerifyProfile(string profile,Manifest manifest){
            var hookAssemblies=new HashSet<string>(ManifestTrust.HookAssemblies(manifest).Select(n=>"BepInEx/plugins/MMHOOK/MMHOOK_"+n),StringComparer.OrdinalIgnoreCase);
            foreach(var spec in manifest.files){
                var path=Safe.Under(profile,spec.path);
                // Config is skipped because Migrate and ApplyConfig rewrite it, so its bytes no
                // longer match the signed hash.
                if(spec.path.StartsWith("BepInEx/config/",StringComparison.OrdinalIgnoreCase))
                    continue;
                if(!File.Exists(path)||new FileInfo(path).Length!=spec.size||Safe.HashFile(path)!=spec.sha256)return false;
            }
            var expected=new HashSet<string>(manifest.files.Select(f=>f.path),StringComparer.OrdinalIgnoreCase);
            foreach(var file in Safe.Files(profile)){
                var name=Safe.Name(profile,file);
                if(!expected.Contains(name)&&name!="release.json"&&name!="release.sig"&&name!="source.zip"&&!Safe.MutableAllowed(name)&&!Generated(name)&&!hookAssemblies.Contains(name))throw Errors.Make("profile-unexpected-file","name",name);
            }
            return true;
        }
        /// <summary>
        /// Requires an unmodified profile, then deletes unsigned hook assemblies and returns their
        /// count. They are collected before ApplyConfig runs and deleted after it.
        /// </summary>
        public int PrepareGeneratedCache(string profile){var signed=ReadRelease(profile);if(!VerifyProfile(profile,signed.Manifest))throw Errors.Make("content-changed-locally");var hookAssemblies=new HashSet<string>(ManifestTrust.HookAssemblies(signed.Manifest).Select(n=>"BepInEx/plugins/MMHOOK/MMHOOK_"+n),StringComparer.OrdinalIgnoreCase);var expected=new HashSet<string>(signed.Manifest.files.Select(f=>f.path),StringComparer.OrdinalIgnoreCase);var removals=new List<string>();foreach(var file in Safe.Files(profile)){var name=Safe.Name(profile,file);if(expected.Contains(name))continue;if(GeneratedHook(name)||hookAssemblies.Contains(name))removals.Add(file);}ApplyConfig(profile,signed.Manifest);foreach(var file in removals){Safe.PathCheck(file);File.Delete(file);}return removals.Count;}
        private static bool GeneratedHook(string name)=>name=="BepInEx/plugins/MMHOOK/MMHOOK_Assembly-CSharp.dll"||Regex.IsMatch(name,"^BepInEx/plugins/MMHOOK/MMHOOK_assembly_(googleanalytics|guiutils|lux|postprocessing|simplemeshcombine|sunshafts|utils|valheim)\\.dll$");
        /// <summary>
        /// Runtime outputs that VerifyProfile tolerates, for example
        /// preloader_12345678_123456_123.log.
        /// </summary>
        private static bool Generated(string name)=>name=="BepInEx/LogOutput.log"||name=="unity.log"||Regex.IsMatch(name,"^preloader_[0-9]{8}_[0-9]{6}_[0-9]{3}\\.log$")||name=="BepInEx/cache/chainloader_typeloader.dat"||name=="BepInEx/cache/harmony_interop_cache.dat"||GeneratedHook(name);
        /// <summary>
        /// Only MutableAllowed files under the old BepInEx/config are considered. A .cfg that the
        /// release also ships is merged with the user's values laid over it, so user settings win
        /// and newly shipped keys survive. Other files are copied only if the release does not ship
        /// them, and a missing old profile carries nothing over.
        /// </summary>
        private void Migrate(string old,string stage,Manifest release){if(old==null||!Directory.Exists(old))return;var config=Path.Combine(old,"BepInEx","config");var shipped=new HashSet<string>(release.files.Select(f=>f.path),StringComparer.OrdinalIgnoreCase);foreach(var file in Safe.Files(config)){var name=Safe.Name(old,file);if(!Safe.MutableAllowed(name))continue;var dst=Safe.Under(stage,name);if(Path.GetExtension(name).Equals(".cfg",StringComparison.OrdinalIgnoreCase)&&File.Exists(dst)){var map=Ini.Read(dst);Ini.Overlay(map,Ini.Read(file));Ini.Write(dst,map);}else if(!shipped.Contains(name))Safe.Write(dst,Safe.ReadBounded(file,2097152));}}
        private void ApplyConfig(string profile,Manifest release){var hooks=ManifestTrust.HookAssemblies(release);
            // Approved values override migrated user values, and a missing file is created.
            foreach(var entry in release.approvedConfig){var dst=Safe.Under(profile,"BepInEx/config/"+entry.Key);var map=Ini.Read(dst);Ini.Overlay(map,entry.Value);Ini.Write(dst,map);}
            // When this plugin config exists, its blueprint directories are pinned to
            // data/blueprints under root, outside any profile, so they persist across releases.
            var plan=Safe.Under(profile,"BepInEx/config/marcopogo.PlanBuild.cfg");if(File.Exists(plan)){var map=Ini.Read(plan);var blueprints=Safe.Under(root,"data/blueprints");Directory.CreateDirectory(blueprints);Ini.Overlay(map,new Dictionary<string,Dictionary<string,string>>{{"Directories",new Dictionary<string,string>{{"Search directory",blueprints},{"Save directory",blueprints}}}});Ini.Write(plan,map);}
        }
    }

    public static class Ini {
        /// <summary>
        /// Reads strict UTF-8 and drops a leading BOM; trimming removes the \r of CRLF lines. Keys
        /// before any header go to the empty-name section, and splitting at the first '=' keeps the
        /// rest, so 'a = b=c' gives key a, value b=c. A repeated key keeps its last value, and a
        /// missing file gives an empty map.
        /// </summary>
        public static Dictionary<string,Dictionary<string,string>> Read(string path){var r=new Dictionary<string,Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase);Safe.PathCheck(path);if(!File.Exists(path))return r;var current="";string[] lines=new UTF8Encoding(false,true).GetString(Safe.ReadBounded(path,2097152)).TrimStart('\uFEFF').Split('\n');foreach(var raw in lines){var line=raw.Trim();if(line.StartsWith("[")&&line.EndsWith("]")){current=line.Substring(1,line.Length-2);if(!r.ContainsKey(current))r[current]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);continue;}if(line.Length==0||line.StartsWith("#")||line.StartsWith(";")||!line.Contains('='))continue;if(!r.ContainsKey(current))r[current]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var i=line.IndexOf('=');r[current][line.Substring(0,i).Trim()]=line.Substring(i+1).Trim();}return r;}
        public static void Overlay(Dictionary<string,Dictionary<string,string>> map,Dictionary<string,Dictionary<string,string>> overlay){foreach(var section in overlay){if(!map.ContainsKey(section.Key))map[section.Key]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var value in section.Value)map[section.Key][value.Key]=value.Value;}}
        /// <summary>
        /// Writes sections and keys in ordinal order, with the empty-name section first and without
        /// a header, CRLF line endings and no BOM; comments are not kept. The file is rewritten
        /// only when the bytes differ.
        /// </summary>
        public static void Write(string path,Dictionary<string,Dictionary<string,string>> map){var b=new StringBuilder();foreach(var section in map.OrderBy(s=>s.Key,StringComparer.Ordinal)){if(section.Key.Length>0)b.Append('[').Append(section.Key).Append("]\r\n");foreach(var value in section.Value.OrderBy(k=>k.Key,StringComparer.Ordinal))b.Append(value.Key).Append(" = ").Append(value.Value).Append("\r\n");b.Append("\r\n");}var bytes=new UTF8Encoding(false).GetBytes(b.ToString());Safe.PathCheck(path);if(!File.Exists(path)||!Safe.ReadBounded(path,2097152).SequenceEqual(bytes))Safe.Atomic(path,bytes);}
    }
}
