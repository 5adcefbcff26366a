/*
 * Exercises the Windows-side helpers: finding the game across Steam libraries and letting the
 * player pick a folder, and judging Steam's installed build against a release. It also covers
 * reading settings, the order of Steam state problems, building the game launch, the
 * single-instance lock and leftover environment variables. Most tests use a Pack for its fake
 * Steam library and rewrite its app manifest or files to set up each case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ixnefen.Tests {
    public class WindowsIntegrationTests {
        [Fact]
        public void DiscoverReadsEveryLibraryAndChooseInstallShowsNoneSeveralAndChecksThePick() {
            using (var pack = new Pack()) {
                var other = Path.Combine(pack.Folder, "other library");
                Directory.CreateDirectory(Path.Combine(other, "steamapps"));
                // The second library gets only a copy of the app manifest and no game folder, yet
                // Discover still lists its game path after the first.
                File.Copy(Path.Combine(pack.Steam, "steamapps", "appmanifest_892970.acf"), Path.Combine(other, "steamapps", "appmanifest_892970.acf"));
                // libraryfolders.vdf names both libraries, with backslashes doubled because the
                // quoted format escapes them.
                File.WriteAllText(Path.Combine(pack.Steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\"" +
                    pack.Steam.Replace("\\", "\\\\") + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\"" + other.Replace("\\", "\\\\") + "\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"892970\"\t\"1\"\n\t\t}\n\t}\n}\n");
                Assert.Equal(new[] { pack.Game, Path.Combine(other, "steamapps", "common", "Valheim") }, WindowsIntegration.Discover(pack.Steam, null).Select(i => i.GamePath));

                var shown = new List<string>();
                // The picks come in order: none, the temp folder, the drive root, then the game
                // folder; the handler always asks to choose a folder.
                var picks = new Queue<string>(new[] { null, pack.Folder, Path.GetPathRoot(pack.Game), pack.Game });
                var chosen = WindowsIntegration.ChooseInstall(Pack.Build, () => WindowsIntegration.Discover(pack.Steam, null), WindowsIntegration.CheckBuild,
                    (e, retry, choose) => { shown.Add(e.Code); return ErrorAction.ChooseFolder; }, () => picks.Dequeue());
                Assert.Equal(pack.Game, chosen);
                // A null pick brings the several-installs message back, the temp folder and the
                // drive root are each refused as invalid, and the game folder is accepted with
                // nothing more shown.
                Assert.Equal(new[] { "valheim-multiple-installs", "valheim-multiple-installs", "valheim-folder-invalid", "valheim-folder-invalid" }, shown);

                LauncherException seen = null;
                // With no installs and a handler that answers Ok, the same exception that was
                // shown is the one thrown.
                var thrown = Assert.Throws<LauncherException>(() => WindowsIntegration.ChooseInstall(Pack.Build, () => new List<SteamInstall>(),
                    WindowsIntegration.CheckBuild, (e, retry, choose) => { seen = e; return ErrorAction.Ok; }, () => null));
                Assert.Equal("valheim-not-found", thrown.Code);
                Assert.Same(seen, thrown);
            }
        }

        [Theory]
        [InlineData("20574140", "4", "0", "", null)]
        [InlineData("123456789012345678901", "4", "0", "", "steam-build-unreadable")]
        [InlineData("20574140", "6", "0", "", "valheim-updating")]
        [InlineData("20574140", "4", "20574150", "", "valheim-updating")]
        [InlineData("20574140", "4", "0", "public-test", "valheim-beta-branch")]
        [InlineData("20574139", "4", "0", "", "valheim-outdated")]
        [InlineData("20574141", "4", "0", "", "valheim-newer-than-pack")]
        public void CheckBuildNamesWhatStandsBetweenSteamsBuildAndTheRelease(string build, string flags, string target, string beta, string expected) {
            using (var pack = new Pack()) {
                pack.LaySteam(build, flags, target, beta);
                var error = Errors.Probe(() => WindowsIntegration.CheckBuild(pack.Game, Pack.Build));
                Assert.Equal(expected, error?.Code);
                // Every failure carries both builds as arguments, Steam's build and then the
                // release's.
                if (error != null) Assert.Equal(new[] { build, Pack.Build }, new[] { error.Arguments["steamBuild"], error.Arguments["requiredBuild"] });
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not json")]
        [InlineData("{\"schema\":2,\"steamGamePath\":\"x\",\"serverPasswordDpapi\":\"eA==\"}")]
        [InlineData("{\"schema\":1,\"steamGamePath\":\"\",\"serverPasswordDpapi\":\"eA==\"}")]
        public void UnreadableSettingsAreSettingsInvalid(string text) {
            using (var pack = new Pack()) {
                // Pack does not create the app root, so it is made here before settings are
                // written.
                Directory.CreateDirectory(pack.Root);
                if (text != null) File.WriteAllText(Path.Combine(pack.Root, "settings.json"), text);
                Assert.Equal("settings-invalid", Assert.Throws<LauncherException>(() => WindowsIntegration.ReadSettings(pack.Root)).Code);
                // Unprotect is expected to refuse the same stored value with settings-invalid.
                Assert.Equal("settings-invalid", Assert.Throws<LauncherException>(() => WindowsIntegration.Unprotect("eA==")).Code);
            }
        }

        [Theory]
        [InlineData(false, true, true, false, "steam-not-running")]
        [InlineData(false, true, true, true, "launcher-elevated")]
        [InlineData(true, false, false, true, "steam-other-session")]
        [InlineData(true, true, false, true, "steam-signed-out")]
        [InlineData(true, true, true, false, null)]
        public void SteamProblemsComeInOrderAndAnElevatedLauncherIsTheLikelierCause(bool running, bool same, bool signedIn, bool elevated, string expected) {
            // Steam not running is reported first and, with an elevated launcher, is explained as
            // launcher-elevated; another session comes before signed-out, and elevation does not
            // change that row.
            var problem = WindowsIntegration.SteamProblem(new SteamSnapshot { Running = running, SameSession = same, SignedIn = signedIn });
            Assert.Equal(expected, problem == null ? null : WindowsIntegration.Explain(problem, elevated));
        }

        [Fact]
        public void GameProcessNeedsThePreloaderAndPathsWithoutQuotes() {
            using (var pack = new Pack()) {
                Assert.Equal("preloader-missing", Assert.Throws<LauncherException>(() => WindowsIntegration.GameProcess(pack.Game, pack.Root)).Code);
                // This path also lacks the preloader, so the quote check is expected to come
                // first.
                Assert.Equal("launch-argument-unsafe", Assert.Throws<LauncherException>(() => WindowsIntegration.GameProcess(pack.Game + "\"", pack.Root)).Code);
            }
        }

        [Fact]
        public void AnotherLauncherHoldsTheLockUntilItIsReleased() {
            var name = "Ixnefen.Test." + Guid.NewGuid().ToString("N");
            using (var held = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false)) {
                // The other thread takes the mutex and has to release it itself, because a mutex
                // belongs to the thread that acquired it.
                var other = new Thread(() => { using (var mutex = WindowsIntegration.Acquire(() => false, name)) { held.Set(); release.WaitOne(); mutex.ReleaseMutex(); } });
                other.Start();
                held.WaitOne();
                var asked = 0;
                // The callback asks to retry once (asked is 1) and to stop the second time (asked
                // is 2), so Acquire gives up with OperationCanceledException.
                Assert.Throws<OperationCanceledException>(() => WindowsIntegration.Acquire(() => ++asked < 2, name));
                Assert.Equal(2, asked);
                release.Set();
                other.Join();
                // Once the other thread has released the lock and ended, this thread gets the lock
                // straight away.
                using (var mine = WindowsIntegration.Acquire(() => false, name)) mine.ReleaseMutex();
            }
        }

        [Fact]
        public void LeftoverIxnefenVariablesConflict() {
            // Environment variables are process-wide, so the finally block clears this one for the
            // other tests.
            Environment.SetEnvironmentVariable("IXNEFEN_ROOT", "x");
            try { Assert.Equal("env-override-conflict", Assert.Throws<LauncherException>(() => WindowsIntegration.CheckEnvironment()).Code); }
            finally { Environment.SetEnvironmentVariable("IXNEFEN_ROOT", null); }
        }
    }
}
