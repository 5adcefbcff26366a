/*
 * Builds the fixtures the tests run against: a fresh temporary folder holding an app root and a
 * fake Steam library with the game installed, plus helpers that make signed releases. A Pack first
 * lays the Steam app manifest, then builds ManifestTrust from a process-wide RSA key and a
 * ContentStore over the app root. Release zips a file map together with an embedded inventory,
 * signs the manifest and verifies it back into a SignedRelease. Install hands that release to the
 * store along with the same loader the launcher uses. Dispose deletes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Ixnefen.Tests {
    /// <summary>A signed release made with a test key pair.</summary>
    sealed class Made {
        /// <summary>
        /// The verified release, whose manifest names Archive by its size and hash.
        /// </summary>
        public SignedRelease Release;
        /// <summary>
        /// Zip bytes holding Files plus pack-manifest.json.
        /// </summary>
        public byte[] Archive;
        public Dictionary<string, byte[]> Files;
    }

    /// <summary>An app folder and a Steam library with Valheim in it, in a temporary folder, and a test key.</summary>
    sealed class Pack : IDisposable {
        public const string Build = "20574140";
        /// <summary>
        /// A new GUID for each Pack, so each instance works in its own folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ixnefen-" + Guid.NewGuid().ToString("N"));
        public readonly string Root, Steam, Game;
        /// <summary>
        /// Static, so every Pack in the process signs with one key pair and gives ManifestTrust one
        /// public key; Sign takes a lock on it so concurrent tests use it one at a time.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        static readonly string PublicKey = Key.ToXmlString(false);
        public readonly ManifestTrust Trust;
        public readonly ContentStore Store;

        public Pack() {
            Root = Path.Combine(Folder, "app");
            Steam = Path.Combine(Folder, "steam");
            Game = Path.Combine(Steam, "steamapps", "common", "Valheim");
            // Creating the game folder also creates steamapps, which LaySteam writes into next.
            Directory.CreateDirectory(Game);
            File.WriteAllText(Path.Combine(Game, "valheim.exe"), "game");
            // The default state is the pack's build, flags "4", target "0" and no beta key, which
            // is the row the CheckBuild test expects to pass.
            LaySteam(Build, "4", "0", "");
            Trust = new ManifestTrust(PublicKey);
            Store = new ContentStore(Root, Trust);
        }

        /// <summary>
        /// Rewrites the app manifest in Steam's quoted key-value text, so tests can set the
        /// installed build, state flags, target build and beta key.
        /// </summary>
        public void LaySteam(string build, string flags, string target, string beta) {
            File.WriteAllText(Path.Combine(Steam, "steamapps", "appmanifest_892970.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\"892970\"\n\t\"StateFlags\"\t\"" + flags + "\"\n\t\"installdir\"\t\"Valheim\"\n\t\"buildid\"\t\"" + build +
                "\"\n\t\"TargetBuildID\"\t\"" + target + "\"\n\t\"UserConfig\"\n\t{\n\t\t\"BetaKey\"\t\"" + beta + "\"\n\t}\n}\n");
        }

        /// <summary>The loader that LauncherWindow.Run hands to ContentStore.</summary>
        public Func<string, Manifest, InstallTransaction> Loader(bool install) {
            // The build check runs first, so a mismatched Steam build fails before
            // GameLoader.Prepare is called.
            return (profile, manifest) => {
                WindowsIntegration.CheckBuild(Game, manifest.gameBuildId);
                return GameLoader.Prepare(Game, profile, manifest, Root, install, null, Store.AuthorizedLoaderHashes());
            };
        }

        /// <summary>
        /// The download callback ignores its argument and hands back the archive made with the
        /// release.
        /// </summary>
        public PackResult Install(Made made, bool install) { return Store.Install(made.Release, a => made.Archive, install, Loader(install)); }

        public static Dictionary<string, byte[]> Mods(string tag) {
            // The tag changes the loader, the plugin and the config value, so Mods("1") and
            // Mods("2") make different releases; for example, Mods("1") gives mod.cfg the text
            // "[General]\r\nSpeed = 1\r\n".
            return new Dictionary<string, byte[]> {
                { "winhttp.dll", Encoding.UTF8.GetBytes("loader " + tag) },
                { "doorstop_config.ini", Encoding.UTF8.GetBytes("[General]\r\nenabled = true\r\n") },
                { "BepInEx/core/BepInEx.Preloader.dll", Encoding.UTF8.GetBytes("preloader") },
                { "BepInEx/plugins/Mod.dll", Encoding.UTF8.GetBytes("mod " + tag) },
                { "BepInEx/config/mod.cfg", Encoding.UTF8.GetBytes("[General]\r\nSpeed = " + tag + "\r\n") },
            };
        }

        public static FileSpec[] Specs(IDictionary<string, byte[]> files) {
            return files.Select(f => new FileSpec { path = f.Key, size = f.Value.Length, sha256 = Safe.Hash(f.Value) }).ToArray();
        }

        public static byte[] Embedded(IDictionary<string, byte[]> files) {
            // The inventory carried inside the archive: it lists the same specs as the signed
            // manifest and uses Build as game_version.
            return Json.Bytes(new ContentStore.EmbeddedManifest { schema = 1, platform = "client", game_version = Build, network_version = 1, files = Specs(files) });
        }

        public static byte[] Zip(IDictionary<string, byte[]> entries) {
            using (var output = new MemoryStream()) {
                // leaveOpen is true and ToArray runs only after the archive is disposed, because
                // the zip directory is written on dispose; bytes read earlier would be an
                // incomplete zip.
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                    foreach (var entry in entries) using (var stream = zip.CreateEntry(entry.Key).Open()) stream.Write(entry.Value, 0, entry.Value.Length);
                return output.ToArray();
            }
        }

        /// <summary>A manifest that passes ManifestTrust.Validate, for the files and archive given.</summary>
        public static Manifest Manifest(string id, string build, IDictionary<string, byte[]> files, byte[] archive) {
            // The archive path embeds the same digest as sha256, so the two agree unless a test
            // changes one of them.
            var digest = Safe.Hash(archive);
            return new Manifest { schema = 1, releaseId = id, compatibilityId = "ixnefen", minLauncherVersion = 4, gameBuildId = build,
                archive = new ArchiveSpec { path = "/private/packs/" + digest + ".zip", size = archive.Length, sha256 = digest },
                files = Specs(files), approvedConfig = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>() };
        }

        public static byte[] Sign(byte[] bytes) { lock (Key) return Key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")); }

        public Made Release(string id, string build, Dictionary<string, byte[]> files, Action<Manifest> change = null) {
            // pack-manifest.json goes into the archive but not into the manifest's file list.
            var archive = Zip(new Dictionary<string, byte[]>(files) { { "pack-manifest.json", Embedded(files) } });
            var manifest = Manifest(id, build, files, archive);
            // Changes run before serialization, so they become part of what is signed and
            // verified.
            if (change != null) change(manifest);
            var bytes = Json.Bytes(manifest);
            return new Made { Release = Trust.Verify(bytes, Sign(bytes)), Archive = archive, Files = files };
        }

        /// <summary>
        /// Names use forward slashes, as manifests do, and are turned into the platform's separator
        /// here.
        /// </summary>
        public string Read(string folder, string name) { return File.ReadAllText(Path.Combine(folder, name.Replace('/', Path.DirectorySeparatorChar))); }

        public void Dispose() { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
    }
}
