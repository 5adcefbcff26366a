/*
 * Runs each launcher job end to end through the same public methods the window calls, each test
 * inside a Pack disposed by using. Launch starts the launcher assembly as its own process to check
 * an exit code and its error output, while the other tests call WindowsIntegration, Diagnostics
 * and pack.Store directly and assert on the files and state they leave.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Ixnefen.Tests {
    /// <summary>One test a job, through the launcher's own code as LauncherWindow.Run joins it.</summary>
    public class JobTests {
        /// <summary>
        /// Starts the launcher assembly as a process with the arguments joined by spaces, then
        /// returns its exit code and trimmed error output.
        /// </summary>
        static (int code, string error) Launch(params string[] args) {
            var start = new ProcessStartInfo(typeof(ManifestTrust).Assembly.Location, String.Join(" ", args)) {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var process = Process.Start(start)) {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, error.Trim());
            }
        }

        [Fact]
        public void ValidateManifestExitsZeroOrNamesTheBrokenRule() {
            using (var pack = new Pack()) {
                var files = Pack.Mods("1");
                var manifest = Pack.Manifest("r1", Pack.Build, files, Pack.Zip(files));
                var good = Path.Combine(pack.Folder, "good.json");
                File.WriteAllBytes(good, Json.Bytes(manifest));
                // A valid manifest exits 0 with nothing on the error stream.
                Assert.Equal((0, ""), Launch("--validate-manifest", good));

                // Changing only the archive path is enough to break a rule.
                manifest.archive.path = "/private/packs/other.zip";
                var bad = Path.Combine(pack.Folder, "bad.json");
                File.WriteAllBytes(bad, Json.Bytes(manifest));
                var result = Launch("--validate-manifest", bad);
                Assert.Equal(1, result.code);
                // A broken rule exits 1 and writes its code, then ": ".
                Assert.StartsWith("manifest-archive-invalid: ", result.error);
            }
        }

        [Fact]
        public void SetupFindsValheimSavesSettingsInstallsTheLoaderAndStartsOnTheProfile() {
            using (var pack = new Pack()) {
                var release = pack.Release("r1", Pack.Build, Pack.Mods("1"));
                // show rethrows and pick returns null, so any discovery or build failure fails the
                // test instead of looping.
                var game = WindowsIntegration.ChooseInstall(Pack.Build, () => WindowsIntegration.Discover(pack.Steam, null),
                    WindowsIntegration.CheckBuild, (e, retry, choose) => throw e, () => null);
                // Saving then reading back proves the DPAPI round trip for the same user.
                WindowsIntegration.SaveSettings(pack.Root, game, "secret");
                var settings = WindowsIntegration.ReadSettings(pack.Root);
                Assert.Equal("secret", WindowsIntegration.Unprotect(settings.serverPasswordDpapi));

                var result = pack.Install(release, true);
                Assert.Equal("r1", pack.Store.Current().releaseId);
                // The game folder's winhttp.dll holds the text from Mods("1"), so the loader came
                // from this release.
                Assert.Equal("loader 1", pack.Read(settings.steamGamePath, "winhttp.dll"));
                // Runs before GameProcess, which refuses a profile without the preloader.
                pack.Store.PrepareGeneratedCache(result.ProfilePath);
                var start = WindowsIntegration.GameProcess(settings.steamGamePath, result.ProfilePath);
                Assert.Equal(Path.Combine(game, "valheim.exe"), start.FileName);
                // The exact Doorstop argument string, with the preloader path quoted.
                Assert.Equal("--doorstop-enabled true --doorstop-target-assembly \"" +
                    Path.Combine(result.ProfilePath, "BepInEx", "core", "BepInEx.Preloader.dll") + "\"", start.Arguments);
            }
        }

        [Fact]
        public void PlayInstallsANewerReleaseAndKeepsTheLaunchedOneForRollBack() {
            using (var pack = new Pack()) {
                var first = pack.Install(pack.Release("r1", Pack.Build, Pack.Mods("1")), true);
                // Marking r1 as launched is what makes the next install record its profile as
                // previousProfile.
                pack.Store.MarkLaunched(first.Pointer);
                var second = pack.Install(pack.Release("r2", Pack.Build, Pack.Mods("2")), false);
                Assert.True(second.Changed);
                Assert.Equal("r2", pack.Store.Current().releaseId);
                Assert.Equal(first.Pointer.profile, pack.Store.Current().previousProfile);
                // The game folder's loader follows the newer release.
                Assert.Equal("loader 2", pack.Read(pack.Game, "winhttp.dll"));
            }
        }

        [Fact]
        public void RepairRestoresAChangedModFromTheStoredArchive() {
            using (var pack = new Pack()) {
                var installed = pack.Install(pack.Release("r1", Pack.Build, Pack.Mods("1")), true);
                File.WriteAllText(Path.Combine(installed.ProfilePath, "BepInEx", "plugins", "Mod.dll"), "changed");
                // An edited mod stops preparation with content-changed-locally.
                Assert.Equal("content-changed-locally", Assert.Throws<LauncherException>(() => pack.Store.PrepareGeneratedCache(installed.ProfilePath)).Code);

                // Repair rebuilds from the stored archive, so the mod reads "mod 1" again.
                var repaired = pack.Store.Repair(pack.Loader(true));
                pack.Store.PrepareGeneratedCache(repaired.ProfilePath);
                Assert.Equal("mod 1", pack.Read(repaired.ProfilePath, "BepInEx/plugins/Mod.dll"));
            }
        }

        [Fact]
        public void RollBackRestoresThePreviousReleaseWithTheSettingsCarriedOver() {
            using (var pack = new Pack()) {
                pack.Store.MarkLaunched(pack.Install(pack.Release("r1", Pack.Build, Pack.Mods("1")), true).Pointer);
                var second = pack.Install(pack.Release("r2", Pack.Build, Pack.Mods("2")), false);
                // A player setting added to r2's profile must survive the roll back to r1.
                File.AppendAllText(Path.Combine(second.ProfilePath, "BepInEx", "config", "mine.cfg"), "[Keys]\r\nJump = Space\r\n");

                var back = pack.Store.Rollback(pack.Loader(true));
                Assert.Equal("r1", pack.Store.Current().releaseId);
                // Rolling back also puts r1's loader back in the game folder.
                Assert.Equal("loader 1", pack.Read(pack.Game, "winhttp.dll"));
                Assert.Contains("Jump = Space", pack.Read(back.ProfilePath, "BepInEx/config/mine.cfg"));
            }
        }

        [Fact]
        public void DetailsOfAFailureWhileStagingCarryItsCodeStageBuildsAndLog() {
            using (var pack = new Pack()) {
                // The release needs build 20574141 and the installed Pack.Build compares lower, so
                // CheckBuild throws valheim-outdated.
                var error = Assert.Throws<LauncherException>(() => pack.Install(pack.Release("r1", "20574141", Pack.Mods("1")), true));
                // Log appends to a file in root, so the folder must exist first.
                Directory.CreateDirectory(pack.Root);
                WindowsIntegration.Log(pack.Root, "verifying-and-installing-pack", error);
                // Both builds come from the error's arguments, which CheckBuild set; the empty
                // snapshot and null count take the defaults, with the last 20 log lines.
                var details = Diagnostics.Details(pack.Root, "verifying-and-installing-pack", "r1", error, Errors.Display(error, null),
                    error.Arguments["steamBuild"], error.Arguments["requiredBuild"], new SteamSnapshot(), null);
                Assert.Contains("code: valheim-outdated\r\n", details);
                Assert.Contains("stage: verifying-and-installing-pack\r\n", details);
                Assert.Contains("steam build: " + Pack.Build + "\r\n", details);
                Assert.Contains("required build: 20574141\r\n", details);
                // The log line that Log wrote above appears in the log tail: stage, code, then
                // message.
                Assert.Contains("verifying-and-installing-pack valheim-outdated: Your Valheim is older", details);
            }
        }
    }
}
