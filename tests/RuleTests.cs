/*
 * Checks the launcher's rules against real files in a Pack. A foreign or missing loader, or a
 * failed promotion, must leave the game folder as it was. Manifests must be signed and validated,
 * expansion may take only signed archive members, and config merges must keep local values. Path
 * checks, error mapping and the retry flow are covered too. Tests that touch disk create a Pack
 * and dispose it, which removes the temporary folder; the rest call static members on inputs built
 * by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Ixnefen.Tests {
    public class LoaderRuleTests {
        [Fact]
        public void AForeignLoaderOrAMissingOneOnPlayLeavesTheGameFolderUntouched() {
            using (var pack = new Pack()) {
                // A winhttp.dll the pack did not write sits in the game folder; installing must
                // refuse it with unknown-loader-version, leave its text alone and set no current
                // release.
                File.WriteAllText(Path.Combine(pack.Game, "winhttp.dll"), "someone else's");
                Assert.Equal("unknown-loader-version", Assert.Throws<LauncherException>(() => pack.Install(pack.Release("r1", Pack.Build, Pack.Mods("1")), true)).Code);
                Assert.Equal("someone else's", pack.Read(pack.Game, "winhttp.dll"));
                Assert.Null(pack.Store.Current());

                // With the foreign file gone, the install succeeds.
                File.Delete(Path.Combine(pack.Game, "winhttp.dll"));
                var made = pack.Release("r1", Pack.Build, Pack.Mods("1"));
                var result = pack.Install(made, true);
                // The loader is deleted again, and a second install of the same release with
                // install false is expected to report no change.
                File.Delete(Path.Combine(pack.Game, "winhttp.dll"));
                Assert.False(pack.Install(made, false).Changed);
                // The play-time loader then refuses with loader-setup-needed, and the listing
                // afterwards holds only the config and the game executable, so nothing was put
                // back.
                Assert.Equal("loader-setup-needed", Assert.Throws<LauncherException>(() => pack.Loader(false)(result.ProfilePath, made.Release.Manifest)).Code);
                Assert.Equal(new[] { "doorstop_config.ini", "valheim.exe" }, Directory.GetFileSystemEntries(pack.Game).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void AFailedPromotionPutsTheGameFolderBack() {
            using (var pack = new Pack()) {
                Directory.CreateDirectory(Path.Combine(pack.Game, "BepInEx", "plugins"));
                File.WriteAllText(Path.Combine(pack.Game, "BepInEx", "plugins", "Old.dll"), "old");
                // A folder named current.json under the app root blocks that file, so the install
                // is expected to throw an IOException; the asserts then check that the old plugin
                // is still in place and that no loader was left behind.
                Directory.CreateDirectory(Path.Combine(pack.Root, "current.json"));
                Assert.ThrowsAny<IOException>(() => pack.Install(pack.Release("r1", Pack.Build, Pack.Mods("1")), true));
                Assert.Equal("old", pack.Read(pack.Game, "BepInEx/plugins/Old.dll"));
                Assert.False(File.Exists(Path.Combine(pack.Game, "winhttp.dll")));
            }
        }
    }

    public class ManifestRuleTests {
        /// <summary>
        /// Turns what Errors.Probe returns into a code, null when Probe returns null, so theories
        /// can expect either a code or success.
        /// </summary>
        static string Code(Action action) { var error = Errors.Probe(action); return error == null ? null : error.Code; }

        [Fact]
        public void ATamperedManifestOrSignatureFailsVerification() {
            using (var pack = new Pack()) {
                var release = pack.Release("r1", Pack.Build, Pack.Mods("1")).Release;
                // The flips are made on copies so the release's own arrays stay intact; one bit
                // changed in byte 12 of the manifest, or in the first signature byte, must each
                // fail on its own.
                var bytes = (byte[])release.Bytes.Clone(); bytes[12] ^= 1;
                var signature = (byte[])release.Signature.Clone(); signature[0] ^= 1;
                Assert.Equal("manifest-signature-invalid", Code(() => pack.Trust.Verify(bytes, release.Signature)));
                Assert.Equal("manifest-signature-invalid", Code(() => pack.Trust.Verify(release.Bytes, signature)));
            }
        }

        [Theory]
        [InlineData("too-old", "launcher-too-old")]
        [InlineData("archive", "manifest-archive-invalid")]
        [InlineData("collision", "manifest-path-collision")]
        [InlineData("config", "manifest-config-path-invalid")]
        public void ValidateRefusesWhatTheContractForbids(string change, string expected) {
            var files = Pack.Mods("1");
            // A file and a path that treats that file as a folder cannot both be laid out on disk.
            if (change == "collision") { files["BepInEx/plugins/a.dll"] = new byte[1]; files["BepInEx/plugins/a.dll/b.dll"] = new byte[1]; }
            var manifest = Pack.Manifest("r1", Pack.Build, files, Pack.Zip(files));
            // The release id "!" is bad as well, but launcher-too-old is expected, so the version
            // rule has to be reported first.
            if (change == "too-old") { manifest.minLauncherVersion = ManifestTrust.ContentProtocolVersion + 1; manifest.releaseId = "!"; }
            // The path now names the hash of a one-byte payload, while sha256 still names the real
            // archive.
            if (change == "archive") manifest.archive.path = "/private/packs/" + Safe.Hash(new byte[1]) + ".zip";
            // Adds approved config under the name mod.ini, which Validate is expected to refuse.
            if (change == "config") manifest.approvedConfig["mod.ini"] = new Dictionary<string, Dictionary<string, string>>();
            Assert.Equal(expected, Code(() => ManifestTrust.Validate(manifest)));
        }

        [Theory]
        [InlineData("assembly_valheim.dll,assembly_utils.dll", false, null)]
        [InlineData(null, false, "hookgen-config-missing")]
        [InlineData("assembly_valheim.dll", true, "hookgen-config-conflict")]
        [InlineData("assembly_valheim.dll, assembly_utils.dll", false, "hookgen-name-unsafe")]
        [InlineData("a.dll,A.dll", false, "hookgen-name-unsafe")]
        public void HookAssemblyNamesArePlainDistinctDllNames(string names, bool alias, string expected) {
            var files = Pack.Mods("1");
            // With this patcher file in the pack, HookAssemblies reads MMHOOKAssemblyNames from
            // HookGenPatcher.cfg; the rows expect a missing key, a space after the comma, or two
            // names differing only in case to fail.
            files["BepInEx/patchers/BepInEx.MonoMod.HookGenPatcher.dll"] = new byte[1];
            var manifest = Pack.Manifest("r1", Pack.Build, files, Pack.Zip(files));
            var general = new Dictionary<string, string>();
            if (names != null) general["MMHOOKAssemblyNames"] = names;
            manifest.approvedConfig["HookGenPatcher.cfg"] = new Dictionary<string, Dictionary<string, string>> { { "General", general } };
            // The same section goes in again under a lower-case key, so two approved file names
            // differ only in case.
            if (alias) manifest.approvedConfig["hookgenpatcher.cfg"] = manifest.approvedConfig["HookGenPatcher.cfg"];
            Assert.Equal(expected, Code(() => ManifestTrust.HookAssemblies(manifest)));
        }

        [Theory]
        [InlineData("changed", "archive-member-integrity")]
        [InlineData("extra", "archive-inventory")]
        [InlineData("renamed", "archive-member-metadata")]
        [InlineData("embedded", "embedded-inventory-mismatch")]
        public void ExpandTakesOnlyTheSignedMembers(string change, string expected) {
            using (var pack = new Pack()) {
                var files = Pack.Mods("1");
                // The archive starts as the signed files plus their inventory, and each case
                // alters one thing: a member's bytes, an added member, a member renamed with
                // unchanged bytes, or an inventory made for Mods("2").
                var entries = new Dictionary<string, byte[]>(files) { { "pack-manifest.json", Pack.Embedded(files) } };
                if (change == "changed") entries["BepInEx/plugins/Mod.dll"] = Encoding.UTF8.GetBytes("mod 2");
                if (change == "extra") entries["BepInEx/plugins/Extra.dll"] = new byte[1];
                if (change == "renamed") { entries.Remove("BepInEx/plugins/Mod.dll"); entries["BepInEx/plugins/Other.dll"] = files["BepInEx/plugins/Mod.dll"]; }
                if (change == "embedded") { var other = Pack.Mods("2"); entries["pack-manifest.json"] = Pack.Embedded(other); }
                var archive = Pack.Zip(entries);
                // Pack.Manifest takes its size and hash from the altered archive, so the
                // archive-level checks pass and only the member checks can fail.
                Assert.Equal(expected, Code(() => pack.Store.Expand(Pack.Manifest("r1", Pack.Build, files, archive), archive, Path.Combine(pack.Folder, "stage"))));
            }
        }

        [Fact]
        public void LocalConfigValuesSurviveAnUpdateAndApprovedValuesWinOverBoth() {
            using (var pack = new Pack()) {
                var first = pack.Install(pack.Release("r1", Pack.Build, Pack.Mods("1")), true);
                // The player's own edits set Speed and Volume both to 9.
                File.WriteAllText(Path.Combine(first.ProfilePath, "BepInEx", "config", "mod.cfg"), "[General]\r\nSpeed = 9\r\nVolume = 9\r\n");
                var files = Pack.Mods("2");
                files["BepInEx/config/mod.cfg"] = Encoding.UTF8.GetBytes("[General]\r\nSpeed = 2\r\nVolume = 2\r\n");
                // r2 ships Speed 2 and Volume 2, and approves Speed 5 for mod.cfg.
                var second = pack.Install(pack.Release("r2", Pack.Build, files, m => m.approvedConfig["mod.cfg"] =
                    new Dictionary<string, Dictionary<string, string>> { { "General", new Dictionary<string, string> { { "Speed", "5" } } } }), false);
                // Speed comes out as 5 from the approval, Volume keeps the local 9, and the
                // shipped values are dropped; the expected text ends with a blank line.
                Assert.Equal("[General]\r\nSpeed = 5\r\nVolume = 9\r\n\r\n", pack.Read(second.ProfilePath, "BepInEx/config/mod.cfg"));
            }
        }
    }

    public class SafeRuleTests {
        [Theory]
        [InlineData("a/../b")]
        [InlineData("BepInEx/nul.txt")]
        [InlineData("COM1.log")]
        [InlineData("BepInEx./a.dll")]
        [InlineData("BepInEx /a.dll")]
        [InlineData("a\\b")]
        [InlineData("/a")]
        [InlineData("a//b")]
        public void RelativeRefusesNamesWindowsWouldReadOtherwise(string name) {
            Assert.Throws<LauncherException>(() => Safe.Relative(name));
        }

        [Fact]
        public void UnderJoinsInsideTheRootOnThisPlatformAndNoFurther() {
            var root = Path.Combine(Path.GetTempPath(), "ixnefen-under");
            Assert.Equal(Path.Combine(root, "BepInEx", "a.dll"), Safe.Under(root, "BepInEx/a.dll"));
            // The sibling folder ixnefen-under2 starts with the root's own name, so a plain
            // string-prefix comparison would accept it; Under must still refuse it.
            Assert.Throws<LauncherException>(() => Safe.Under(root, "../ixnefen-under2/a.dll"));
        }

        [Fact]
        public void ReadBoundedTakesExactlyTheLimit() {
            // Four bytes against a limit of four pass, and five fail with size-limit-exceeded.
            Assert.Equal(4, Safe.ReadBounded(new MemoryStream(new byte[4]), 4).Length);
            Assert.Equal("size-limit-exceeded", Assert.Throws<LauncherException>(() => Safe.ReadBounded(new MemoryStream(new byte[5]), 4)).Code);
        }

        [Theory]
        [InlineData("winhttp.dll", true, false)]
        [InlineData("BepInEx/plugins/Mod.dll", true, false)]
        [InlineData("BepInEx/config/mod.cfg", true, true)]
        [InlineData("BepInEx/config/mod.dll", false, false)]
        [InlineData("BepInEx/plugins/run.exe", false, false)]
        [InlineData("mod.dll", false, false)]
        public void PayloadAndMutableFilesKeepToTheirFolders(string name, bool payload, bool mutable) {
            // Only the config row is mutable, and it is payload as well; winhttp.dll is payload at
            // the root while mod.dll there is not, and a dll in config or an exe in plugins is
            // neither.
            Assert.Equal(new[] { payload, mutable }, new[] { Safe.PayloadAllowed(name), Safe.MutableAllowed(name) });
        }
    }

    public class ErrorRuleTests {
        [Theory]
        [InlineData(401, false, true, "password-rejected")]
        [InlineData(401, false, false, "password-stale")]
        [InlineData(404, false, true, "password-rejected")]
        [InlineData(404, false, false, "password-stale")]
        [InlineData(404, true, false, "pack-missing")]
        [InlineData(410, false, false, "launcher-retired")]
        [InlineData(503, false, false, "downloads-paused")]
        [InlineData(502, false, false, "site-error")]
        public async Task WebMapsTheSitesAnswer(int status, bool pack, bool firstRun, string expected) {
            // Binding a TcpListener to port 0 gets a free port from the system; the listener is
            // stopped at once so HttpListener can take the port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            var prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
            using (var listener = new HttpListener()) {
                listener.Prefixes.Add(prefix); listener.Start();
                // On a background task the listener answers exactly one request with the status
                // and no body; awaiting the task afterwards brings out any exception from the
                // server side.
                var answer = Task.Run(() => { var context = listener.GetContext(); context.Response.StatusCode = status; context.Response.Close(); });
                // WebRequest throws a WebException for each of these non-success statuses, and
                // that exception is what Errors.Web takes.
                var error = Assert.Throws<WebException>(() => WebRequest.Create(prefix + "private/latest.json").GetResponse());
                await answer;
                Assert.Equal(expected, Errors.Web(error, pack, firstRun).Code);
            }
        }

        [Theory]
        [InlineData(0x80070070, "disk-full")]
        [InlineData(0x80070027, "disk-full")]
        [InlineData(0x80070005, "access-denied")]
        [InlineData(0x80070020, "file-in-use")]
        [InlineData(0x80004005, "unexpected")]
        public void ClassifyReadsTheHResult(uint hresult, string expected) {
            // The cast is unchecked because every HRESULT here is above int.MaxValue; two
            // different values both map to disk-full, and the last one, which matches no rule,
            // maps to unexpected.
            Assert.Equal(expected, Errors.Classify(new IOException("x", unchecked((int)hresult)), "D:\\").Code);
        }

        [Fact]
        public void ClassifyKeepsALauncherFailureAndTakesAccessByType() {
            var known = Errors.Make("game-running");
            // An existing LauncherException comes back as the same instance, not a copy.
            Assert.Same(known, Errors.Classify(known, null));
            Assert.Equal("access-denied", Errors.Classify(new UnauthorizedAccessException(), null).Code);
        }

        [Fact]
        public void RenderTakesOnlyAValidOverrideAndStatusClipsItsFirstLine() {
            // The game-running override breaks its line with a line feed, the site-error override
            // with a carriage return and a line feed.
            var overrides = new Dictionary<string, string> { { "game-running", "Close {what} first\nthen retry" }, { "site-error", "bad\r\ntext" } };
            Assert.Equal("Close Valheim first\nthen retry", Errors.Render("game-running", new Dictionary<string, string> { { "what", "Valheim" } }, overrides));
            // The site-error override is not used, and Render falls back to the built-in entry
            // text.
            Assert.Equal(Errors.Entry("site-error").Text, Errors.Render("site-error", null, overrides));
            Assert.Equal("Something went wrong on Alex's side, not yours. Nothing on your PC needs fixing. Send Robin this code: archive-integrity",
                Errors.Display(Errors.Make("archive-integrity"), overrides));
            // Status wraps the override's first line as "Stopped: ", the line, a period and the
            // retry prompt.
            Assert.Equal("Stopped: Close Valheim first. Click Play to try again.", Errors.Status(Errors.Make("game-running", "what", "Valheim"), overrides));
            // With a limit of 14, the 19-character first line keeps its first 13 characters plus
            // an ellipsis, 14 in all, and the period is dropped.
            Assert.Equal("Stopped: Close Valheim… Click Play to try again.", Errors.Status(Errors.Make("game-running", "what", "Valheim"), overrides, 14));
        }

        [Fact]
        public void RollbackTurnsAGameVersionMismatchIntoNewsAboutTheRelease() {
            var outdated = Errors.Make("valheim-outdated", "steamBuild", "1", "requiredBuild", "2");
            // The version mismatch becomes rollback-game-version, keeps the original as
            // InnerException and names the required build 2 in its message.
            var converted = Errors.Rollback(outdated);
            Assert.Equal("rollback-game-version", converted.Code);
            Assert.Same(outdated, converted.InnerException);
            Assert.Contains("(2)", converted.Message);
            var other = Errors.Make("game-running");
            // Any other code passes through unchanged.
            Assert.Same(other, Errors.Rollback(other));
        }

        [Fact]
        public void AttemptOffersRetryOnlyForRetryableFailures() {
            var reported = new List<string>();
            // The handler records each code and always asks for a retry.
            var flow = new ErrorFlow((error, retry, choose) => { reported.Add(error.Code); return ErrorAction.Retry; });
            var tries = 0;
            // On the first call tries becomes 1, and since 1 < 2 it throws game-running; the
            // handler is told and asks for a retry. The second call makes tries 2 and returns it.
            Assert.Equal(2, flow.Attempt(() => ++tries < 2 ? throw Errors.Make("game-running") : tries));
            // password-stale is thrown straight out without reaching the handler, which is why
            // reported holds only game-running.
            Assert.Equal("password-stale", Assert.Throws<LauncherException>(() => flow.Attempt(() => throw Errors.Make("password-stale"))).Code);
            Assert.Equal(new[] { "game-running" }, reported);
        }
    }
}
