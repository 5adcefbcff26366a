/*
 * Builds the plain-text report of a failure: Details writes one "name: value" line per fact, with
 * CRLF endings. The facts cover the launcher version, time, Windows, stage, release, error code
 * and kind, the shown text, the builds, Steam's state and each inner exception. The tail of the
 * launcher log that WindowsIntegration.Log writes under root follows the facts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixnefen {
    /// <summary>The plain text that the error window's "Copy details" puts on the clipboard.</summary>
    public static class Diagnostics {
        public const int LogLines = 20;

        /// <summary>
        /// One "name: value" line a fact, then the last lines of the launcher log. A null count
        /// takes the last 20 lines.
        /// </summary>
        public static string Details(string root, string stage, string releaseId, LauncherException error, string rendered,
            string foundBuild, string requiredBuild, SteamSnapshot steam, int? logLines) {
            var text = new StringBuilder();
            // Every run of whitespace in a value becomes one space, so a multi-line message still
            // fits on its own "name: value" line; for example "a\r\n  b" is written as "a b".
            Action<string, object> line = (name, value) => text.Append(name).Append(": ").Append(Regex.Replace(Convert.ToString(value) ?? "", "\\s+", " ").Trim()).Append("\r\n");
            line("launcher", Assembly.GetExecutingAssembly().GetName().Version + " (content protocol " + ManifestTrust.ContentProtocolVersion + ")");
            line("time", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            line("windows", Environment.OSVersion);
            line("stage", stage);
            line("release", releaseId);
            line("code", error == null ? null : error.Code);
            // The cast to object gives both branches of the conditional a common type.
            line("kind", error == null ? null : (object)error.Kind);
            line("shown", rendered);
            line("steam build", foundBuild);
            line("required build", requiredBuild);
            // With a null snapshot, all three Steam facts read False.
            line("steam running", steam != null && steam.Running);
            line("steam same session", steam != null && steam.SameSession);
            line("steam signed in", steam != null && steam.SignedIn);
            // Walks the whole InnerException chain, outermost first, writing one "inner" line
            // each; the error itself appears only through its code and kind.
            for (var inner = error == null ? null : error.InnerException; inner != null; inner = inner.InnerException)
                line("inner", inner.GetType().FullName + ": " + inner.Message);
            text.Append("log:\r\n");
            // A read failure becomes a "log unreadable" fact after the header, so the rest of the
            // report is still returned.
            try {
                var log = Path.Combine(root, WindowsIntegration.LogName);
                if (File.Exists(log)) foreach (var entry in File.ReadAllLines(log).Reverse().Take(logLines ?? LogLines).Reverse()) text.Append("  ").Append(entry).Append("\r\n");
            } catch (IOException e) { line("log unreadable", e.Message); } catch (UnauthorizedAccessException e) { line("log unreadable", e.Message); }
            return text.ToString();
        }
    }
}
