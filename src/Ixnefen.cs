/*
 * Catalogues every failure as an ErrorEntry keyed by code, and Errors.Make builds a
 * LauncherException by filling the entry's named {placeholders}. Low-level failures reach the
 * catalogue in two ways: Classify maps file errors by exception type and HRESULT, and Web maps
 * HTTP or network status. Rollback re-labels game-version mismatches when an older release is in
 * use. Display, Render and Status turn a failure into player text; a valid override may replace a
 * player entry, while Internal failures always show the generic internal-error entry with their
 * code. ErrorFlow passes failures to a reporter callback, remembers the last one shown, and reruns
 * retryable work when the player picks Retry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Ixnefen
{
  /// <summary>The catalogued problems every failure path can produce.</summary>
  public sealed class ErrorEntry
  {
    /// <summary>
    /// The lookup key in the Errors table. Codes must be unique across Entries, because the table
    /// is built with ToDictionary, which throws on a duplicate key while the class initialises.
    /// </summary>
    public readonly string Code;
    /// <summary>
    /// Internal entries are never shown as written. Display replaces them with the internal-error
    /// entry and passes this code as its {code}.
    /// </summary>
    public readonly ErrorKind Kind;
    /// <summary>
    /// Template text whose {name} placeholders are filled by Errors.Substitute from the arguments
    /// given to Make. A placeholder with no matching argument stays in the text literally.
    /// </summary>
    public readonly string Text;
    public ErrorEntry(string code, ErrorKind kind, string text)
    {
      Code = code;
      Kind = kind;
      Text = text;
    }
  }

  /// <summary>A failure the launcher deliberately reports rather than crashes on.</summary>
  public sealed class LauncherException : System.IO.IOException
  {
    /// <summary>
    /// Because this derives from IOException, a catch of IOException also catches it. Classify
    /// returns it unchanged rather than reclassifying it.
    /// </summary>
    public readonly string Code;
    public readonly ErrorKind Kind;
    /// <summary>
    /// The named values that were substituted into Message. Display keeps them to re-render the
    /// text under an override, and Rollback carries them into a new entry.
    /// </summary>
    public readonly Dictionary<string, string> Arguments;
    public LauncherException(string code, ErrorKind kind, string message, Dictionary<string, string> arguments, Exception inner)
      : base(message, inner)
    {
      Code = code;
      Kind = kind;
      // A null map becomes an empty ordinal one, so readers such as Rollback's loop need no null
      // check.
      Arguments = arguments ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }
  }

  /// <summary>
  /// The catalogue of player-facing problems. Every failure every source can produce has an entry here
  /// and nowhere else. Entries are written for a tired player who hasn't read this program: what went
  /// wrong in plain language, then one numbered instruction. Nothing says "report this to the developer"
  /// unless the player genuinely has nothing they could check first.
  /// </summary>
  public static class Errors
  {
    /// <summary>
    /// Accepts only lowercase ASCII letters, digits and hyphens, from 3 to 48 characters; the
    /// longest built-in code is well under that.
    /// </summary>
    public static readonly Regex CodePattern = new Regex("^[a-z0-9-]{3,48}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Display renders every Internal-kind failure through this entry, with the real code as
    /// {code}.
    /// </summary>
    public const string InternalCode = "internal-error";
    /// <summary>
    /// The upper length bound checked by ValidOverride. A longer override is ignored and the
    /// built-in text is used instead.
    /// </summary>
    public const int MessageLimit = 800;
    public const int OverrideLimit = 256;

    /// <summary>
    /// Order only affects All; lookups go through Table. Player entries state the problem in plain
    /// words, then give steps. Internal entries hold short diagnostic text that the player never
    /// sees directly.
    /// </summary>
    private static readonly ErrorEntry[] Entries =
    {
      E("internal-error", ErrorKind.Internal, "Something went wrong on Alex's side, not yours. Nothing on your PC needs fixing. Send Robin this code: {code}"),

      E("steam-not-running", ErrorKind.Player,
        "Steam isn't running, and Ixnefen needs it open to start Valheim.\r\n\r\n" +
        "1. Open Steam.\r\n" +
        "2. Sign in to the account that owns Valheim.\r\n" +
        "3. Click Retry."),
      E("steam-signed-out", ErrorKind.Player,
        "Steam is open but nobody is signed in.\r\n\r\n" +
        "1. Sign in to the Steam account that owns Valheim.\r\n" +
        "2. Leave Steam open.\r\n" +
        "3. Click Retry."),
      E("steam-other-session", ErrorKind.Player,
        "Steam is running under a different Windows sign-in, or as administrator, so Ixnefen can't use it.\r\n\r\n" +
        "1. Close Steam completely (right-click the Steam icon near the clock > Exit).\r\n" +
        "2. Open Steam again normally, by double-clicking it - not with \"Run as administrator\".\r\n" +
        "3. Click Retry."),
      E("launcher-elevated", ErrorKind.Player,
        "Ixnefen can't see Steam, and it's running as administrator - that's the likely reason.\r\n\r\n" +
        "1. Close this window.\r\n" +
        "2. Open it again from Start > Ixnefen, with a normal double-click - not \"Run as administrator\".\r\n" +
        "3. Make sure Steam is open and signed in."),
      E("steam-not-registered", ErrorKind.Player,
        "Windows can't tell Ixnefen where Steam is. That usually means Steam is installed for a different Windows user, or it has never been opened on this account.\r\n\r\n" +
        "1. Open Steam and sign in once.\r\n" +
        "2. Click Retry.\r\n\r\n" +
        "If Steam is definitely open, use Choose folder and pick your Valheim folder yourself."),
      E("another-launcher-open", ErrorKind.Player,
        "Another Ixnefen window is already working.\r\n\r\n" +
        "1. Finish or close that window.\r\n" +
        "2. Click Retry."),
      E("game-running", ErrorKind.Player,
        "Valheim is still running, and mods can't be changed while it is.\r\n\r\n" +
        "1. Close Valheim completely.\r\n" +
        "2. Click Retry."),
      E("env-override-conflict", ErrorKind.Player,
        "This PC has leftover IXNEFEN settings in Windows that would override the launcher.\r\n\r\n" +
        "1. Close this window.\r\n" +
        "2. Send Robin this code - removing them is a two-minute fix and he'll walk you through it."),
      E("settings-invalid", ErrorKind.Player,
        "Ixnefen's saved setup is unreadable, so it doesn't know where Valheim is or what your password is.\r\n" +
        "Click Setup and enter the server password again. Nothing else is lost."),

      E("valheim-not-found", ErrorKind.Player,
        "Ixnefen couldn't find Valheim in any of your Steam libraries.\r\n" +
        "Click Choose folder and pick the folder that has valheim.exe in it - normally ...\\steamapps\\common\\Valheim."),
      E("valheim-multiple-installs", ErrorKind.Player,
        "You have more than one copy of Valheim installed, so Ixnefen doesn't know which to use.\r\n" +
        "Click Choose folder and pick the one you play - the folder that has valheim.exe in it, normally ...\\steamapps\\common\\Valheim."),
      E("valheim-folder-invalid", ErrorKind.Player,
        "That folder isn't a Steam copy of Valheim.\r\n" +
        "Pick the folder that has valheim.exe in it, normally ...\\steamapps\\common\\Valheim."),
      E("valheim-updating", ErrorKind.Player,
        "Valheim has a Steam update waiting or in progress.\r\n\r\n" +
        "1. Open Steam > Library > Valheim and press the blue Update button. If it's already downloading, watch Steam > Downloads until it finishes.\r\n" +
        "2. Click Retry.\r\n\r\n" +
        "Ixnefen starts the game directly, so Steam doesn't update it for you.\r\n" +
        "Your build {steamBuild}, needed {requiredBuild}."),
      E("valheim-outdated", ErrorKind.Player,
        "Your Valheim is older than the modpack needs.\r\n\r\n" +
        "1. Open Valheim in your Steam Library and press the blue Update button. If there's no Update button, restart Steam and look again.\r\n" +
        "2. When it finishes, click Retry.\r\n\r\n" +
        "Ixnefen starts the game directly, so Steam doesn't update it for you.\r\n" +
        "Your build {steamBuild}, needed {requiredBuild}."),
      E("valheim-beta-branch", ErrorKind.Player,
        "Your Valheim is on a Steam beta branch ({betaKey}), which is a different version from the one the modpack needs.\r\n\r\n" +
        "1. In Steam: Library > right-click Valheim > Properties > Betas.\r\n" +
        "2. Set Beta Participation to \"None\".\r\n" +
        "3. Let Steam download the normal version - press the blue Update button if it doesn't start on its own - then click Retry.\r\n\r\n" +
        "Your build {steamBuild}, needed {requiredBuild}."),
      E("valheim-newer-than-pack", ErrorKind.Player,
        "Valheim just patched and the modpack hasn't caught up yet. Nothing to fix on your PC.\r\n" +
        "Ping Robin; it usually takes a few hours.\r\n\r\n" +
        "Your build {steamBuild}, needed {requiredBuild}."),

      E("password-empty", ErrorKind.Player,
        "No server password was entered.\r\n" +
        "Click Setup and type the password Robin gave you."),
      E("password-rejected", ErrorKind.Player,
        "The server password wasn't accepted.\r\n" +
        "Check it with Robin and type it again - watch for a trailing space when you paste."),
      E("password-stale", ErrorKind.Player,
        "The saved server password no longer works.\r\n" +
        "Click Setup and enter the current password."),

      E("downloads-paused", ErrorKind.Player,
        "Mod downloads are paused right now. Nothing to fix on your PC.\r\n" +
        "Try again in a few minutes, or ping Robin if it stays that way."),
      E("site-error", ErrorKind.Player,
        "The mod download site answered with an error. Nothing to fix on your PC.\r\n" +
        "Try again in a few minutes; send Robin this code if it keeps happening."),
      E("launcher-retired", ErrorKind.Player,
        "This version of Ixnefen has been retired and can't download mods any more.\r\n" +
        "Get the current installer from https://downloads.example and install it, then open Ixnefen again."),
      E("launcher-too-old", ErrorKind.Player,
        "The modpack needs a newer version of Ixnefen than the one you have.\r\n" +
        "Get the current installer from https://downloads.example and install it, then open Ixnefen again."),
      E("no-connection", ErrorKind.Player,
        "Ixnefen couldn't reach the mod download site at all.\r\n\r\n" +
        "1. Check that this PC is online.\r\n" +
        "2. If you use a VPN, try turning it off.\r\n" +
        "3. Click Retry."),
      E("connection-timeout", ErrorKind.Player,
        "The mod download took too long and gave up.\r\n\r\n" +
        "1. Check your connection.\r\n" +
        "2. Click Retry."),
      E("secure-connection-failed", ErrorKind.Player,
        "Windows couldn't make a secure connection to the download site.\r\n\r\n" +
        "1. Check that this PC's clock and date are correct.\r\n" +
        "2. If you use a VPN or antivirus that filters web traffic, turn that off and click Retry.\r\n\r\n" +
        "Don't turn Windows Defender off; it isn't the cause."),

      E("unknown-mod-loader", ErrorKind.Player,
        "Another mod manager, such as r2modman or Thunderstore, has installed its own loader ({file}) into your Valheim folder. Ixnefen won't touch it.\r\n\r\n" +
        "1. Remove the mods with the manager that installed them.\r\n" +
        "2. Or, in Steam: Library > right-click Valheim > Properties > Installed Files > Verify integrity of game files.\r\n" +
        "3. Then click Setup here."),
      E("unknown-loader-version", ErrorKind.Player,
        "Your Valheim folder already has a mod loader (winhttp.dll) that Ixnefen doesn't recognise, so it won't overwrite it.\r\n\r\n" +
        "1. Remove the mods with the manager that installed them.\r\n" +
        "2. Or, in Steam: Library > right-click Valheim > Properties > Installed Files > Verify integrity of game files.\r\n" +
        "3. Then click Setup here."),
      E("legacy-bepinex-file", ErrorKind.Player,
        "There's a file called BepInEx sitting in your Valheim folder where a folder should be.\r\n\r\n" +
        "1. Rename or delete that file.\r\n" +
        "2. Click Setup."),
      E("loader-setup-needed", ErrorKind.Player,
        "Valheim needs the mod loader installed before Ixnefen can start it.\r\n" +
        "Click Setup."),
      E("linked-path", ErrorKind.Player,
        "One of the folders in the way ({path}) is a shortcut-style link (a junction or symlink). Ixnefen needs Valheim and its own folder to sit on a normal path.\r\n" +
        "Send Robin this code with that path; moving it back is quick."),
      E("content-changed-locally", ErrorKind.Player,
        "One of the mod files changed or went missing since the last check - usually antivirus removing it, or a manual edit.\r\n" +
        "Click Repair to put the verified files back."),
      E("game-exited-at-start", ErrorKind.Player,
        "Valheim started and then closed again within ten seconds.\r\n\r\n" +
        "1. Click Repair and try Play again.\r\n" +
        "2. If it still happens, click Roll back.\r\n" +
        "3. If that doesn't help either, click Copy details and send them to Robin."),

      E("rollback-game-version", ErrorKind.Player,
        "That earlier version of the mods was built for a different Valheim ({requiredBuild}) than the one Steam has now ({steamBuild}) - usually an older one - so it can't be used any more.\r\n\r\n" +
        "Nothing is broken, and nothing on your PC needs fixing.\r\n" +
        "Click Play to use the current version, or Repair if the current one is misbehaving."),
      E("no-previous-release", ErrorKind.Player,
        "There's no earlier mod version saved to roll back to - this is the first one on this PC.\r\n" +
        "Try Repair instead."),
      E("nothing-to-repair", ErrorKind.Player,
        "There are no mods installed yet, so there's nothing to repair.\r\n" +
        "Click Setup."),

      E("disk-full", ErrorKind.Player,
        "The drive holding {path} is out of space.\r\n\r\n" +
        "1. Free up a few gigabytes on that drive.\r\n" +
        "2. Click Retry."),
      E("access-denied", ErrorKind.Player,
        "Windows blocked Ixnefen from using one of the files.\r\n\r\n" +
        "1. Close Valheim and any mod manager (r2modman, Thunderstore).\r\n" +
        "2. Check whether your antivirus quarantined something - if it did, tell Robin what it named.\r\n" +
        "3. Click Retry."),
      E("file-in-use", ErrorKind.Player,
        "Another program is holding on to a game or mod file.\r\n\r\n" +
        "1. Close Valheim.\r\n" +
        "2. Close r2modman or Thunderstore if either is open.\r\n" +
        "3. Click Retry."),

      E("unexpected", ErrorKind.Internal, "Unexpected failure."),
      E("launcher-key-missing", ErrorKind.Internal, "This build is missing its content verification key."),
      E("launcher-key-invalid", ErrorKind.Internal, "Invalid public content signing key."),
      E("manifest-size-invalid", ErrorKind.Internal, "Invalid signed manifest size."),
      E("manifest-signature-invalid", ErrorKind.Internal, "Content signature verification failed."),
      E("manifest-contract-invalid", ErrorKind.Internal, "Unsupported content manifest shape."),
      E("manifest-archive-invalid", ErrorKind.Internal, "Invalid archive metadata."),
      E("manifest-inventory-invalid", ErrorKind.Internal, "Invalid content inventory."),
      E("manifest-member-invalid", ErrorKind.Internal, "Invalid package member."),
      E("manifest-expanded-limit", ErrorKind.Internal, "Expanded content exceeds limit."),
      E("manifest-path-collision", ErrorKind.Internal, "File/directory collision."),
      E("manifest-config-path-invalid", ErrorKind.Internal, "Invalid approved config path."),
      E("manifest-config-section-invalid", ErrorKind.Internal, "Invalid config section."),
      E("manifest-config-value-invalid", ErrorKind.Internal, "Invalid config value."),
      E("manifest-messages-invalid", ErrorKind.Internal, "Invalid signed message overrides."),
      E("hookgen-config-missing", ErrorKind.Internal, "Content release is missing its signed HookGen assembly configuration."),
      E("hookgen-config-conflict", ErrorKind.Internal, "Conflicting signed HookGen configuration aliases."),
      E("hookgen-too-many", ErrorKind.Internal, "Too many signed HookGen assembly names."),
      E("hookgen-name-unsafe", ErrorKind.Internal, "Unsafe signed HookGen assembly name."),
      E("package-path-invalid", ErrorKind.Internal, "Invalid package path."),
      E("package-path-unsafe", ErrorKind.Internal, "Unsafe Windows package path."),
      E("package-path-escape", ErrorKind.Internal, "Path escaped content root."),
      E("content-directory-expected", ErrorKind.Internal, "Expected a content directory."),
      E("size-limit-exceeded", ErrorKind.Internal, "Size limit exceeded."),
      E("content-address-invalid", ErrorKind.Internal, "Invalid content address."),
      E("content-origin-invalid", ErrorKind.Internal, "Invalid content origin."),
      E("download-redirect", ErrorKind.Internal, "Content download was redirected."),
      E("download-too-large", ErrorKind.Internal, "Content download exceeded its cap."),
      E("download-refused", ErrorKind.Internal, "Content download was refused."),
      E("download-failed", ErrorKind.Internal, "Content download failed."),
      E("pack-missing", ErrorKind.Internal, "The signed pack archive is missing from the download site."),
      E("pointer-invalid", ErrorKind.Internal, "Invalid current content pointer."),
      E("profile-invalid", ErrorKind.Internal, "Invalid profile pointer."),
      E("profile-unexpected-file", ErrorKind.Internal, "Unexpected profile file: {name}"),
      E("release-id-conflict", ErrorKind.Internal, "Release ID metadata conflict."),
      E("staged-verification-failed", ErrorKind.Internal, "Staged content failed verification."),
      E("pointer-changed", ErrorKind.Internal, "Content selection changed during launch."),
      E("archive-integrity", ErrorKind.Internal, "Archive integrity check failed."),
      E("archive-inventory", ErrorKind.Internal, "Archive inventory mismatch."),
      E("archive-entry-unsafe", ErrorKind.Internal, "Unsafe archive entry."),
      E("archive-expansion-limit", ErrorKind.Internal, "Archive expansion limit exceeded."),
      E("archive-member-metadata", ErrorKind.Internal, "Archive member metadata mismatch."),
      E("archive-member-integrity", ErrorKind.Internal, "Package member integrity check failed."),
      E("archive-member-missing", ErrorKind.Internal, "Missing package member."),
      E("embedded-manifest-invalid", ErrorKind.Internal, "Invalid embedded manifest."),
      E("embedded-inventory-mismatch", ErrorKind.Internal, "Embedded content inventory mismatch."),
      E("steam-installdir-invalid", ErrorKind.Internal, "Invalid Steam installation directory."),
      E("steam-build-unreadable", ErrorKind.Internal, "Unreadable Steam build number."),
      E("preloader-missing", ErrorKind.Internal, "BepInEx preloader is missing."),
      E("launch-argument-unsafe", ErrorKind.Internal, "Unsafe launch argument."),
      E("manifest-no-loader", ErrorKind.Internal, "Authenticated content has no game loader."),
      E("loader-integrity", ErrorKind.Internal, "Game loader integrity check failed."),
      E("loader-recovery-incomplete", ErrorKind.Internal, "Loader recovery was incomplete. Original loader files remain at {backup}. Legacy mod backup: {legacyBackup}."),
      E("game-start-failed", ErrorKind.Internal, "Valheim did not start."),
    };

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so "Disk-Full" finds no entry.
    /// </summary>
    private static readonly Dictionary<string, ErrorEntry> Table = Entries.ToDictionary(e => e.Code, StringComparer.Ordinal);

    /// <summary>
    /// Codes that Attempt may offer to run again. Each one names a condition the player can clear
    /// without restarting, such as closing the game or freeing disk space.
    /// </summary>
    private static readonly HashSet<string> RetryCodes = new HashSet<string>(new[]
    {
      "steam-not-running", "steam-signed-out", "steam-other-session", "steam-not-registered",
      "another-launcher-open", "game-running",
      "valheim-updating", "valheim-outdated", "valheim-beta-branch",
      "no-connection", "connection-timeout", "secure-connection-failed",
      "downloads-paused", "site-error",
      "disk-full", "access-denied", "file-in-use",
    }, StringComparer.Ordinal);

    /// <summary>
    /// Codes for which the reporter can let the player pick the game folder by hand.
    /// steam-not-registered appears in this set and in RetryCodes.
    /// </summary>
    private static readonly HashSet<string> PickerCodes = new HashSet<string>(new[]
    {
      "valheim-not-found", "valheim-multiple-installs", "valheim-folder-invalid", "steam-not-registered",
    }, StringComparer.Ordinal);

    /// <summary>
    /// Version mismatches that Rollback re-labels as rollback-game-version. valheim-updating is not
    /// among them and passes through unchanged.
    /// </summary>
    private static readonly HashSet<string> RollbackVersionCodes = new HashSet<string>(new[]
    {
      "valheim-outdated", "valheim-newer-than-pack", "valheim-beta-branch",
    }, StringComparer.Ordinal);

    /// <summary>
    /// Yields entries in declaration order, including Internal ones.
    /// </summary>
    public static IEnumerable<ErrorEntry> All => Entries;
    /// <summary>
    /// Returns null for an unknown code. A null code throws from Dictionary.TryGetValue, unlike
    /// Retryable and Pickable, which turn null into the empty string and so answer false.
    /// </summary>
    public static ErrorEntry Entry(string code) { ErrorEntry e; return Table.TryGetValue(code, out e) ? e : null; }
    public static bool Retryable(string code) { return RetryCodes.Contains(code ?? ""); }
    public static bool Pickable(string code) { return PickerCodes.Contains(code ?? ""); }

    /// <summary>Named substitutions come in key,value pairs.</summary>
    public static Dictionary<string, string> Arguments(string[] pairs)
    {
      // Keys are ordinal, so they must match placeholder names exactly. Example: {"path",
      // "D:\Games", "name", null} gives path → "D:\Games" and name → "". A repeated key keeps its
      // last value.
      var result = new Dictionary<string, string>(StringComparer.Ordinal);
      if (pairs == null) return result;
      // An odd count means some key lost its value. Throwing here surfaces the mistake at the Make
      // call rather than as a half-filled message.
      if (pairs.Length % 2 != 0) throw new System.ArgumentException("Named error arguments come in pairs.");
      for (int i = 0; i < pairs.Length; i += 2) result[pairs[i]] = pairs[i + 1] ?? "";
      return result;
    }

    public static LauncherException Make(string code, params string[] pairs) { return Make(code, null, pairs); }
    /// <summary>
    /// Throws for a code outside the catalogue rather than producing an uncatalogued failure. Code
    /// and Kind come from the entry, Message is the entry text with the arguments filled in, and
    /// inner keeps the original exception for diagnostics.
    /// </summary>
    public static LauncherException Make(string code, Exception inner, params string[] pairs)
    {
      var entry = Entry(code);
      if (entry == null) throw new System.ArgumentException("Unknown error code: " + code);
      var args = Arguments(pairs);
      return new LauncherException(entry.Code, entry.Kind, Substitute(entry.Text, args), args, inner);
    }

    public static string Substitute(string text, IDictionary<string, string> arguments)
    {
      // Each key replaces every occurrence of {key}, and a null value becomes empty. Example:
      // "needed {requiredBuild}" with requiredBuild → "123" becomes "needed 123".
      if (arguments != null)
        foreach (var pair in arguments) text = text.Replace("{" + pair.Key + "}", pair.Value ?? "");
      return text;
    }

    /// <summary>Only bounded, printable text may replace a built-in entry.</summary>
    public static bool ValidOverride(string text)
    {
      // Accepts 1 to MessageLimit characters with no control character other than line feed. A
      // carriage return or a tab anywhere rejects the whole override.
      return text != null && text.Length >= 1 && text.Length <= MessageLimit
        && !text.Any(c => char.IsControl(c) && c != '\n');
    }

    /// <summary>The text to show: an internal entry always keeps the default, and overrides only apply
    /// to built-in entries.</summary>
    public static string Display(LauncherException error, IDictionary<string, string> overrides)
    {
      if (error == null) return "";
      // Internal failures ignore their own text and arguments. The player sees the internal-error
      // entry with {code} set to the real code, e.g. "manifest-size-invalid". Only an override
      // keyed "internal-error" can change that text.
      if (error.Kind == ErrorKind.Internal) return Render(InternalCode, Arguments(new[] { "code", error.Code }), overrides);
      return Render(error.Code, error.Arguments, overrides);
    }

    /// <summary>Choose built-in or override text, then fill in the specific values.</summary>
    public static string Render(string code, IDictionary<string, string> arguments, IDictionary<string, string> overrides)
    {
      // Entry throws on a null code. An unknown code yields empty text unless an override supplies
      // some.
      var entry = Entry(code);
      string text = entry == null ? "" : entry.Text;
      string custom;
      // An override that fails ValidOverride is silently dropped in favour of the built-in text.
      // Substitution happens after the choice, so an override can use the same placeholders as the
      // entry it replaces.
      if (overrides != null && overrides.TryGetValue(code, out custom) && ValidOverride(custom)) text = custom;
      return Substitute(text, arguments);
    }

    /// <summary>When a player has chosen an older release, a game-version mismatch is not news about
    /// Steam - it is news about the release itself, which is the one thing that has changed.</summary>
    public static LauncherException Rollback(LauncherException error)
    {
      // Null and all other codes pass through unchanged, so a caller can feed every failure from a
      // rolled-back launch through here.
      if (error == null || !RollbackVersionCodes.Contains(error.Code)) return error;
      var pairs = new List<string>();
      // Flattens the arguments back into key,value pairs so Make can rebuild them. steamBuild and
      // requiredBuild then fill the new entry's placeholders, and the original failure becomes the
      // inner exception.
      foreach (var pair in error.Arguments) { pairs.Add(pair.Key); pairs.Add(pair.Value); }
      return Make("rollback-game-version", error, pairs.ToArray());
    }

    /// <summary>Truncate a diagnostic, at a word boundary where there is one in the second half.</summary>
    public static string Clip(string text, int limit)
    {
      // Null text, or text already within the limit, is returned as it is.
      if (text == null || text.Length <= limit) return text;
      var cut = text.Substring(0, limit);
      var space = cut.LastIndexOf(' ');
      // Example with limit 200: if the last space in the first 200 characters is at index 180, the
      // cut moves back to 180. If it is at 60, which is not beyond 100, the hard cut at 200 is
      // kept so most of the text is not lost.
      if (space > limit / 2) cut = cut.Substring(0, space);
      // Trailing spaces and punctuation are stripped before the ellipsis is added, so the result
      // is at most limit + 1 characters.
      return cut.TrimEnd(' ', '.', ',', ';', ':') + "…";
    }

    /// <summary>The single status line: the first line of the shown text.</summary>
    public static string Status(LauncherException error, IDictionary<string, string> overrides, int limit = 200)
    {
      if (error == null) return "Launch stopped. Click Play to try again.";
      // CRLF is normalised first so that splitting on '\n' handles both line endings. Blank
      // leading lines are skipped.
      var first = Display(error, overrides)
        .Replace("\r\n", "\n").Split('\n').FirstOrDefault(line => line.Trim().Length > 0);
      var text = Clip((first ?? "").Trim(), limit);
      // Empty display text, such as an unknown code with no override, falls back to the same
      // generic line as a null error.
      if (text.Length == 0) return "Launch stopped. Click Play to try again.";
      // Adds a full stop unless the line already ends in one, an exclamation mark or Clip's
      // ellipsis. Example: file-in-use gives "Stopped: Another program is holding on to a game or
      // mod file. Click Play to try again."
      if (!text.EndsWith(".") && !text.EndsWith("!") && !text.EndsWith("…")) text = text + ".";
      return "Stopped: " + text + " Click Play to try again.";
    }

    /// <summary>Convert any exception — mainly a low-level file failure — into the catalogue.</summary>
    public static LauncherException Classify(Exception error, string path)
    {
      // A failure already in the catalogue is returned unchanged, keeping its code and arguments.
      var already = error as LauncherException;
      if (already != null) return already;

      int hr = HResultOf(error);
      // These two HRESULTs are reported as disk-full. The path is passed on so the message can
      // name the drive's location.
      if (hr == unchecked((int)0x80070070) || hr == unchecked((int)0x80070027))
        return Make("disk-full", error, "path", path ?? "");
      // The exception type and the HRESULT are each checked on their own, so an IOException
      // carrying that HRESULT is also reported as access-denied.
      if (error is UnauthorizedAccessException || hr == unchecked((int)0x80070005))
        return Make("access-denied", error);
      // These two HRESULTs are reported as file-in-use. Anything unmatched falls through to the
      // Internal code "unexpected".
      if (hr == unchecked((int)0x80070020) || hr == unchecked((int)0x80070021))
        return Make("file-in-use", error);
      return Make("unexpected", error);
    }

    /// <summary>The numeric code of a failure.</summary>
    public static int HResultOf(Exception error)
    {
      // A failure while reading HResult yields 0, which matches none of Classify's codes.
      try { return error == null ? 0 : error.HResult; } catch { return 0; }
    }

    /// <summary>Run an action and return its launcher failure, or null when it succeeds.</summary>
    public static LauncherException Probe(Action action)
    {
      // Only LauncherException is caught; any other exception escapes to the caller.
      try { action(); return null; } catch (LauncherException error) { return error; }
    }

    /// <summary>
    /// An HTTP response takes priority over the transport status. pack marks a request for the pack
    /// archive, and firstRun picks password-rejected over password-stale for credential failures.
    /// </summary>
    public static LauncherException Web(System.Net.WebException error, bool pack, bool firstRun)
    {
      // The cast yields null when there is no response or when the response is not an HTTP one.
      var response = error.Response as System.Net.HttpWebResponse;
      if (response != null)
      {
        switch ((int)response.StatusCode)
        {
          // A 404 for the pack archive means the archive is absent. For any other request it
          // counts as a password problem, the same as 401 and 403.
          case 404: if (pack) return Make("pack-missing", error); return Make(firstRun ? "password-rejected" : "password-stale", error);
          case 401: case 403: return Make(firstRun ? "password-rejected" : "password-stale", error);
          case 410: return Make("launcher-retired", error);
          case 503: return Make("downloads-paused", error);
          // Any other status of 500 or above becomes site-error, and everything below becomes
          // download-refused. Example: 502 → site-error, 429 → download-refused.
          default: return (int)response.StatusCode >= 500
            ? Make("site-error", error) : Make("download-refused", error);
        }
      }
      // With no HTTP response, no status code arrived, so WebExceptionStatus decides.
      switch (error.Status)
      {
        case System.Net.WebExceptionStatus.NameResolutionFailure:
        case System.Net.WebExceptionStatus.ConnectFailure:
        case System.Net.WebExceptionStatus.ProxyNameResolutionFailure:
          return Make("no-connection", error);
        // A cancelled request is grouped with timeouts.
        case System.Net.WebExceptionStatus.RequestCanceled:
        case System.Net.WebExceptionStatus.Timeout:
          return Make("connection-timeout", error);
        case System.Net.WebExceptionStatus.TrustFailure:
        case System.Net.WebExceptionStatus.SecureChannelFailure:
          return Make("secure-connection-failed", error);
        default:
          // download-failed is Internal, so the player sees the generic internal-error text with
          // this code.
          return Make("download-failed", error);
      }
    }

    private static ErrorEntry E(string code, ErrorKind kind, string text)
    {
      return new ErrorEntry(code, kind, text);
    }
  }

  /// <summary>
  /// Shows one player problem and records whether it was dismissed.
  /// </summary>
  public sealed class ErrorFlow
  {
    /// <summary>
    /// Receives the failure, whether to offer Retry and whether to offer choosing the folder, and
    /// returns the player's choice.
    /// </summary>
    private readonly Func<LauncherException, bool, bool, ErrorAction> report;
    /// <summary>
    /// Set before the reporter runs and cleared only by Forget or the next Show.
    /// </summary>
    public LauncherException Shown { get; private set; }

    public ErrorFlow(Func<LauncherException, bool, bool, ErrorAction> reporter)
    {
      // Rejecting null here means Show never needs to check the callback.
      if (reporter == null) throw new ArgumentNullException("reporter");
      report = reporter;
    }

    /// <summary>Forget the last shown problem, so the next failure is reported afresh.</summary>
    public void Forget() { Shown = null; }

    /// <summary>
    /// Records error as Shown before calling the reporter, so Dismissed recognises it when a caller
    /// catches it later. retry and choose are passed straight through.
    /// </summary>
    public ErrorAction Show(LauncherException error, bool retry, bool choose)
    {
      Shown = error;
      return report(error, retry, choose);
    }

    /// <summary>True when this failure was the one already put in front of the player.</summary>
    public bool Dismissed(Exception error)
    {
      // Compares by reference, not by code. A new exception with the same code, or one wrapped by
      // Rollback or Make, does not count as dismissed.
      return error != null && ReferenceEquals(error, Shown);
    }

    public bool Retry(LauncherException error)
    {
      // Offers Retry but not folder picking. Returns true only when the reporter answers
      // ErrorAction.Retry.
      return Show(error, true, false) == ErrorAction.Retry;
    }

    /// <summary>Run one piece of work, offering Retry for retryable failures and running it again when chosen.</summary>
    public T Attempt<T>(Func<T> work)
    {
      // Loops until work succeeds or a failure is not retried. A retryable failure is shown with
      // Retry offered; choosing Retry runs work again, and any other choice rethrows the same
      // exception, now marked Shown. Non-retryable failures are rethrown without being shown, and
      // other exception types pass straight through.
      while (true)
      {
        try { return work(); }
        catch (LauncherException error) { if (!(Errors.Retryable(error.Code) && Retry(error))) throw; }
      }
    }

    /// <summary>Run one piece of work, surfacing only genuine launch failures.</summary>
    public void Attempt(Action work) { Attempt(() => { work(); return true; }); }
  }

  // ─── Model ───────────────────────────────────────────────────────────────
  public sealed class FileSpec
  {
    public string path;
    public long size;
    public string sha256;
  }

  public sealed class ArchiveSpec
  {
    public string path;
    public long size;
    public string sha256;
  }

  public sealed class Manifest
  {
    public int schema;
    public string releaseId;
    public string compatibilityId;
    public int minLauncherVersion;
    public string gameBuildId;
    public ArchiveSpec archive;
    public FileSpec[] files;
    /// <summary>
    /// Three levels of string keys lead to a string value. The catalogue has separate codes for an
    /// invalid config path, section and value.
    /// </summary>
    public Dictionary<string, Dictionary<string, Dictionary<string, string>>> approvedConfig;
    /// <summary>
    /// Replacement texts keyed by error code. Render uses one only when ValidOverride accepts it,
    /// and Internal failures are looked up under internal-error rather than their own code.
    /// </summary>
    public Dictionary<string, string> messages;
  }

  /// <summary>A release holding its own copies of the signed manifest bytes and signature,
  /// with the parsed manifest.</summary>
  public sealed class SignedRelease
  {
    public readonly byte[] Bytes;
    public readonly byte[] Signature;
    public readonly Manifest Manifest;
    internal SignedRelease(byte[] bytes, byte[] signature, Manifest manifest)
    {
      // Clones both arrays so later changes to the caller's buffers cannot alter the stored bytes.
      // The Manifest object is shared, not copied.
      Bytes = (byte[])bytes.Clone();
      Signature = (byte[])signature.Clone();
      Manifest = manifest;
    }
  }

  public sealed class Pointer
  {
    /// <summary>
    /// New pointers start at schema 2.
    /// </summary>
    public int schema = 2;
    public string releaseId;
    public string compatibilityId;
    public string profile;
    public string previousProfile;
    public bool launched;
  }

  public sealed class PackResult
  {
    public string Action;
    public string ProfilePath;
    public bool Changed;
    public Pointer Pointer;
  }

  /// <summary>Disposable transaction: the undo action runs unless committed.</summary>
  public sealed class InstallTransaction : IDisposable
  {
    private readonly Action rollback;
    private bool committed;
    public InstallTransaction(Action undo) { rollback = undo; }
    public void Commit() { committed = true; }
    public void Dispose()
    {
      // Meant for a using block with Commit as its last step. An exception before Commit leaves
      // committed false, so leaving the block runs the undo; a null undo makes Dispose do nothing.
      if (!committed && rollback != null) rollback();
    }
  }
}
