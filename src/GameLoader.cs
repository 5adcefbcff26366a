using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixnefen {
    /// <summary>
    /// Puts the release's Doorstop loader into the game folder, so that valheim.exe loads BepInEx
    /// from the profile. The transaction's undo puts the game folder back as it was.
    /// </summary>
    public static class GameLoader {
        private static readonly string[] LoaderNames = { "winhttp.dll", "doorstop_config.ini", ".doorstop_version" };
        private static readonly string[] OtherProxies = { "winmm.dll", "version.dll" };

        /// <summary>
        /// The checks run before anything is touched. A null backup folder takes a new dated one
        /// under root, where the game folder's loader files and an old in-place BepInEx go.
        /// </summary>
        public static InstallTransaction Prepare(string gamePath, string profile, Manifest manifest, string root, bool install, string backup, string[] authorizedHashes) {
            // Only the three loader files are top-level payload, so these are the release's loader.
            var loader = manifest.files.Where(f => !f.path.Contains('/')).ToArray();
            var proxy = loader.FirstOrDefault(f => f.path == "winhttp.dll");
            if (proxy == null) throw Errors.Make("manifest-no-loader");
            var legacy = Path.Combine(gamePath, "BepInEx");
            if (File.Exists(legacy)) throw Errors.Make("legacy-bepinex-file");
            foreach (var name in OtherProxies) if (File.Exists(Path.Combine(gamePath, name))) throw Errors.Make("unknown-mod-loader", "file", name);
            var present = Path.Combine(gamePath, proxy.path);
            if (File.Exists(present)) {
                var hash = Safe.HashFile(present);
                if (hash != proxy.sha256 && !authorizedHashes.Contains(hash, StringComparer.OrdinalIgnoreCase)) throw Errors.Make("unknown-loader-version");
            } else if (!install) throw Errors.Make("loader-setup-needed");
            var moveLegacy = Directory.Exists(legacy);
            if (!moveLegacy && loader.All(f => File.Exists(Path.Combine(gamePath, f.path)) && Safe.HashFile(Path.Combine(gamePath, f.path)) == f.sha256)) return new InstallTransaction(null);

            var folder = backup ?? Path.Combine(root, "backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
            var saved = Path.Combine(folder, "loader");
            var legacyBackup = Path.Combine(folder, "BepInEx");
            var written = new List<string>();
            var moved = false;
            var transaction = new InstallTransaction(() => {
                try {
                    foreach (var name in written) {
                        var target = Path.Combine(gamePath, name);
                        if (File.Exists(Path.Combine(saved, name))) File.Copy(Path.Combine(saved, name), target, true); else if (File.Exists(target)) File.Delete(target);
                    }
                    if (moved) MoveTree(legacyBackup, legacy);
                } catch (Exception e) { throw Errors.Make("loader-recovery-incomplete", e, "backup", saved, "legacyBackup", moved ? legacyBackup : ""); }
            });
            try {
                Safe.PathCheck(gamePath); Safe.PathCheck(folder);
                foreach (var name in LoaderNames.Where(n => File.Exists(Path.Combine(gamePath, n)))) {
                    Directory.CreateDirectory(saved);
                    File.Copy(Path.Combine(gamePath, name), Path.Combine(saved, name), true);
                }
                // Marked before the move, so a move that stops halfway is undone too.
                if (moveLegacy) { moved = true; MoveTree(legacy, legacyBackup); }
                foreach (var file in loader) {
                    var target = Path.Combine(gamePath, file.path);
                    written.Add(file.path);
                    Safe.Write(target, Safe.ReadBounded(Safe.Under(profile, file.path), checked((int)file.size)));
                    if (Safe.HashFile(target) != file.sha256) throw Errors.Make("loader-integrity");
                }
                return transaction;
            } catch { transaction.Dispose(); throw; }
        }

        /// <summary>Copy then delete, since the game and the app folder may sit on different drives.</summary>
        private static void MoveTree(string from, string to) {
            foreach (var file in Safe.Files(from).ToList()) {
                var target = Path.Combine(to, Safe.Name(from, file).Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Safe.DeleteTree(from);
        }
    }
}
