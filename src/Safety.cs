/*
 * Guards a content installer with three layers. Safe keeps package names under a root, bounds
 * every read, and refuses any path that passes through a reparse point. ManifestTrust checks an
 * RSA-SHA256 signature over raw manifest bytes, parses them through Json, and validates every
 * field against Safe's rules and size caps. Network fetches content over HTTPS with a bearer
 * password, no redirects and a byte cap enforced by Safe.ReadBounded. Manifest bytes must pass
 * Verify before their archive path or file list is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Ixnefen {
    public static class Safe {
        /// <summary>
        /// Byte caps are 2 MiB for manifest bytes (also the JSON length limit), 25 MiB for the
        /// archive, and 256 MiB for each member and for the summed declared size of all members.
        /// </summary>
        public const int ManifestLimit = 2097152;
        public const int ArchiveLimit = 26214400;
        public const int ExpandedLimit = 268435456;
        /// <summary>
        /// These are the non-DLL extensions accepted under the payload folders, and the only ones
        /// accepted for mutable files. Path.GetExtension takes only the last extension, so
        /// "a.dll.txt" counts as ".txt", and matching ignores case.
        /// </summary>
        private static readonly HashSet<string> DataExtensions = new HashSet<string>(new[] { ".cfg", ".ini", ".json", ".yaml", ".yml", ".txt", ".md", ".xml", ".pdb", ".mdb", ".png", ".jpg", ".jpeg", ".assetbundle", ".bundle", ".dat", ".bin", ".bak", ".csv", ".ogg", ".wav" }, StringComparer.OrdinalIgnoreCase);

        public static string Hash(byte[] bytes) {
            using (var hash = SHA256.Create()) return Hex(hash.ComputeHash(bytes));
        }

        public static string HashFile(string path) {
            PathCheck(path);
            using (var input = File.OpenRead(path))
            using (var hash = SHA256.Create()) return Hex(hash.ComputeHash(input));
        }

        /// <summary>
        /// BitConverter gives "AB-CD-…", so removing dashes and lowercasing yields 64 lowercase hex
        /// characters for SHA-256, the form Digest accepts.
        /// </summary>
        private static string Hex(byte[] bytes) {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Only lowercase hex passes, so an uppercase digest fails here; Validate lowercases member
        /// digests for that reason.
        /// </summary>
        public static bool Digest(string value) {
            return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}$");
        }

        /// <summary>
        /// Walks from the full path up to the root, throwing linked-path at the first existing
        /// component that is a reparse point. Missing components are skipped, so a file about to be
        /// created passes if its existing ancestors are plain. GetDirectoryName returns null at the
        /// root, which ends the loop.
        /// </summary>
        public static void PathCheck(string path) {
            var current = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(current)) {
                try {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw Errors.Make("linked-path", "path", current);
                }
                catch (FileNotFoundException) {} catch (DirectoryNotFoundException) {}
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// Returns the name unchanged if valid. It rejects empty names, names over 220 characters,
        /// backslashes, rooted paths, and any segment that is empty (leading, trailing or doubled
        /// '/'), "." or "..", ends in a dot or space, or holds a control or reserved character. A
        /// segment is also refused if its stem before the first dot is a device name, as "con" in
        /// "BepInEx/con.txt".
        /// </summary>
        public static string Relative(string name) {
            if (String.IsNullOrEmpty(name) || name.Length > 220 || name.Contains('\\') || Path.IsPathRooted(name)) throw Errors.Make("package-path-invalid");
            foreach (var part in name.Split('/')) {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.Any(c => c < 32 || "<>:\"|?*".Contains(c)) || Regex.IsMatch(part.Split('.')[0].TrimEnd(' '), "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$", RegexOptions.IgnoreCase)) throw Errors.Make("package-path-unsafe");
            }
            return name;
        }

        /// <summary>
        /// The root gets exactly one trailing separator before the prefix test, so root "C:\game"
        /// does not admit "C:\game2\x". The combined result is then link-checked.
        /// </summary>
        public static string Under(string root, string relative) {
            Relative(relative);
            var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!combined.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw Errors.Make("package-path-escape");
            PathCheck(combined);
            return combined;
        }

        /// <summary>
        /// Lists files with an explicit stack instead of recursion, link-checking each entry before
        /// yielding it or descending. A missing root yields nothing, and a file root is an error.
        /// Because this is an iterator, all checks run on enumeration, not at the call.
        /// </summary>
        public static IEnumerable<string> Files(string root) {
            PathCheck(root);
            if (File.Exists(root)) throw Errors.Make("content-directory-expected");
            if (!Directory.Exists(root)) yield break;
            var pending = new Stack<string>(); pending.Push(root);
            while (pending.Count > 0) foreach (var entry in Directory.GetFileSystemEntries(pending.Pop())) {
                PathCheck(entry);
                if (Directory.Exists(entry)) pending.Push(entry); else yield return entry;
            }
        }

        /// <summary>
        /// Strips the root plus one separator and switches to '/', so root C:\g and path
        /// C:\g\BepInEx\a.dll give "BepInEx/a.dll". The path must lie under root.
        /// </summary>
        public static string Name(string root, string path) {
            return Path.GetFullPath(path).Substring(Path.GetFullPath(root).TrimEnd('\\').Length + 1).Replace('\\', '/');
        }

        /// <summary>
        /// Allows three fixed top-level files or names under four folders. DLLs are allowed outside
        /// the config folder only, and other files need a listed data extension, so
        /// "BepInEx/plugins/x.exe" is refused while "BepInEx/config/a.cfg" passes.
        /// </summary>
        public static bool PayloadAllowed(string name) {
            Relative(name);
            if (name == "winhttp.dll" || name == "doorstop_config.ini" || name == ".doorstop_version") return true;
            if (!new[] { "BepInEx/core/", "BepInEx/plugins/", "BepInEx/patchers/", "BepInEx/config/" }.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return false;
            var extension = Path.GetExtension(name);
            if (extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)) return !name.StartsWith("BepInEx/config/", StringComparison.OrdinalIgnoreCase);
            return DataExtensions.Contains(extension);
        }

        /// <summary>
        /// Only data-extension files under the config folder count as mutable.
        /// </summary>
        public static bool MutableAllowed(string name) {
            Relative(name);
            return name.StartsWith("BepInEx/config/", StringComparison.OrdinalIgnoreCase) && DataExtensions.Contains(Path.GetExtension(name));
        }

        public static byte[] ReadBounded(string path, int limit) {
            PathCheck(path);
            using (var input = File.OpenRead(path)) return ReadBounded(input, limit);
        }

        /// <summary>
        /// Copies in 64 KiB chunks and checks the running total before each write, so no more than
        /// limit bytes are ever buffered. Exactly limit bytes are accepted; one more throws
        /// size-limit-exceeded, whatever length the source claims.
        /// </summary>
        public static byte[] ReadBounded(Stream input, int limit) {
            using (var output = new MemoryStream()) {
                var buffer = new byte[65536]; int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) != 0) {
                    if (output.Length + count > limit) throw Errors.Make("size-limit-exceeded");
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// The path is checked again after CreateDirectory, because that call may have created
        /// ancestors the first check skipped as missing.
        /// </summary>
        public static void Write(string path, byte[] bytes) {
            PathCheck(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            PathCheck(path);
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Writes a uniquely named sibling .tmp file, then swaps it in with File.Replace if the
        /// target exists or File.Move otherwise, so the target holds either the old bytes or the
        /// complete new ones. The finally block removes the temp file if the swap did not consume
        /// it, including after a failed write.
        /// </summary>
        public static void Atomic(string path, byte[] bytes) {
            PathCheck(path);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Write(temporary, bytes); PathCheck(path);
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) { PathCheck(temporary); File.Delete(temporary); } }
        }

        /// <summary>
        /// Every entry is link-checked before it is touched, so a tree holding a reparse point
        /// stops with an error instead of being deleted through. Children go first because
        /// Directory.Delete without recursion needs an empty folder, and a missing root does
        /// nothing.
        /// </summary>
        public static void DeleteTree(string root) {
            PathCheck(root);
            if (!Directory.Exists(root)) return;
            foreach (var entry in Directory.GetFileSystemEntries(root)) { PathCheck(entry); if (Directory.Exists(entry)) DeleteTree(entry); else File.Delete(entry); }
            Directory.Delete(root);
        }
    }

    public sealed class ManifestTrust {
        /// <summary>
        /// A manifest whose minLauncherVersion exceeds this value is rejected as launcher-too-old.
        /// </summary>
        public const int ContentProtocolVersion = 4;
        private readonly string publicKey;

        /// <summary>
        /// Loads the key once to reject it early unless it is public-only and 2048 to 4096 bits.
        /// Only the XML string is kept and reloaded per verification, and PersistKeyInCsp = false
        /// keeps it out of the key store.
        /// </summary>
        public ManifestTrust(string publicKeyXml) {
            if (String.IsNullOrWhiteSpace(publicKeyXml)) throw Errors.Make("launcher-key-missing");
            using (var provider = new RSACryptoServiceProvider()) { provider.PersistKeyInCsp = false; provider.FromXmlString(publicKeyXml); if (!provider.PublicOnly || provider.KeySize < 2048 || provider.KeySize > 4096) throw Errors.Make("launcher-key-invalid"); }
            publicKey = publicKeyXml;
        }

        /// <summary>
        /// Sizes are bounded first, then the signature is checked over the raw bytes before any
        /// parsing. The 512-byte signature cap matches a key of at most 4096 bits. The bytes are
        /// then decoded as strict UTF-8, where invalid sequences throw, then deserialized and
        /// validated.
        /// </summary>
        public SignedRelease Verify(byte[] bytes, byte[] signature) {
            if (bytes == null || bytes.Length == 0 || bytes.Length > Safe.ManifestLimit || signature == null || signature.Length > 512) throw Errors.Make("manifest-size-invalid");
            using (var provider = new RSACryptoServiceProvider()) {
                provider.PersistKeyInCsp = false; provider.FromXmlString(publicKey);
                if (!provider.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), signature)) throw Errors.Make("manifest-signature-invalid");
            }
            var text = new UTF8Encoding(false, true).GetString(bytes);
            var manifest = Json.Read<Manifest>(text);
            Validate(manifest); return new SignedRelease(bytes, signature, manifest);
        }

        public static void Validate(Manifest m) {
            // This check runs first so a newer schema-1 manifest reports launcher-too-old rather
            // than a generic contract error.
            if (m != null && m.schema == 1 && m.minLauncherVersion > ContentProtocolVersion) throw Errors.Make("launcher-too-old");
            if (m == null || m.schema != 1 || m.minLauncherVersion < 1 || !Identifier(m.releaseId) || !Identifier(m.compatibilityId) || m.gameBuildId == null || !Regex.IsMatch(m.gameBuildId, "^[0-9]{1,20}$")) throw Errors.Make("manifest-contract-invalid");
            // The archive path must be built from its own digest, so digest d gives
            // "/private/packs/d.zip" and the address cannot differ from the content.
            if (m.archive == null || !Safe.Digest(m.archive.sha256) || m.archive.size < 1 || m.archive.size > Safe.ArchiveLimit || m.archive.path != "/private/packs/" + m.archive.sha256 + ".zip") throw Errors.Make("manifest-archive-invalid");
            if (m.files == null || m.files.Length == 0 || m.files.Length > 4096 || m.approvedConfig == null || m.approvedConfig.Count > 256) throw Errors.Make("manifest-inventory-invalid");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expanded = 0;
            foreach (var file in m.files) {
                // Duplicates are found ignoring case. The running total uses checked arithmetic
                // and the same 256 MiB cap, so two 200 MiB members fail even though each passes
                // alone.
                if (file == null || !Safe.PayloadAllowed(file.path) || !seen.Add(file.path) || file.size < 0 || file.size > Safe.ExpandedLimit || file.sha256 == null || !Regex.IsMatch(file.sha256, "^[a-fA-F0-9]{64}$")) throw Errors.Make("manifest-member-invalid");
                // Member digests are lowercased in place, which mutates the caller's manifest.
                file.sha256 = file.sha256.ToLowerInvariant(); expanded = checked(expanded + file.size); if (expanded > Safe.ExpandedLimit) throw Errors.Make("manifest-expanded-limit");
            }
            // Rejects a member that is also an ancestor folder of another, such as
            // "BepInEx/plugins/a" beside "BepInEx/plugins/a/b.dll", since one path cannot be both
            // a file and a folder.
            foreach (var path in seen) {
                var parent = path; while (parent.Contains('/')) { parent = parent.Substring(0, parent.LastIndexOf('/')); if (seen.Contains(parent)) throw Errors.Make("manifest-path-collision"); }
            }
            foreach (var approved in m.approvedConfig) {
                // Config names must end in .cfg and must not start with "BepInEx/", so they are
                // relative to the config folder.
                Safe.Relative(approved.Key); if (!approved.Key.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase) || approved.Key.StartsWith("BepInEx/", StringComparison.OrdinalIgnoreCase) || approved.Value == null) throw Errors.Make("manifest-config-path-invalid");
                // Section and key text may not contain newlines, brackets or '=', and values may
                // not contain newlines, so each entry stays on a single INI-style line.
                foreach (var section in approved.Value) { if (section.Value == null || section.Key.IndexOfAny(new[] { '\r', '\n', '[', ']' }) >= 0) throw Errors.Make("manifest-config-section-invalid"); foreach (var value in section.Value) { if (String.IsNullOrWhiteSpace(value.Key) || value.Key.IndexOfAny(new[] { '\r', '\n', '=' }) >= 0 || value.Value == null || value.Value.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw Errors.Make("manifest-config-value-invalid"); } }
            }
            Messages(m);
        }

        public static void Messages(Manifest m) {
            if (m.messages == null) return;
            // Overrides are optional and capped at 256. Each key must match Errors.CodePattern and
            // each value must pass Errors.ValidOverride.
            if (m.messages.Count > 256) throw Errors.Make("manifest-messages-invalid");
            foreach (var message in m.messages) if (!Errors.CodePattern.IsMatch(message.Key ?? "") || !Errors.ValidOverride(message.Value)) throw Errors.Make("manifest-messages-invalid");
        }

        private static bool Identifier(string text) { return text != null && text.Length <= 100 && Regex.IsMatch(text, "^[A-Za-z0-9][A-Za-z0-9._-]*$"); }

        public static string[] HookAssemblies(Manifest manifest) {
            // The HookGen setting is required only when a member with the patcher DLL's file name
            // sits under the patchers folder; otherwise the result is empty.
            var patcher = manifest.files.Any(f => f.path.StartsWith("BepInEx/patchers/", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(f.path).Equals("BepInEx.MonoMod.HookGenPatcher.dll", StringComparison.OrdinalIgnoreCase));
            if (!patcher) return new string[0];
            Dictionary<string, Dictionary<string, string>> file; Dictionary<string, string> section; string names;
            if (!manifest.approvedConfig.TryGetValue("HookGenPatcher.cfg", out file) || !file.TryGetValue("General", out section) || !section.TryGetValue("MMHOOKAssemblyNames", out names) || String.IsNullOrWhiteSpace(names)) throw Errors.Make("hookgen-config-missing");
            // TryGetValue uses each dictionary's own comparer, so this recount ignoring case
            // throws if names differing only in case would make the chosen entry ambiguous.
            if (manifest.approvedConfig.Keys.Count(k => k.Equals("HookGenPatcher.cfg", StringComparison.OrdinalIgnoreCase)) != 1 || file.Keys.Count(k => k.Equals("General", StringComparison.OrdinalIgnoreCase)) != 1 || section.Keys.Count(k => k.Equals("MMHOOKAssemblyNames", StringComparison.OrdinalIgnoreCase)) != 1) throw Errors.Make("hookgen-config-conflict");
            var assemblyNames = names.Split(',');
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (assemblyNames.Length > 64) throw Errors.Make("hookgen-too-many");
            // Entries are checked untrimmed, so "a.dll, b.dll" fails on the leading space in "
            // b.dll". Each entry must be a bare .dll file name, unique ignoring case.
            foreach (var raw in assemblyNames) { Safe.Relative(raw); if (raw.Length > 100 || !Regex.IsMatch(raw, "^[A-Za-z0-9_][A-Za-z0-9_.-]*\\.dll$") || !seen.Add(raw)) throw Errors.Make("hookgen-name-unsafe"); }
            return assemblyNames;
        }
    }

    public static class Json {
        private static System.Web.Script.Serialization.JavaScriptSerializer Serializer() {
            // A new serializer is made per call, with JSON length capped at the manifest limit and
            // nesting depth at 40.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Safe.ManifestLimit, RecursionLimit = 40 };
        }
        /// <summary>
        /// A leading byte-order mark is stripped before parsing.
        /// </summary>
        public static T Read<T>(string text) { return Serializer().Deserialize<T>(text.TrimStart('\uFEFF')); }
        public static T FileRead<T>(string path) { return Read<T>(new UTF8Encoding(false, true).GetString(Safe.ReadBounded(path, Safe.ManifestLimit))); }
        public static byte[] Bytes(object value) { return new UTF8Encoding(false).GetBytes(Serializer().Serialize(value)); }
    }

    public static class Network {
        public const string Origin = "https://packs.example";

        /// <summary>
        /// Only a path under /private/ with no backslash, query, fragment or percent sign is
        /// accepted. It is re-parsed against Origin, and the same authority, an unchanged path and
        /// no user info are required, so dot segments that Uri would normalise are refused.
        /// </summary>
        public static byte[] Download(string relative, string password, int cap, bool firstRun = false) {
            if (String.IsNullOrEmpty(relative) || !relative.StartsWith("/private/", StringComparison.Ordinal) || relative.Contains("\\") || relative.Contains("?") || relative.Contains("#") || relative.Contains("%")) throw Errors.Make("content-address-invalid");
            var uri = new Uri(Origin + relative);
            if (uri.GetLeftPart(UriPartial.Authority) != Origin || uri.AbsolutePath != relative || uri.UserInfo.Length != 0) throw Errors.Make("content-origin-invalid");
            // The password goes into a header, so CR or LF is refused to keep it on one header
            // line.
            if (String.IsNullOrWhiteSpace(password) || password.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw Errors.Make("password-empty");
            return Request(uri, password, cap, 20000, relative.StartsWith("/private/packs/", StringComparison.Ordinal), firstRun);
        }

        /// <summary>
        /// Forces TLS 1.2 process-wide, sends the password as a bearer token and disables
        /// redirects. A one-shot timer aborts the whole exchange after the timeout, besides Timeout
        /// and ReadWriteTimeout, which each bound a single call.
        /// </summary>
        internal static byte[] Request(Uri uri, string password, int cap, int timeoutMilliseconds, bool pack = false, bool firstRun = false) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false; request.Timeout = timeoutMilliseconds; request.ReadWriteTimeout = timeoutMilliseconds;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + password;
            using (new Timer(_ => request.Abort(), null, timeoutMilliseconds, Timeout.Infinite))
            try {
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    // With redirects off, a 3xx answer reaches here and any Location header is
                    // refused. ContentLength is -1 when unknown, so ReadBounded still enforces the
                    // cap.
                    if (response.Headers["Location"] != null) throw Errors.Make("download-redirect");
                    if (response.ContentLength > cap) throw Errors.Make("download-too-large");
                    if (response.StatusCode != HttpStatusCode.OK) throw Errors.Make("download-refused");
                    using (var input = response.GetResponseStream()) return Safe.ReadBounded(input, cap);
                }
            }
            catch (WebException exception) {
                // Error statuses arrive as WebException. Errors.Web converts the exception using
                // the pack and first-run flags, and any attached response is disposed before the
                // rethrow.
                var wrapped = Errors.Web(exception, pack, firstRun); if (exception.Response != null) exception.Response.Dispose(); throw wrapped;
            }
        }
    }
}
