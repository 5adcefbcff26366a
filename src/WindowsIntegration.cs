/*
 * Gives the launcher its access to Windows, Steam and the game process. Steam's state comes from
 * HKCU\Software\Valve\Steam: ActiveProcess feeds Snapshot and SteamProblem, and SteamPath feeds
 * Discover. Discover and CheckBuild read Steam's libraryfolders.vdf and appmanifest .acf files
 * through a small KeyValues parser that yields nested case-insensitive dictionaries. ChooseInstall
 * repeats discovery and a check, such as CheckBuild, until a folder passes, and asks the player
 * what to do after each failure. The server password is saved DPAPI-protected in
 * root\settings.json, and GameProcess starts valheim.exe with Doorstop arguments that point at a
 * profile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Ixnefen {
    /// <summary>What the launcher needs from Windows, Steam and the game process.</summary>
    public static class WindowsIntegration {
        /// <summary>
        /// Names the appmanifest file Discover looks for when no app id is given; CheckBuild always
        /// uses it.
        /// </summary>
        private const string ValheimAppId = "892970";
        public const string LogName = "launcher.log";
        /// <summary>
        /// The "Local\" prefix puts the mutex in the current session's namespace, so launchers in
        /// different Windows sessions do not share it.
        /// </summary>
        private const string LockName = "Local\\Ixnefen.Launcher";
        private const string SteamKey = "Software\\Valve\\Steam";

        /// <summary>
        /// A per-user folder under LocalApplicationData.
        /// </summary>
        public static string ApplicationRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnefen");

        public static void CheckEnvironment() {
            // Any environment variable whose name starts with IXNEFEN, in any case, stops the
            // launcher with env-override-conflict.
            foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables())
                if (((string)variable.Key).StartsWith("IXNEFEN", StringComparison.OrdinalIgnoreCase)) throw Errors.Make("env-override-conflict");
        }

        /// <summary>One line a call: UTC time, stage, and for a failure its code (or type) and message.</summary>
        public static void Log(string root, string stage, Exception error) {
            var line = DateTime.UtcNow.ToString("o") + " " + stage;
            var launcher = error as LauncherException;
            // A LauncherException logs its Code and any other exception logs its short type name.
            // Whitespace in the message is collapsed so each entry stays one line, which
            // Diagnostics later reads back as the log tail.
            if (error != null) line += " " + (launcher == null ? error.GetType().Name : launcher.Code) + ": " + Regex.Replace(error.Message, "\\s+", " ");
            // AppendAllText creates the file but not its folder, so root must exist first.
            File.AppendAllText(Path.Combine(root, LogName), line + Environment.NewLine);
        }

        /// <summary>One working launcher at a time. A null name takes the launcher's own lock.</summary>
        public static Mutex Acquire(Func<bool> retry, string name) {
            // Created without initial ownership, so only a successful WaitOne takes the lock.
            var mutex = new Mutex(false, name ?? LockName);
            // A cancel or any other failure disposes the handle before rethrowing; on success the
            // caller owns both the lock and the handle.
            try {
                while (true) {
                    // WaitOne(0) polls without blocking; any pause between tries comes from retry.
                    try { if (mutex.WaitOne(0)) return mutex; }
                    // The launcher that held it has gone, so the lock is ours.
                    catch (AbandonedMutexException) { return mutex; }
                    // retry returning false turns the wait into OperationCanceledException.
                    if (!retry()) throw new OperationCanceledException();
                }
            } catch { mutex.Dispose(); throw; }
        }

        /// <summary>
        /// Has no delay of its own: done is polled and retry is called between checks, and a false
        /// from retry cancels.
        /// </summary>
        public static void WaitUntil(Func<bool> done, Func<bool> retry) {
            while (!done()) if (!retry()) throw new OperationCanceledException();
        }

        public static bool Elevated() {
            // True only when the current token is in the Administrators role; Explain uses this to
            // reword a Steam-not-running failure.
            using (var identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        // ─── Settings ────────────────────────────────────────────────────────
        public static void SaveSettings(string root, string gamePath, string password) {
            // CurrentUser scope means only the same Windows user can decrypt it; Unprotect
            // reverses this with the same null entropy.
            var protectedPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            var settings = new Settings { steamGamePath = gamePath, serverPasswordDpapi = Convert.ToBase64String(protectedPassword) };
            Safe.Atomic(Path.Combine(root, "settings.json"), Json.Bytes(settings));
        }

        public static Settings ReadSettings(string root) {
            Settings settings;
            // Any read or parse failure is wrapped as settings-invalid with the cause attached.
            try { settings = Json.FileRead<Settings>(Path.Combine(root, "settings.json")); }
            catch (Exception e) { throw Errors.Make("settings-invalid", e); }
            // A null result, a schema other than 1 or an empty field also gives settings-invalid,
            // so callers handle a single code for every unusable file.
            if (settings == null || settings.schema != 1 || String.IsNullOrEmpty(settings.steamGamePath) || String.IsNullOrEmpty(settings.serverPasswordDpapi)) throw Errors.Make("settings-invalid");
            return settings;
        }

        public static string Unprotect(string value) {
            // Bad Base64, or data protected by another user, surfaces as settings-invalid.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); }
            catch (Exception e) { throw Errors.Make("settings-invalid", e); }
        }

        // ─── Steam ───────────────────────────────────────────────────────────
        public static SteamSnapshot Snapshot() {
            var snapshot = new SteamSnapshot();
            using (var key = Registry.CurrentUser.OpenSubKey(SteamKey + "\\ActiveProcess")) {
                if (key == null) return snapshot;
                // A missing pid reads as 0 and skips the process check.
                var pid = Convert.ToInt32(key.GetValue("pid") ?? 0);
                if (pid != 0) {
                    // GetProcessById throws ArgumentException when no such process exists; both
                    // caught cases leave Running and SameSession unset.
                    try {
                        using (var steam = Process.GetProcessById(pid))
                        using (var self = Process.GetCurrentProcess()) {
                            snapshot.Running = !steam.HasExited;
                            // A Steam running in another Windows session, such as another
                            // signed-in user's, fails this.
                            snapshot.SameSession = steam.SessionId == self.SessionId;
                        }
                    } catch (ArgumentException) { } catch (InvalidOperationException) { }
                }
                // Read whether or not the process check succeeded.
                snapshot.SignedIn = Convert.ToInt64(key.GetValue("ActiveUser") ?? 0) != 0;
            }
            return snapshot;
        }

        /// <summary>The first Steam problem, or null. A null snapshot takes a fresh one.</summary>
        public static string SteamProblem(SteamSnapshot snapshot) {
            // Checks run in a fixed order and the first failure wins: a running Steam in another
            // session that is also signed out gives steam-other-session.
            var steam = snapshot ?? Snapshot();
            if (!steam.Running) return "steam-not-running";
            if (!steam.SameSession) return "steam-other-session";
            if (!steam.SignedIn) return "steam-signed-out";
            return null;
        }

        /// <summary>
        /// Always takes a fresh snapshot.
        /// </summary>
        public static bool SteamReady() { return SteamProblem(null) == null; }

        /// <summary>An elevated launcher cannot see a normal Steam, so that is the likelier cause.</summary>
        public static string Explain(string code, bool elevated) {
            // Only steam-not-running is reworded, and only for an elevated launcher; every other
            // code passes through.
            return elevated && code == "steam-not-running" ? "launcher-elevated" : code;
        }

        /// <summary>Every Valheim install in Steam's libraries. A null Steam folder is read from the
        /// registry; a null app id is Valheim's.</summary>
        public static IList<SteamInstall> Discover(string steamPath, string appId) {
            // A missing key or SteamPath value leaves null, which becomes steam-not-registered.
            if (steamPath == null) using (var key = Registry.CurrentUser.OpenSubKey(SteamKey)) steamPath = key == null ? null : key.GetValue("SteamPath") as string;
            if (String.IsNullOrEmpty(steamPath)) throw Errors.Make("steam-not-registered");
            // The Steam folder itself is always searched first.
            var libraries = new List<string> { steamPath };
            var folders = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            // libraryfolders.vdf is optional; without it, or without its libraryfolders section,
            // only the Steam folder is searched.
            var listed = File.Exists(folders) ? Section(KeyValues(File.ReadAllText(folders)), "libraryfolders") : null;
            if (listed != null)
                foreach (var entry in listed.Values.OfType<Dictionary<string, object>>())
                    if (Value(entry, "path") != null) libraries.Add(Value(entry, "path"));
            var installs = new List<SteamInstall>();
            // Full paths compared case-insensitively drop the Steam folder when the vdf lists it
            // again, which would otherwise report one install twice.
            foreach (var library in libraries.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)) {
                var manifest = Path.Combine(library, "steamapps", "appmanifest_" + (appId ?? ValheimAppId) + ".acf");
                // One install per library holding the app manifest; the list is empty when none
                // do.
                if (File.Exists(manifest)) installs.Add(ReadInstall(manifest));
            }
            return installs;
        }

        /// <summary>The install at gamePath must be Steam's own, up to date, and the build the release needs.</summary>
        public static void CheckBuild(string gamePath, string requiredBuild) {
            // A trailing separator is trimmed so "…\Valheim\" compares equal to the path built
            // from the manifest.
            var folder = Path.GetFullPath(gamePath).TrimEnd(Path.DirectorySeparatorChar);
            var common = folder.Length == 0 ? null : Path.GetDirectoryName(folder);
            // gamePath must be steamapps\common\<dir>: two parents up is steamapps, so
            // D:\Lib\steamapps\common\Valheim checks D:\Lib\steamapps\appmanifest_892970.acf.
            var steamapps = common == null ? null : Path.GetDirectoryName(common);
            var manifest = steamapps == null ? null : Path.Combine(steamapps, "appmanifest_" + ValheimAppId + ".acf");
            if (manifest == null || !File.Exists(manifest) || !File.Exists(Path.Combine(folder, "valheim.exe"))) throw Errors.Make("valheim-folder-invalid");
            var install = ReadInstall(manifest);
            // The manifest's installdir must resolve to this same folder, so an unrelated folder
            // that merely sits beside a Valheim manifest is rejected.
            if (!String.Equals(Path.GetFullPath(install.GamePath), folder, StringComparison.OrdinalIgnoreCase)) throw Errors.Make("valheim-folder-invalid");
            // Name/value pairs attached to every build error; the details report reads steamBuild
            // and requiredBuild from them.
            var builds = new[] { "steamBuild", install.BuildId ?? "", "requiredBuild", requiredBuild };
            // Only 1 to 20 digits are accepted, so BigInteger.Parse of the Steam build below
            // cannot fail.
            if (install.BuildId == null || !Regex.IsMatch(install.BuildId, "^[0-9]{1,20}$")) throw Errors.Make("steam-build-unreadable", builds);
            // StateFlags must be exactly 4, and a TargetBuildID other than empty, "0" or the
            // current build counts as an update in progress.
            if (install.StateFlags != 4 || (!String.IsNullOrEmpty(install.TargetBuildId) && install.TargetBuildId != "0" && install.TargetBuildId != install.BuildId)) throw Errors.Make("valheim-updating", builds);
            // Any beta key is refused, even at the right build.
            if (!String.IsNullOrEmpty(install.BetaKey)) throw Errors.Make("valheim-beta-branch", builds.Concat(new[] { "betaKey", install.BetaKey }).ToArray());
            // Numeric comparison, so "9" sorts below "10"; installed 20574140 against required
            // 20574141 gives valheim-outdated.
            var order = BigInteger.Parse(install.BuildId).CompareTo(BigInteger.Parse(requiredBuild));
            if (order < 0) throw Errors.Make("valheim-outdated", builds);
            // The build must match exactly; a newer one is refused too.
            if (order > 0) throw Errors.Make("valheim-newer-than-pack", builds);
        }

        /// <summary>The one install found, or the folder the player picks, once check passes.</summary>
        public static string ChooseInstall(string build, Func<IList<SteamInstall>> discover, Action<string, string> check,
            Func<LauncherException, bool, bool, ErrorAction> show, Func<string> pick) {
            // picked survives across rounds once the player chooses a folder; chosen is reset at
            // the start of each attempt.
            string picked = null, chosen = null;
            while (true) {
                var failure = Errors.Probe(() => {
                    chosen = picked;
                    // Without a picked folder, discovery must find exactly one install; zero or
                    // several become errors the player can answer by picking.
                    if (chosen == null) {
                        var found = discover();
                        if (found.Count == 0) throw Errors.Make("valheim-not-found");
                        if (found.Count > 1) throw Errors.Make("valheim-multiple-installs");
                        chosen = found[0].GamePath;
                    }
                    check(chosen, build);
                });
                // A null failure means discovery and check both passed.
                if (failure == null) return chosen;
                while (true) {
                    var action = show(failure, Errors.Retryable(failure.Code), Errors.Pickable(failure.Code));
                    // Retry reruns the whole attempt, on the picked folder if there is one.
                    if (action == ErrorAction.Retry) break;
                    // Any action other than Retry or ChooseFolder rethrows the failure and ends
                    // the choice.
                    if (action != ErrorAction.ChooseFolder) throw failure;
                    var folder = pick();
                    // A cancelled pick returns null and shows the same error again.
                    if (folder != null) { picked = folder; break; }
                }
            }
        }

        private static SteamInstall ReadInstall(string manifest) {
            // A missing AppState section leaves installdir null, which is rejected below.
            var state = Section(KeyValues(File.ReadAllText(manifest)), "AppState");
            var folder = Value(state, "installdir");
            // installdir must be non-empty, contain no forward slash and pass Safe.Relative.
            if (String.IsNullOrEmpty(folder) || folder.Contains('/') || Errors.Probe(() => Safe.Relative(folder)) != null) throw Errors.Make("steam-installdir-invalid");
            var install = new SteamInstall { GamePath = Path.Combine(Path.GetDirectoryName(manifest), "common", folder),
                BuildId = Value(state, "buildid"), TargetBuildId = Value(state, "TargetBuildID"), BetaKey = Value(Section(state, "UserConfig"), "BetaKey") };
            int flags;
            // An unparseable StateFlags is left unset.
            if (Int32.TryParse(Value(state, "StateFlags"), out flags)) install.StateFlags = flags;
            return install;
        }

        /// <summary>Valve's KeyValues text: quoted keys with a quoted value or a braced block.</summary>
        private static Dictionary<string, object> KeyValues(string text) {
            // Tokens are quoted strings with backslash escapes, or braces; anything else is
            // skipped. For example, "a" { "b" "1" } parses to a → { b → "1" }.
            var tokens = Regex.Matches(text, "\"((?:\\\\.|[^\"\\\\])*)\"|[{}]").Cast<Match>().ToList();
            int next = 0;
            Func<Dictionary<string, object>> block = null;
            block = () => {
                var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // A block ends at "}" or when fewer than two tokens remain, so every key read has
                // a following token.
                while (next + 1 < tokens.Count && tokens[next].Value != "}") {
                    var key = Unescape(tokens[next++]);
                    // After a nested block, next++ steps over its closing brace; a repeated key
                    // keeps the last value.
                    if (tokens[next].Value == "{") { next++; result[key] = block(); next++; }
                    else result[key] = Unescape(tokens[next++]);
                }
                return result;
            };
            return block();
        }

        /// <summary>
        /// Drops each escaping backslash, so the file text C:\\Steam becomes C:\Steam.
        /// </summary>
        private static string Unescape(Match token) { return Regex.Replace(token.Groups[1].Value, "\\\\(.)", "$1"); }
        /// <summary>
        /// Section and Value return null for a null map, a missing name or the wrong kind of value,
        /// so chained lookups tolerate absent parts.
        /// </summary>
        private static Dictionary<string, object> Section(Dictionary<string, object> map, string name) {
            object value; return map != null && map.TryGetValue(name, out value) ? value as Dictionary<string, object> : null;
        }
        private static string Value(Dictionary<string, object> map, string name) {
            object value; return map != null && map.TryGetValue(name, out value) ? value as string : null;
        }

        // ─── Game ────────────────────────────────────────────────────────────
        public static bool GameRunning() {
            var games = Process.GetProcessesByName("valheim");
            // The processes are disposed to free their handles; only the count is kept.
            foreach (var game in games) game.Dispose();
            return games.Length > 0;
        }

        /// <summary>valheim.exe started with Doorstop 4's arguments, so its loader takes BepInEx from the profile.</summary>
        public static ProcessStartInfo GameProcess(string gamePath, string profile) {
            var preloader = Path.Combine(profile, "BepInEx", "core", "BepInEx.Preloader.dll");
            // A double quote in either path could close the quoted argument early, so such paths
            // are refused.
            if (gamePath.Contains('"') || preloader.Contains('"')) throw Errors.Make("launch-argument-unsafe");
            // The preloader must already be in the profile.
            if (!File.Exists(preloader)) throw Errors.Make("preloader-missing");
            // With UseShellExecute false the exe is started directly, and its working folder is
            // the game folder.
            return new ProcessStartInfo(Path.Combine(gamePath, "valheim.exe"), "--doorstop-enabled true --doorstop-target-assembly \"" + preloader + "\"") {
                WorkingDirectory = gamePath, UseShellExecute = false };
        }
    }
}
