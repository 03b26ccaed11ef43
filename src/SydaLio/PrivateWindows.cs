/*
 * Two modal dialogs that drive long-running work from button clicks while keeping the UI
 * responsive. The private-download dialog takes a password and either checks the connection or
 * runs enrollment and setup on the thread pool, then polls until connected or a deadline passes.
 * The game-versions dialog runs a configured Python script with an action name and streams its
 * output into a text box. Each dialog keeps a busy flag that blocks reentry, sets which buttons
 * are enabled and controls closing. Closing while busy is deferred or turned into a cancel
 * request.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class PrivateNetworkWindow : Form
{
    /// <summary>
    /// Supplied by the caller and used to fetch the network configuration and enrollment
    /// credentials with the typed password.
    /// </summary>
    private readonly LauncherCore core;
    /// <summary>
    /// Starts as the caller's pre-authorized configuration or null. Run fetches it on first use,
    /// keeps it across runs, and sets it back to null after any non-cancel failure so the next run
    /// fetches it again.
    /// </summary>
    private PrivateNetworkConfig config;
    /// <summary>
    /// closeAfter records a close attempt made during a run, so the finally block of Run can close
    /// the form once work has stopped.
    /// </summary>
    private bool busy, closeAfter;
    /// <summary>
    /// A new source is created for each run and disposed when it ends. FormClosing only cancels it
    /// while busy is set, which is when it exists.
    /// </summary>
    private CancellationTokenSource cancel;
    /// <summary>
    /// Consulted on every button refresh and again during setup, because the launcher's state can
    /// change while the dialog is open. When null, it defaults to always allowing setup.
    /// </summary>
    private readonly Func<bool> canConfigure;
    private readonly TextBox password = new TextBox();
    private readonly Label status = new Label();
    private readonly Button setup = new Button(), check = new Button(), close = new Button();
    /// <summary>
    /// Polls every 500 ms so the setup button follows the external canConfigure state. It starts
    /// once the form is shown and is disposed with the form.
    /// </summary>
    private readonly System.Windows.Forms.Timer availability = new System.Windows.Forms.Timer { Interval = 500 };
    public PrivateNetworkWindow(LauncherCore launcher, PrivateNetworkConfig authorized = null, string initialPassword = null, Func<bool> canConfigure = null)
    {
        this.canConfigure = canConfigure ?? (() => true); config = authorized; core = launcher;
        Text = "Dravilio • Private downloads"; ClientSize = new Size(610, 365);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(24, 44, 35); ForeColor = Color.WhiteSmoke;
        Controls.Add(new Label { Text = "Private downloads", Font = new Font(Font, FontStyle.Bold), Location = new Point(22, 20), Size = new Size(560, 26) });
        Controls.Add(new Label { Text = "Connect this PC once to download from Dravilio's private server.\nYour developer password still protects the files. VPS backup is available with your approval.", Location = new Point(22, 57), Size = new Size(566, 48) });
        Controls.Add(new Label { Text = "Developer password", Location = new Point(22, 118), Size = new Size(560, 24) }); password.SetBounds(22, 146, 566, 28); password.UseSystemPasswordChar = true; password.Text = initialPassword ?? ""; Controls.Add(password);
        Button(setup, "Set up connection", 22, 194, 205); Button(check, "Check connection", 240, 194, 205); Button(close, "Close", 458, 194, 130);
        status.SetBounds(22, 246, 566, 96); status.Text = "Enter your developer password, then set up the connection. Windows may ask for administrator permission. VPS downloads remain available."; Controls.Add(status);
        if (!this.canConfigure()) status.Text = "The launcher is busy. You can check the private connection now. Set up connection becomes available when the launcher is idle.";
        // The async lambdas run on the UI thread, so status and button updates inside Run need no
        // marshalling between awaits.
        setup.Click += async (s, e) => await Run(true); check.Click += async (s, e) => await Run(false); close.Click += (s, e) => Close();
        availability.Tick += (s, e) => UpdateActions(); Shown += (s, e) => availability.Start();
        UpdateActions();
        // Closing during a run is refused, the run is cancelled, and closeAfter makes the form
        // close from Run's finally block.
        FormClosing += (s, e) => { if (busy) { e.Cancel = true; closeAfter = true; cancel.Cancel(); status.Text = "Waiting for setup to finish safely…"; } };
        FormClosed += (s, e) => password.Clear(); Disposed += (s, e) => availability.Dispose();
    }
    private void UpdateActions()
    {
        // Check stays available while the launcher is busy. Setup also needs canConfigure to
        // return true.
        setup.Enabled = !busy && canConfigure();
        check.Enabled = !busy;
    }
    /// <summary>
    /// Silently returns when the configuration fetch throws IOException or ArgumentException, when
    /// the configuration is missing or disabled, or when the connection already works. Other
    /// exceptions reach the caller. Otherwise it asks and opens the dialog pre-filled with the
    /// fetched configuration and password, so that run skips the fetch.
    /// </summary>
    public static async System.Threading.Tasks.Task Prepare(Form owner, LauncherCore core, string password, CancellationToken cancel)
    {
        PrivateNetworkConfig cfg; try { cfg = await Task.Run(() => core.GetNetworkConfig(password, cancel)); } catch (IOException) { return; } catch (ArgumentException) { return; }
        if (cfg == null || !cfg.enabled) return;
        if (await Task.Run(() => PrivateDownloads.CheckConnection(cfg, cancel))) return;
        if (MessageBox.Show(owner, "Set up the private download connection now? If it remains unavailable, we will ask before switching to the VPS backup.", "Dravilio downloads", MessageBoxButtons.YesNo) == DialogResult.Yes) using (PrivateNetworkWindow window = new PrivateNetworkWindow(core, cfg, password)) window.ShowDialog(owner);
    }
    private void Button(Button b, string text, int x, int y, int width) { b.Text = text; b.SetBounds(x, y, width, 36); b.BackColor = Color.FromArgb(226, 218, 139); b.ForeColor = Color.Black; Controls.Add(b); }
    /// <summary>
    /// Progress callback for thread-pool steps. It posts the update to the UI thread with
    /// BeginInvoke and drops it if the form has no handle or is disposed.
    /// </summary>
    private void Report(string text) { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)(() => status.Text = text)); }
    /// <summary>
    /// When install is true it runs the full enrollment and setup. When false it only observes and
    /// summarizes the current connection.
    /// </summary>
    private async System.Threading.Tasks.Task Run(bool install)
    {
        // Checked before the busy guard so a refused setup leaves the dialog state untouched.
        if (install && !canConfigure()) { status.Text = "Wait until the launcher is idle before changing the private connection. Check connection remains available."; return; }
        if (busy) return; busy = true; setup.Enabled = check.Enabled = false; cancel = new CancellationTokenSource();
        // The text box is cleared at the start of every run, so the typed password serves one run
        // only. It must be typed again before the next run needs it.
        string secret = password.Text; password.Clear(); EnrollmentCredentials credentials = null;
        try
        {
            if (config == null) { status.Text = "Checking developer access…"; config = await Task.Run(() => core.GetNetworkConfig(secret, cancel.Token)); }
            if (install)
            {
                // These checks run before any prompt or credential request. Each failure surfaces
                // as a status message through the general catch, which also resets config.
                PrivateDownloads.ValidateSetup(config);
                if (!config.automatic_enrollment) throw new IOException("Automatic connection setup is not available yet. Downloads can use the VPS backup.");
                if (PrivateDownloads.WarpExecutable() != null && !PrivateDownloads.CanConfigureExisting()) throw new IOException("This PC already has a Cloudflare connection. Ask your administrator to review it before using Dravilio setup. VPS downloads remain available.");
                // Declining returns early, and the finally block still resets busy and the
                // buttons.
                if (MessageBox.Show(this, "Configure Cloudflare One Client for Dravilio downloads? Windows may request administrator permission to install and configure it. Your launcher password handles enrollment; no email sign-in is needed.", "Connect Dravilio", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                status.Text = "Authorizing the private connection…";
                // The password is dropped as soon as enrollment credentials are obtained. The
                // credentials are cleared in finally whether setup succeeds or fails.
                credentials = await Task.Run(() => core.GetEnrollment(secret, cancel.Token)); secret = null;
                // Checked again because the launcher may have started other work during the awaits
                // since the first check.
                if (!canConfigure()) throw new InvalidOperationException("The launcher started another operation. Retry connection setup when it is idle.");
                // The client-staging and enrollment steps are passed as delegates with the shared
                // token, and EnrollmentLifecycle runs them. Both report progress through Report.
                await EnrollmentLifecycle.ConfigureBeforeFirstStart(() => PrivateDownloads.StageAutomaticClient(config, Report, cancel.Token), () => PrivateDownloads.ConfigureEnrollment(credentials, Report, cancel.Token), cancel.Token);
                status.Text = "Connecting to the private server…";
                // Polls every 3 seconds until a check succeeds or 45 seconds pass. With instant
                // checks that is roughly 15 attempts. Cancelling during the delay throws and ends
                // in "Setup paused."
                DateTime deadline = DateTime.UtcNow.AddSeconds(45.0);
                do { if (await Task.Run(() => PrivateDownloads.CheckConnection(config, cancel.Token))) break; await Task.Delay(3000, cancel.Token); } while (DateTime.UtcNow < deadline);
                // Runs whether or not polling succeeded, so the final status always reflects the
                // observed state.
                EnrollmentObservation observed = await Task.Run(() => PrivateDownloads.ObserveConnection(config, cancel.Token));
                status.Text = observed.Summary();
            }
            else
            {
                EnrollmentObservation observed = await Task.Run(() => PrivateDownloads.ObserveConnection(config, cancel.Token));
                status.Text = observed.Summary();
            }
        }
        catch (OperationCanceledException) { status.Text = "Setup paused."; }
        catch (Exception exception) { config = null; status.Text = exception.GetBaseException().Message; }
        finally { if (credentials != null) credentials.Clear(); secret = null; busy = false; UpdateActions(); cancel.Dispose(); if (closeAfter) Close(); }
    }
}
internal sealed class GameUpdatesWindow : Form
{
    /// <summary>
    /// Gates every action except inspect. It is evaluated on each button refresh and at the start
    /// of each run.
    /// </summary>
    private readonly Func<bool> available;
    /// <summary>
    /// The config and script paths are fixed relative to the executable's directory. The workspace
    /// is passed to the script on every run.
    /// </summary>
    private readonly string root, config, script;
    /// <summary>
    /// staging is true only for the stage and handover actions. Those are the only runs that Cancel
    /// and a close attempt can interrupt.
    /// </summary>
    private bool busy, staging;
    /// <summary>
    /// Holds a temporary path that is unique to each run and is deleted in Run's finally block.
    /// RequestCancel writes to this path.
    /// </summary>
    private string cancelFile;
    private readonly TextBox output = new TextBox();
    private readonly Button inspect = new Button();
    private readonly Button stage = new Button();
    private readonly Button activate = new Button();
    private readonly Button rollback = new Button();
    private readonly Button cancel = new Button();
    /// <summary>
    /// Stays true unless the config holds validation_only as the boolean false. For example, a
    /// missing key, a string "false" or a parse error all keep validation mode on.
    /// </summary>
    private readonly bool validation = true;
    private readonly Button handover = new Button();
    private readonly Button restorePlay = new Button();
    public GameUpdatesWindow(string workspace, Func<bool> available)
    {
        root = workspace; this.available = available;
        config = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-delivery.local.json");
        script = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameDelivery", "game_installation.py");
        // Files over 16 KiB are not parsed, which leaves validation mode on.
        if (System.IO.File.Exists(config) && new System.IO.FileInfo(config).Length <= 16L * 1024L)
        {
            try { var values = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.IO.File.ReadAllText(config)); validation = !values.ContainsKey("validation_only") || !(values["validation_only"] is bool) || (bool)values["validation_only"]; } catch { validation = true; }
        }
        Text = validation ? "Dravilio • Game versions (validation)" : "Dravilio • Game versions";
        ClientSize = new Size(740, 510);
        StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(24, 44, 35); ForeColor = Color.WhiteSmoke;
        Controls.Add(new Label{ Text = validation ? "Game update validation — development Play is unchanged" : "Game versions — your local development builds are preserved", Location = new Point(20, 16), Size = new Size(700, 25), ForeColor = Color.FromArgb(231, 218, 139)});
        Controls.Add(new Label { Text = validation ? "Stage and verify a separate version, select it for testing, or restore the previous selection. Test fixtures cannot be played." : "Stage and select an approved game, then use it for your next Play session. Close the development controller normally first. Unreal, saves and previous runtimes are preserved.", Location = new Point(20, 48), Size = new Size(700, 52)});
        Add(inspect, "Status", 20); Add(stage, "Stage update", 145); Add(activate, "Select verified", 290); Add(rollback, "Roll back", 435); Add(cancel, "Cancel", 580);
        handover.Text = "Use for next Play"; handover.SetBounds(20, 150, 200, 32); Controls.Add(handover);
        restorePlay.Text = "Restore previous Play"; restorePlay.SetBounds(235, 150, 220, 32); Controls.Add(restorePlay);
        handover.Click += async (s, e) => await Run("handover"); restorePlay.Click += async (s, e) => await Run("restore-play");
        // Play-changing actions are hidden in validation mode, and RefreshButtons also keeps them
        // disabled.
        handover.Visible = restorePlay.Visible = !validation;
        output.SetBounds(20, 200, 700, 288); output.Multiline = true; output.ReadOnly = true; output.ScrollBars = ScrollBars.Both; output.WordWrap = false;
        output.BackColor = Color.FromArgb(16, 32, 25); output.ForeColor = Color.WhiteSmoke; Controls.Add(output);
        inspect.Click += async (s, e) => await Run("inspect"); stage.Click += async (s, e) => await Run("stage");
        activate.Click += async (s, e) => await Run("activate"); rollback.Click += async (s, e) => await Run("rollback");
        cancel.Click += (s, e) => RequestCancel();
        // Closing while busy is always refused. During a staging run it requests cancellation;
        // otherwise it asks the user to wait.
        FormClosing += (s, e) => { if (busy) { e.Cancel = true; if (staging) RequestCancel(); else MessageBox.Show(this, "Let the version check or selection finish before closing.", "Game versions"); } };
        // Status runs automatically when the dialog first appears.
        Shown += async (s, e) => await Run("inspect"); RefreshButtons();
    }
    /// <summary>
    /// All five action buttons share the row at y=105. Status is 115 px wide and the others are 135
    /// px.
    /// </summary>
    private void Add(Button button, string text, int x) { button.Text = text; button.SetBounds(x, 105, text == "Status" ? 115 : 135, 32); Controls.Add(button); }
    private void RefreshButtons() { inspect.Enabled = !busy; activate.Enabled = rollback.Enabled = stage.Enabled = !busy && available(); cancel.Enabled = busy && staging; handover.Enabled = restorePlay.Enabled = !validation && !busy && available(); }
    /// <summary>
    /// Safe to call from the script's output thread because it re-posts itself to the UI thread.
    /// Once the log passes 60,000 characters it keeps only the last 30,000, so memory use stays
    /// bounded during long runs.
    /// </summary>
    private void Append(string line) { if (IsDisposed) return; if (InvokeRequired) { BeginInvoke(new Action<string>(Append), line); return; } if (output.TextLength > 60000) output.Text = output.Text.Substring(output.TextLength - 30000); output.AppendText(line + Environment.NewLine); }
    private void RequestCancel()
    {
        // Does nothing unless a staging run is active and has created its marker path.
        if (!staging || cancelFile == null) return;
        // Creates the file passed to the script as --cancel-file and disables Cancel so the
        // request is made once.
        try { System.IO.File.WriteAllText(cancelFile, "Cancel owned game stage"); cancel.Enabled = false; Append("Cancellation requested. Waiting for the current operation to stop safely; downloaded data stays available."); }
        catch (Exception exception) { Append(exception.Message); }
    }
    private async System.Threading.Tasks.Task Run(string action)
    {
        if (busy) return;
        // Inspect is allowed while the launcher is busy because it only reads state.
        if (action != "inspect" && !available()) { Append("The launcher is busy. Finish or close the current game/setup normally before changing versions."); return; }
        if (!System.IO.File.Exists(config) || !System.IO.File.Exists(script)) { Append("Game-version validation is not configured on this launcher. The current development Play and downloads continue unchanged."); return; }
        // Every action that changes a selection needs explicit confirmation, and each action gets
        // its own warning text.
        if (action == "activate" || action == "rollback" || action == "handover" || action == "restore-play")
        {
            if (MessageBox.Show(this, action == "handover" ? "Prepare the selected approved game for your next Play session? Previous runtimes and saves stay in place. This does not start the game." : action == "restore-play" ? "Restore the previous Play selection? Any newer local development changes will block this operation. Saves are not rewound." : action == "activate" ? "Select the configured verified version? The previous version stays available. Development Play changes only through Use for next Play." : "Restore the previous verified version selection? Both versions stay on disk. This does not change development Play.", "Game versions", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        }
        busy = true; staging = action == "stage" || action == "handover"; RefreshButtons();
        try
        {
            // The size is checked again because the file is read from disk fresh on every run.
            if (new System.IO.FileInfo(config).Length > 16L * 1024L) throw new System.IO.IOException("Invalid game-version configuration size.");
            var values = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.IO.File.ReadAllText(config));
            // A configured "python" value takes priority. If that value is not a string it becomes
            // null, and the run fails at the check below instead of falling back to the detected
            // interpreter.
            string python = values.ContainsKey("python") ? values["python"] as string : DevelopmentPrerequisites.Python(root, null);
            // Relative or missing interpreter paths are rejected before anything is started.
            if (python != null && (!System.IO.Path.IsPathRooted(python) || !System.IO.File.Exists(python))) throw new System.IO.IOException("Configured validation Python is unavailable.");
            if (python == null) throw new System.IO.IOException("The existing Python installation is required for this validation.");
            // The GUID in "N" format gives 32 hex digits, so concurrent or earlier runs never
            // share a marker. The file itself is only created if cancellation is requested.
            cancelFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dravilio-game-stage-" + Guid.NewGuid().ToString("N") + ".cancel");
            string[] args = new string[] { script, action, "--config", config, "--workspace", root, "--cancel-file", cancelFile };
            // The script runs on the thread pool with the executable's directory as its working
            // directory. Its output lines go to Append.
            Append("Game versions: " + action); await Task.Run(() => LauncherActions.Run(python, args, AppDomain.CurrentDomain.BaseDirectory, Append));
        }
        catch (Exception exception) { Append(exception.Message); }
        finally { try { if (cancelFile != null && System.IO.File.Exists(cancelFile)) System.IO.File.Delete(cancelFile); } catch (Exception exception) { Append("Cancellation marker cleanup: " + exception.Message); } cancelFile = null; busy = staging = false; RefreshButtons(); }
    }
}
