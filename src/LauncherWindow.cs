/*
 * Runs a Windows Forms launcher that checks signed mod content, installs, repairs or rolls it
 * back, and starts Valheim through Steam. It also has a command-line mode that only validates a
 * manifest file. Main opens LauncherWindow, whose Shown event calls Begin; Begin runs Run on a
 * worker thread, which goes through fixed stages: launcher lock, trust key, game and Steam checks,
 * setup or saved settings, content work, a final check and the game start. Worker code reaches the
 * UI only through the Invoke-based UI and Stage helpers. Failures go through ErrorFlow to Report,
 * which gathers diagnostics and shows ErrorDialog. Fields such as stage, releaseId and the build
 * strings are written during a run so a later report can describe it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ixnefen {
static class Program {
  /// <summary>
  /// The validate mode needs exactly two arguments and returns 0 only if reading, Validate and
  /// HookAssemblies all succeed. On any exception it writes the LauncherException code, or else the
  /// exception type name, to stderr and returns 1.
  /// </summary>
  [STAThread] static int Main(string[] args) {
    if (args.Length == 2 && args[0] == "--validate-manifest") {
      try {
        var m = Json.FileRead<Manifest>(Path.GetFullPath(args[1]));
        ManifestTrust.Validate(m); ManifestTrust.HookAssemblies(m); return 0;
      } catch (Exception e) {
        var l = e as LauncherException;
        Console.Error.WriteLine((l == null ? e.GetType().Name : l.Code) + ": " + e.Message);
        return 1;
      }
    }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // Every argument must be one of the three flags, but repeats and combinations pass. For
    // example, "--setup --repair" reaches the window with both flags set.
    if (System.Linq.Enumerable.Any(args, a => a != "--setup" && a != "--repair" && a != "--rollback")) { MessageBox.Show("Unknown launcher option.", "Ixnefen"); return 1; }
    Application.Run(new LauncherWindow(args));
    // Begin and Run set this: 0 after a start or a cancel, 1 after a failure.
    return Environment.ExitCode;
  }
  /// <summary>
  /// The embedded resource name is "Ixnefen." plus the given name, and its text is trimmed. Any
  /// missing resource is reported as launcher-key-missing, whatever name was asked for.
  /// </summary>
  internal static string Resource(string name) {
    using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Ixnefen." + name)) {
      if (stream == null) throw Errors.Make("launcher-key-missing");
      using (var reader = new StreamReader(stream)) return reader.ReadToEnd().Trim();
    }
  }
  /// <summary>
  /// Shows a modal prompt and returns the typed text untrimmed. Cancel throws
  /// OperationCanceledException, and blank or whitespace input throws password-empty.
  /// </summary>
  internal static string PromptPassword(Form owner) {
    using (var form = new Form { Text = "Ixnefen Setup", Width = 390, Height = 175,
      StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
      MaximizeBox = false, MinimizeBox = false }) {
      form.Controls.Add(new Label { Text = "Server password", Left = 16, Top = 16, AutoSize = true });
      var box = new TextBox { Left = 16, Top = 40, Width = 340, UseSystemPasswordChar = true };
      form.Controls.Add(box);
      var ok = new Button { Text = "Continue", Left = 255, Top = 78, Width = 100,
        DialogResult = DialogResult.OK };
      form.Controls.Add(ok); form.AcceptButton = ok;
      var cancel = new Button { Text = "Cancel", Left = 145, Top = 78, Width = 100,
        DialogResult = DialogResult.Cancel };
      form.Controls.Add(cancel); form.CancelButton = cancel;
      // Closing with the title-bar button also gives a result other than OK, so it counts as a
      // cancel.
      if (form.ShowDialog(owner) != DialogResult.OK) throw new OperationCanceledException();
      if (String.IsNullOrWhiteSpace(box.Text)) throw Errors.Make("password-empty");
      return box.Text;
    }
  }
}

/// <summary>What the player chose from the error window.</summary>
public enum ErrorAction { Ok, Retry, ChooseFolder }

/// <summary>
/// Measure works out the layout plan for an error window, and Show builds the real window from it.
/// Show takes only Body, TextHeight and Scrollbar from the plan and places its own buttons.
/// </summary>
static class ErrorDialog {
  /// <summary>
  /// Pixel sizes. MinText and MaxText bound the message box height.
  /// </summary>
  const int Margin = 20, TextWidth = 500, ButtonHeight = 32, MinText = 90, MaxText = 400;

  /// <summary>The body takes the measured wrapped height within fixed bounds; anything taller scrolls.</summary>
  internal static Plan Measure(string message, bool retry, bool choose, Font font) {
    var p = new Plan { Body = Lines(message) };
    // The width is measured 8 pixels narrower and 8 is added to the height to leave room for the
    // text box padding. A 60-pixel wrap becomes 90 and a 500-pixel wrap becomes 400 with a
    // scrollbar.
    int wrapped = TextRenderer.MeasureText(p.Body, font, new Size(TextWidth - 8, 0),
      TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 8;
    p.TextHeight = Math.Max(MinText, Math.Min(MaxText, wrapped));
    p.Scrollbar = wrapped > p.TextHeight;
    // This matches the client height Show computes. With TextHeight 90: 20+90+14+26+32+20 = 202.
    p.DialogHeight = Margin + p.TextHeight + 14 + 26 + ButtonHeight + Margin;
    p.Buttons.Add("Copy details");
    // Retry takes priority over Choose folder for the accept button. The list below runs left to
    // right: Copy details, Close, Choose folder, Retry, or just Copy details and OK.
    p.Accept = retry ? "Retry" : (choose ? "Choose folder" : "OK");
    p.Cancel = retry || choose ? "Close" : "OK";
    p.Focus = p.Accept;
    if (retry || choose) p.Buttons.Add("Close");
    if (choose) p.Buttons.Add("Choose folder");
    if (retry) p.Buttons.Add("Retry");
    if (!retry && !choose) p.Buttons.Add("OK");
    return p;
  }

  /// <summary>Modal failure descriptions: arbitrary length, wrapped, scrollable, with
  /// "Copy details" so the details can be pasted elsewhere.</summary>
  public static ErrorAction Show(IWin32Window owner, string message, string code,
      string details, bool retry, bool choose) {
    // Stays Ok if the window is closed without pressing any result button.
    var result = ErrorAction.Ok;
    using (var dialog = new Form { Text = "Ixnefen", StartPosition = FormStartPosition.CenterParent,
      FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
      ShowInTaskbar = false }) {
    using (var font = new Font("Segoe UI", 9.75f)) {
      dialog.Font = font;
      var plan = Measure(message, retry, choose, font);
      var body = new TextBox { Left = Margin, Top = Margin, Width = TextWidth, Height = plan.TextHeight,
        Multiline = true, ReadOnly = true, ScrollBars = plan.Scrollbar ? ScrollBars.Vertical : ScrollBars.None,
        BorderStyle = BorderStyle.None, TabStop = false, Text = plan.Body };
      // A borderless read-only box with the form's colour reads like a label but can still scroll
      // and be selected.
      body.BackColor = dialog.BackColor;
      dialog.Controls.Add(body);
      int codeTop = Margin + plan.TextHeight + 14;
      int buttonTop = codeTop + 26;
      dialog.Controls.Add(new Label { Text = "Code: " + code, Left = Margin, Top = codeTop, AutoSize = true,
        ForeColor = SystemColors.GrayText });
      // The client width is 500 + 2*20 = 540.
      dialog.ClientSize = new Size(TextWidth + 2 * Margin, buttonTop + ButtonHeight + Margin);
      var copy = new Button { Text = "Copy details", Left = Margin, Top = buttonTop, Width = 118, Height = ButtonHeight };
      // Clipboard.SetText throws on null or empty text or when the clipboard cannot be opened;
      // each of these shows "Copy failed" instead of ending the dialog.
      copy.Click += (s, e) => { try { Clipboard.SetText(details); copy.Text = "Copied"; }
        catch { copy.Text = "Copy failed"; } };
      dialog.Controls.Add(copy);
      int right = dialog.ClientSize.Width - Margin;
      Button primary = null, close = null;
      // Buttons are added right to left, so Retry is rightmost. The primary button is Retry if
      // present, otherwise Choose folder.
      if (retry) primary = Add(dialog, "Retry", buttonTop, ref right, () => result = ErrorAction.Retry);
      if (choose) { var c = Add(dialog, "Choose folder", buttonTop, ref right, () => result = ErrorAction.ChooseFolder); if (primary == null) primary = c; }
      // The close button says OK when there is no primary action. Every close path maps to
      // ErrorAction.Ok.
      close = Add(dialog, primary == null ? "OK" : "Close", buttonTop, ref right, () => result = ErrorAction.Ok);
      // Enter presses the primary button and Escape presses close. Focus is set both before
      // showing and again on Shown.
      dialog.AcceptButton = primary ?? close;
      dialog.CancelButton = close;
      dialog.ActiveControl = primary ?? close;
      dialog.Shown += (s, e) => (primary ?? close).Focus();
      dialog.ShowDialog(owner);
    }
    }
    return result;
  }

  /// <summary>
  /// Captions longer than 8 characters get 118 pixels, others 100, then a 10-pixel gap. With right
  /// at 520: Retry at 420, Choose folder at 292, Close at 182. DialogResult OK makes every button
  /// close the dialog after its handler records the choice.
  /// </summary>
  static Button Add(Form dialog, string caption, int top, ref int right, Action chosen) {
    int width = caption.Length > 8 ? 118 : 100;
    right -= width;
    var button = new Button { Text = caption, Left = right, Top = top, Width = width,
      Height = ButtonHeight, DialogResult = DialogResult.OK };
    button.Click += (s, e) => chosen();
    dialog.Controls.Add(button);
    right -= 10;
    return button;
  }

  /// <summary>
  /// Null becomes empty. CRLF is collapsed first so it is not doubled, and a lone "\r" is left as
  /// it is.
  /// </summary>
  static string Lines(string text) { return (text ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine); }

  /// <summary>
  /// The layout computed by Measure for a message and a set of options.
  /// </summary>
  internal sealed class Plan {
    public string Body;
    public int TextHeight, DialogHeight;
    public bool Scrollbar;
    public string Accept, Cancel, Focus;
    public System.Collections.Generic.List<string> Buttons = new System.Collections.Generic.List<string>();
  }
}

public enum ErrorKind { Player, Internal }

/// <summary>
/// The main window. Its four buttons all start Begin with different flags.
/// </summary>
sealed class LauncherWindow : Form {
  const string PickerPrompt = "Pick the folder that has valheim.exe in it - normally ...\\steamapps\\common\\Valheim";
  readonly Label status;
  readonly Button launch, setup, repair, rollback;
  /// <summary>
  /// True while a run is active. It blocks new runs and closing the window.
  /// </summary>
  bool busy;
  readonly string[] startup;
  string root, releaseId;
  string foundBuild, requiredBuild;
  /// <summary>
  /// The password typed during setup. SetupFetch keeps it across retries; Run and Begin's finally
  /// block clear it.
  /// </summary>
  string sessionPassword;
  /// <summary>
  /// Error message overrides, first from retained content and later from the adopted manifest. Used
  /// to render failures.
  /// </summary>
  System.Collections.Generic.Dictionary<string, string> overrides;
  readonly ErrorFlow flow;
  /// <summary>
  /// Code of the current step. It is logged and put into failure diagnostics.
  /// </summary>
  string stage = "startup";

  public LauncherWindow(string[] args) {
    startup = args;
    flow = new ErrorFlow(Report);
    Text = "Ixnefen"; Width = 565; Height = 205; StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
    root = WindowsIntegration.ApplicationRoot;
    Font = new Font("Segoe UI", 9.75f);
    status = new Label { Text = "Preparing Valheim...", Left = 20, Top = 20, Width = 510, Height = 70 };
    Controls.Add(status);
    launch = MakeButton("Play", 20, () => Begin(false, false, false));
    setup = MakeButton("Setup", 145, () => Begin(true, false, false));
    repair = MakeButton("Repair", 270, () => Begin(false, true, false));
    rollback = MakeButton("Roll back", 395, () => Begin(false, false, true));
    AcceptButton = launch; ActiveControl = launch;
    // Command-line flags start a run as soon as the window first appears.
    Shown += (s, e) => Begin(Array.Exists(startup, a => a == "--setup"),
      Array.Exists(startup, a => a == "--repair"), Array.Exists(startup, a => a == "--rollback"));
    // Closing is refused while a run is active, so the worker never outlives the window.
    FormClosing += (s, e) => { if (busy) e.Cancel = true; };
  }

  /// <summary>Re-enables the buttons after each run.</summary>
  internal void ReadyForNextRun() {
    foreach (var b in new[] { launch, setup, repair, rollback }) b.Enabled = true;
    AcceptButton = launch; ActiveControl = launch; launch.Focus();
  }
  Button MakeButton(string text, int left, Action action) {
    var b = new Button { Text = text, Left = left, Top = 105, Width = 115, Height = 30 };
    b.Click += (s, e) => action();
    Controls.Add(b);
    return b;
  }
  /// <summary>
  /// Invoke blocks the worker thread until the function returns on the UI thread, so dialog results
  /// come back synchronously; what the function threw is rethrown as it is (Mono wraps it).
  /// </summary>
  T UI<T>(Func<T> function) {
    // Control.Invoke runs the function on the UI thread and blocks the caller until it returns.
    // When called on the UI thread itself, it runs the function directly.
    try { return (T)Invoke(function); }
    catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null) {
      // Rethrows the inner exception with its original stack. The bare throw after it is never
      // reached.
      System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw;
    }
  }

  /// <summary>Records the stage and shows its message; safe to call from the worker thread.</summary>
  void Stage(string root, string code, string message) {
    // The field is set before logging, so a failure during the status update still reports this
    // stage.
    stage = code;
    WindowsIntegration.Log(root, code, null);
    Invoke(new Action(() => { status.Text = message; }));
  }

  /// <summary>The single modal-failure path: diagnostics are gathered before the dialog is shown.</summary>
  ErrorAction Report(LauncherException error, bool retry, bool choose) {
    // Build values carried by an error are kept for later reports; empty strings do not overwrite
    // earlier values.
    string found;
    if (error.Arguments.TryGetValue("steamBuild", out found) && found.Length > 0)
      foundBuild = found;
    string required;
    if (error.Arguments.TryGetValue("requiredBuild", out required) && required.Length > 0)
      requiredBuild = required;
    string rendered = Errors.Display(error, overrides);
    string details = Diagnostics.Details(root, stage, releaseId, error, rendered, foundBuild,
      requiredBuild, WindowsIntegration.Snapshot(), null);
    // Report may be called from the worker or the UI thread; UI routes the modal dialog to the UI
    // thread in both cases.
    return UI(() => ErrorDialog.Show(this, rendered, error.Code, details, retry, choose));
  }
  bool Retry(LauncherException error) { return flow.Retry(error); }
  T Attempt<T>(Func<T> function) { return flow.Attempt(function); }
  void Attempt(Action action) { flow.Attempt(action); }

  /// <summary>
  /// async void, started from button clicks and Shown. Clicks during a run are ignored. On success
  /// the window closes; a cancel leaves exit code 0; any other failure is classified, shown in the
  /// status line cut to 200, and reported unless flow marks it dismissed.
  /// </summary>
  async void Begin(bool explicitSetup, bool forceRepair, bool rollbackRequested) {
    if (busy) return;
    busy = true; flow.Forget();
    foreach (var b in new[] { launch, setup, repair, rollback }) b.Enabled = false;
    bool success = false;
    try {
      // The await resumes on the UI thread, so status.Text can be set directly in the handlers
      // below.
      success = await Task.Run(() => Run(explicitSetup, forceRepair, rollbackRequested));
    } catch (OperationCanceledException) {
      Environment.ExitCode = 0; status.Text = "Launch canceled.";
    } catch (Exception e) {
      Environment.ExitCode = 1;
      var error = Errors.Classify(e, root);
      status.Text = Errors.Status(error, overrides, 200);
      if (!flow.Dismissed(error)) Report(error, false, false);
    } finally {
      busy = false; sessionPassword = null;
      ReadyForNextRun();
    }
    // Close once the game has been started.
    if (success) Close();
  }

  /// <summary>
  /// Does all work synchronously on one worker thread and returns true once the game has stayed
  /// running. Every stage is logged, and failures are classified, logged and rethrown.
  /// </summary>
  bool Run(bool explicitSetup, bool forceRepair, bool rollbackRequested) {
    root = WindowsIntegration.ApplicationRoot;
    stage = "startup";
    Mutex mutex = null;
    try {
      WindowsIntegration.CheckEnvironment();
      Safe.PathCheck(root);
      Directory.CreateDirectory(root);
      stage = "waiting-for-launcher-lock";
      Stage(root, stage, "Checking existing launch...");
      // Another launcher holding the lock triggers a retry prompt.
      mutex = WindowsIntegration.Acquire(() => Retry(Errors.Make("another-launcher-open")), null);
      stage = "loading-content-trust";
      Stage(root, stage, "Loading content verification key...");
      var trust = new ManifestTrust(Program.Resource("ManifestPublicKey.xml"));
      var store = new ContentStore(root, trust);
      // Retained overrides let failures before any manifest fetch use server-provided wording.
      overrides = store.RetainedMessages();
      stage = "waiting-for-game-close";
      Stage(root, stage, "Waiting for Valheim to close...");
      WaitForGame();
      stage = "waiting-for-steam-login";
      Stage(root, stage, "Checking Steam sign-in...");
      WaitForSteam();
      // A run counts as first when settings.json is missing.
      bool first = !File.Exists(Path.Combine(root, "settings.json"));
      Settings settings;
      SignedRelease release = null;
      string password = null;
      if (first || explicitSetup) {
        stage = "waiting-for-password";
        Stage(root, stage, "Enter the server password...");
        stage = "fetching-private-manifest";
        release = SetupFetch(trust, root);
        // SetupFetch leaves the accepted password in sessionPassword. It is saved below with the
        // chosen game path.
        password = sessionPassword;
        Adopt(release);
        stage = "finding-steam-install";
        Stage(root, stage, "Finding Valheim in Steam...");
        string gamePath = ChooseGame(release.Manifest.gameBuildId);
        WindowsIntegration.SaveSettings(root, gamePath, password);
        settings = WindowsIntegration.ReadSettings(root);
      } else {
        stage = "reading-settings";
        Stage(root, stage, "Reading saved setup...");
        settings = WindowsIntegration.ReadSettings(root);
        // Rollback and verified-retained-content repair both need neither credential nor network.
        if (!forceRepair && !rollbackRequested)
          password = WindowsIntegration.Unprotect(settings.serverPasswordDpapi);
      }
      // Each call rechecks the game build and waits for the game to close before preparing files.
      // The force flag is true for first runs, setup, repair and rollback.
      Func<string, Manifest, InstallTransaction> loader = (profile, manifest) => {
        WindowsIntegration.CheckBuild(settings.steamGamePath, manifest.gameBuildId);
        WaitForGame();
        return GameLoader.Prepare(settings.steamGamePath, profile, manifest, root,
          first || explicitSetup || forceRepair || rollbackRequested, null, store.AuthorizedLoaderHashes());
      };
      PackResult result;
      // Rollback takes priority over repair. A repair asked for on a first run or during setup
      // falls through to a full install with forcing on.
      if (rollbackRequested) {
        stage = "rolling-back-content";
        Stage(root, stage, "Restoring previous signed content...");
        // Rollback failures are rewrapped by Errors.Rollback before the retry flow sees them.
        result = Attempt(() => { try { return store.Rollback(loader); } catch (LauncherException e) { throw Errors.Rollback(e); } });
      } else if (forceRepair && !first && !explicitSetup) {
        stage = "repairing-retained-content";
        Stage(root, stage, "Repairing verified retained content...");
        result = Attempt(() => store.Repair(loader));
      } else {
        // Only the play path fetches here; the setup path already holds a release.
        if (release == null) {
          stage = "fetching-private-manifest";
          Stage(root, stage, "Checking signed content...");
          release = PlayFetch(trust, password); Adopt(release); }
        requiredBuild = release.Manifest.gameBuildId;
        Attempt(() => WindowsIntegration.CheckBuild(settings.steamGamePath, release.Manifest.gameBuildId));
        stage = "verifying-and-installing-pack";
        Stage(root, stage, "Verifying and updating mods...");
        result = Attempt(() => store.Install(release,
          a => Network.Download(a.path, password, checked((int)a.size), false), forceRepair || explicitSetup, loader));
        // When nothing changed, the loader still prepares and commits the game files for this
        // launch.
        if (!result.Changed) { using (var transaction = loader(result.ProfilePath, release.Manifest)) { transaction.Commit(); } } }
      password = null; sessionPassword = null;
      stage = "verifying-final-content";
      Stage(root, stage, "Checking final game files...");
      WaitForGame();
      // Fresh final read: never trust cached in-memory bytes after any download/install/update path.
      var final = store.ReadRelease(result.ProfilePath);
      Adopt(final);
      Attempt(() => WindowsIntegration.CheckBuild(settings.steamGamePath, final.Manifest.gameBuildId));
      // Re-validate the staged generated cache just before the game starts.
      Attempt(() => store.PrepareGeneratedCache(result.ProfilePath));
      // The game or Steam may have changed during the long verification, so both are waited on
      // again. A final Steam check then fails without offering a retry.
      stage = "waiting-for-game-close";
      WaitForGame();
      stage = "waiting-for-steam-login";
      WaitForSteam();
      stage = "waiting-for-game-close";
      WaitForGame();
      if (!WindowsIntegration.SteamReady()) throw SteamStopped();
      stage = "starting-valheim";
      Stage(root, stage, "Starting Valheim...");
      using (var game = Process.Start(WindowsIntegration.GameProcess(settings.steamGamePath, result.ProfilePath))) {
        if (game == null) throw Errors.Make("game-start-failed");
        // Exiting within 10 seconds counts as a failed start.
        if (game.WaitForExit(10000)) throw Errors.Make("game-exited-at-start");
        // Only after the game stayed alive: the launched mod set must be one that actually started.
        store.MarkLaunched(result.Pointer);
      }
      stage = "game-process-started";
      WindowsIntegration.Log(root, stage, null);
      Environment.ExitCode = 0;
      return true;
    } catch (OperationCanceledException e) {
      try { WindowsIntegration.Log(root, stage, e); } catch { }
      throw;
    } catch (Exception e) {
      var error = Errors.Classify(e, root);
      // Diagnostics only — Begin shows the classified failure.
      try { WindowsIntegration.Log(root, stage, error); } catch { }
      // The classified error replaces the original exception; a failing log write cannot hide it.
      throw error;
    } finally {
      // Run has no await, so the release happens on the same thread that acquired the mutex, as
      // ReleaseMutex requires.
      if (mutex != null) { mutex.ReleaseMutex(); mutex.Dispose(); }
    }
  }

  /// <summary>Remembers the release's id, required build and message overrides for later failure reports.</summary>
  void Adopt(SignedRelease release) {
    // Null is ignored. Overrides are replaced only when the manifest carries messages.
    if (release == null) return;
    releaseId = release.Manifest.releaseId;
    requiredBuild = release.Manifest.gameBuildId;
    if (release.Manifest.messages != null) overrides = release.Manifest.messages;
  }

  /// <summary>
  /// Blocks until the game is not running, offering a game-running retry prompt while it waits.
  /// </summary>
  void WaitForGame() { WindowsIntegration.WaitUntil(() => !WindowsIntegration.GameRunning(),
    () => Retry(Errors.Make("game-running"))); }

  static LauncherException SteamStopped() {
    // Uses the detected Steam problem, or steam-not-running, explained for the current elevation
    // state.
    return Errors.Make(WindowsIntegration.Explain(WindowsIntegration.SteamProblem(null) ?? "steam-not-running",
      WindowsIntegration.Elevated()));
  }

  /// <summary>
  /// Loops until Steam is ready. A non-retryable problem is thrown; declining a retry becomes a
  /// cancel.
  /// </summary>
  void WaitForSteam() {
    while (!WindowsIntegration.SteamReady()) {
      var error = SteamStopped();
      if (!Errors.Retryable(error.Code)) throw error;
      if (!Retry(error)) throw new OperationCanceledException();
    }
  }

  /// <summary>Fetches and verifies the signed private manifest.</summary>
  static SignedRelease Fetch(ManifestTrust trust, string password, bool firstRun) {
    // The manifest is capped at 2 MiB (Safe.ManifestLimit) and its signature at 512 bytes.
    byte[] bytes = Network.Download("/private/latest.json", password, Safe.ManifestLimit, firstRun);
    byte[] sig = Network.Download("/private/latest.json.sig", password, 512, firstRun);
    // Both downloads go to trust.Verify, which produces the release.
    return trust.Verify(bytes, sig);
  }
  /// <summary>
  /// Loops until a fetch succeeds. Password errors are shown and the password is asked for again,
  /// with no limit on attempts. Other errors end the loop when they are not retryable or the retry
  /// is declined, and the last error is thrown.
  /// </summary>
  SignedRelease SetupFetch(ManifestTrust trust, string root) {
    // Once entered, the password is reused across retries until the server accepts or rejects it.
    SignedRelease release = null;
    LauncherException result;
    while (true) {
      if (sessionPassword == null) {
        Stage(root, "waiting-for-password", "Enter the server password...");
        // A blank password leaves it null, so the fetch below reports password-empty and asks again.
        Errors.Probe(() => sessionPassword = UI(() => Program.PromptPassword(this)));
        Stage(root, "fetching-private-manifest", "Checking signed content...");    // back to network wait
      }
      // The lambda uses this local, so it fetches with the password of this attempt.
      string entered = sessionPassword;
      result = Errors.Probe(() => release = Fetch(trust, entered, true));
      if (result == null) return release;
      if (result.Code == "password-rejected" || result.Code == "password-empty") {
        flow.Show(result, false, false);   sessionPassword = null; continue;   // wrong password: ask again
      }
      if (!Errors.Retryable(result.Code)) break;
      if (!Retry(result)) break;
    }
    throw result;
  }
  /// <summary>
  /// Uses the saved password with the first-run flag off, through the retry flow.
  /// </summary>
  SignedRelease PlayFetch(ManifestTrust trust, string password) {
    return Attempt(() => Fetch(trust, password, false));
  }

  /// <summary>
  /// Discovery, build checking, error display and a folder picker are passed to ChooseInstall. The
  /// picker returns null when canceled.
  /// </summary>
  string ChooseGame(string build) {
    requiredBuild = build;
    return WindowsIntegration.ChooseInstall(build, () => WindowsIntegration.Discover(null, null),
      WindowsIntegration.CheckBuild, flow.Show, () => UI<string>(() => {
        using (var dialog = new FolderBrowserDialog() { Description = PickerPrompt })
          return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
      }));
  }
}
}
