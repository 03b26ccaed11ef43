/*
 * Windows Forms launcher window that drives a six-step development setup, runs the play, sync and
 * build tools, and removes installed products on request. Each long task goes through Operation,
 * which owns the busy flag, the per-run cancellation source, and the pause/failure/outcome
 * handling, then either runs a queued uninstall or closes the window when it finishes. Background
 * work reports back through Report, ToolProgress, InstallerActivity and Log, and each of these
 * posts its UI changes to the form's thread with Ui. The flags busy, opening, uninstallQueued and
 * removingProducts are shared by every handler, and UpdateButtons turns them into enabled states.
 * activeSetup holds the running step index; step 2 (tools) and step 4 (build) also get a
 * one-second clock from toolTimer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Main launcher form built on ScenicForm; the fields below hold both the fixed control tree and
/// the mutable operation state that every click handler and progress callback reads.
/// </summary>
internal sealed class LauncherWindow : ScenicForm {
    /// <summary>
    /// Set when uninstall is requested while an operation is busy; the finally block of Operation
    /// clears it and then starts RequestUninstall.
    /// </summary>
    private bool uninstallQueued;
    /// <summary>
    /// True while a product removal operation runs; it disables uninstall, providers, sync and
    /// build, and the idle predicates handed to child dialogs.
    /// </summary>
    private bool removingProducts;
    /// <summary>
    /// Created on first use by ShowDetails; a user close only hides it, so log and liveSummary stay
    /// parented to it until FormClosed disposes it.
    /// </summary>
    private Form logWindow;
    private readonly LauncherCore core;
    /// <summary>
    /// Workspace folder that holds Dravilio.uproject, or null when none is chosen yet; many calls
    /// still pass it while null, for example UnrealInstallation.Find(root).
    /// </summary>
    private string root;
    /// <summary>
    /// True from the start of Operation until its finally block, so only one operation runs at a
    /// time.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Copied from Operation's pausable argument; step 2 of setup sets it false for the rest of
    /// that run.
    /// </summary>
    private bool canPause;
    /// <summary>
    /// Set by ConfirmClosing when the user agrees to pause and close; the finally block of
    /// Operation then calls Close once cancellation has unwound.
    /// </summary>
    private bool closeAfter;
    /// <summary>
    /// setupFailed and setupPaused change the primary button text and force its click to Install
    /// instead of Play.
    /// </summary>
    private bool setupFailed;
    private bool setupPaused;
    /// <summary>
    /// Becomes true once a size message has been shown or judged unneeded, so step 0 of Install
    /// does not show a second size dialog.
    /// </summary>
    private bool sizeNoticeShown;
    /// <summary>
    /// Recreated at the start of each Operation and disposed in its finally block; pause, uninstall
    /// requests and closing cancel it only while busy is true.
    /// </summary>
    private CancellationTokenSource cancellation;
    /// <summary>
    /// Byte count at the start of the current speed sample, used with lastSpeed to compute download
    /// speed.
    /// </summary>
    private long lastBytes;
    private readonly Label toolsHeading;
    private readonly Color gold = Color.FromArgb(226, 218, 139);
    private readonly Color pale = Color.FromArgb(239, 245, 231);
    private readonly TextBox folder = new TextBox();
    private readonly TextBox password = new TextBox();
    private readonly Label status = new Label();
    private readonly Label detail = new Label();
    private readonly Label metrics = new Label();
    private readonly Label note = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button primary = new ThemedButton();
    private readonly Button pause = new ThemedButton();
    private readonly Button browse = new ThemedButton();
    private readonly LinkLabel updates = new LinkLabel();
    private readonly LinkLabel uninstall = new LinkLabel();
    private readonly LinkLabel network = new LinkLabel();
    private readonly LinkLabel providers = new LinkLabel();
    private readonly LinkLabel syncLink = new LinkLabel();
    private readonly LinkLabel buildLink = new LinkLabel();
    private readonly TextBox log = new TextBox();
    private readonly TextBox liveSummary = new TextBox();
    private readonly Panel contentHost = new Panel();
    private readonly Panel mainSurface = new Panel();
    private readonly LinkLabel details = new LinkLabel();
    /// <summary>
    /// True until the Shown handler finishes the size notice; it keeps setup, uninstall and network
    /// actions disabled during that first check.
    /// </summary>
    private bool opening = true;
    /// <summary>
    /// Set by ShowEngineStatus; while true the primary button installs instead of playing.
    /// </summary>
    private bool engineMissing = true;
    /// <summary>
    /// Time of the last accepted progress report; it is read and written under progressGate because
    /// Report can be called from worker threads.
    /// </summary>
    private DateTime lastProgress = DateTime.MinValue;
    private DateTime lastSpeed = DateTime.MinValue;
    /// <summary>
    /// Last shown stage text; Report compares against it to throttle and to reset the speed sample,
    /// and SaveFailure writes it into diagnostics.
    /// </summary>
    private string lastStage = "";
    private readonly object progressGate = new object();
    private readonly DownloadSourceControl sourceChoice = new DownloadSourceControl();
    private readonly InstallationChecklist checklist = new InstallationChecklist();
    /// <summary>
    /// One label per setup step for the Download and Installed columns; RenderChecklist walks
    /// exactly six slots.
    /// </summary>
    private readonly Label[] downloadChecks = new Label[6];
    private readonly Label[] installChecks = new Label[6];
    private readonly Label engineStatus = new Label();
    private readonly Label enginePath = new Label();
    /// <summary>
    /// Index of the step now running, or -1 when none; 2 means tool installation and 4 means the
    /// Windows build, and both switch on the per-second clock.
    /// </summary>
    private int activeSetup = -1;
    /// <summary>
    /// Last step index passed to SetupProgress; unlike activeSetup it is kept after the step
    /// completes, for outcome publishing and diagnostics.
    /// </summary>
    private int observationStep = -1;
    private readonly ToolChecklist tools = new ToolChecklist();
    private readonly Label[] toolChecks = new Label[ToolChecklist.Names.Length];
    private readonly GlassPanel checklistPanel = new GlassPanel();
    private readonly GlassPanel toolsPanel = new GlassPanel();
    /// <summary>
    /// Ticks once per second on the UI thread while step 2 or step 4 runs, refreshing the elapsed
    /// and silence figures.
    /// </summary>
    private readonly System.Windows.Forms.Timer toolTimer = new System.Windows.Forms.Timer { Interval = 1000 };
    /// <summary>
    /// toolElapsed measures time in the current tool or build phase; toolSilence measures time
    /// since the last output line.
    /// </summary>
    private readonly Stopwatch toolElapsed = new Stopwatch();
    private readonly Stopwatch toolSilence = new Stopwatch();
    /// <summary>
    /// Throttles observation.Publish from the clock methods to at most about once per second.
    /// </summary>
    private DateTime lastToolSnapshot = DateTime.MinValue;
    private readonly LauncherObservation observation = new LauncherObservation(null);

    /// <summary>
    /// Builds the whole layout with fixed pixel coordinates on mainSurface, which sits inside the
    /// scrolling contentHost, then loads the saved workspace and waits for Shown to finish startup.
    /// </summary>
    public LauncherWindow() {
        Text = "Dravilio • Development 0.1.49.0";
        ClientSize = new Size(1000, 650);
        MinimumSize = new Size(1000, 690);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10f);
        ForeColor = pale;
        contentHost.Dock = DockStyle.Fill;
        contentHost.AutoScroll = true;
        contentHost.BackColor = Color.Transparent;
        // mainSurface never shrinks below 1000 by 650 (see LayoutMainSurface), so a smaller window
        // scrolls rather than overlapping panels.
        mainSurface.Size = new Size(1000, 650);
        mainSurface.BackColor = Color.Transparent;
        contentHost.Controls.Add(mainSurface);
        Controls.Add(contentHost);

        GlassPanel sidePanel = new GlassPanel { Location = new Point(24, 24), Size = new Size(422, 602), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
        mainSurface.Controls.Add(sidePanel);
        Label(sidePanel, "DRAVILIO", 24, 12, 374, 70, 34f, FontStyle.Bold).ForeColor = pale;
        Label(sidePanel, "YOUR NEXT ADVENTURE STARTS HERE", 26, 82, 374, 25, 9f, FontStyle.Bold).ForeColor = gold;
        Label(sidePanel, "Development folder", 26, 131, 370, 24, 10f, FontStyle.Regular);
        folder.SetBounds(26, 159, 284, 29);
        folder.Text = "C:\\DravilioDev\\Dravilio";
        sidePanel.Controls.Add(folder);
        StyleButton(browse, "Browse", 318, 157, 78, 31, sidePanel, false);
        browse.Click += (s, e) => ChooseFolder();
        Label(sidePanel, "Developer password", 26, 205, 370, 24, 10f, FontStyle.Regular);
        password.SetBounds(26, 233, 370, 29);
        password.UseSystemPasswordChar = true;
        sidePanel.Controls.Add(password);
        StyleButton(primary, "Install everything", 26, 294, 252, 42, sidePanel, true);
        StyleButton(pause, "Pause", 288, 294, 108, 42, sidePanel, false);
        pause.Enabled = false;
        // Plays only when setup has not failed or paused, the engine was found and
        // DevelopmentInstall.Ready(root) holds; otherwise it runs Install, which starts, resumes
        // or retries setup.
        primary.Click += async (s, e) => {
            if (!setupFailed && !setupPaused && !engineMissing && DevelopmentInstall.Ready(root)) {
                await RunTool("play");
            } else {
                await Install();
            }
        };
        // The pause button is enabled only while busy and canPause, so cancellation exists here;
        // Operation catches the resulting OperationCanceledException as a pause.
        pause.Click += (s, e) => {
            pause.Enabled = false;
            status.Text = "Pausing…";
            cancellation.Cancel();
        };
        sourceChoice.SetBounds(26, 348, 370, 52);
        sourceChoice.UseCompactLayout();
        sidePanel.Controls.Add(sourceChoice);
        note.SetBounds(26, 410, 370, 66);
        note.Text = "One run installs the engine, Dravilio and missing tools, connects sync and builds the game. Existing downloads are reused.";
        note.Font = new Font("Segoe UI", 9f);
        note.ForeColor = Color.FromArgb(191, 207, 193);
        sidePanel.Controls.Add(note);
        // A doubled ampersand shows one literal "&", because a single ampersand in label text
        // marks a mnemonic.
        syncLink.Text = "Connect sync && chat";
        syncLink.Location = new Point(26, 478);
        buildLink.Text = "Build";
        buildLink.Location = new Point(220, 478);
        foreach (LinkLabel link in new LinkLabel[] { syncLink, buildLink }) {
            link.AutoSize = true;
            link.BackColor = Color.Transparent;
            link.LinkColor = gold;
            link.ActiveLinkColor = pale;
            sidePanel.Controls.Add(link);
        }
        syncLink.LinkClicked += async (s, e) => await RunTool("sync");
        buildLink.LinkClicked += async (s, e) => await RunTool("build");
        providers.Text = "AI connections && usage";
        providers.SetBounds(26, 503, 260, 24);
        providers.LinkColor = gold;
        providers.ActiveLinkColor = pale;
        sidePanel.Controls.Add(providers);
        providers.LinkClicked += (s, e) => {
            try {
                LauncherActions.OpenProviders(root);
            } catch (Exception error) {
                MessageBox.Show(this, error.Message, "AI connections", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        };
        LinkLabel versionsLink = new LinkLabel { Text = "Game versions", Location = new Point(286, 503), AutoSize = true, BackColor = Color.Transparent, LinkColor = gold, ActiveLinkColor = pale };
        // The versions link only appears when game-delivery.local.json sits beside the launcher
        // executable.
        versionsLink.Visible = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-delivery.local.json"));
        sidePanel.Controls.Add(versionsLink);
        versionsLink.LinkClicked += (s, e) => {
            if (string.IsNullOrEmpty(root)) {
                MessageBox.Show(this, "Choose an installed workspace first.", "Game versions");
                return;
            }
            // The lambda lets the dialog ask at any moment whether the launcher is idle, using the
            // same flags that gate the main buttons.
            using (GameUpdatesWindow window = new GameUpdatesWindow(root, () => !busy && !opening && !uninstallQueued && !removingProducts)) {
                window.ShowDialog(this);
            }
        };
        uninstall.Text = "Uninstall applications";
        uninstall.SetBounds(220, 530, 176, 24);
        uninstall.LinkColor = gold;
        uninstall.ActiveLinkColor = pale;
        uninstall.BackColor = Color.Transparent;
        sidePanel.Controls.Add(uninstall);
        uninstall.LinkClicked += async (s, e) => await RequestUninstall();
        updates.Text = "Launcher download";
        updates.SetBounds(26, 530, 150, 24);
        updates.LinkColor = gold;
        updates.ActiveLinkColor = pale;
        sidePanel.Controls.Add(updates);
        updates.LinkClicked += (s, e) => CheckUpdates();
        details.Text = "View details";
        details.Location = new Point(26, 563);
        details.AutoSize = true;
        details.LinkColor = gold;
        details.ActiveLinkColor = pale;
        sidePanel.Controls.Add(details);
        details.LinkClicked += (s, e) => ShowDetails();
        network.Text = "Private connection";
        network.Location = new Point(220, 563);
        network.AutoSize = true;
        network.LinkColor = gold;
        network.ActiveLinkColor = pale;
        sidePanel.Controls.Add(network);
        network.LinkClicked += (s, e) => {
            // Same idle predicate as the versions dialog; core is shared so the dialog works with
            // the launcher's own settings and cache.
            using (PrivateNetworkWindow window = new PrivateNetworkWindow(core, null, null, () => !busy && !opening && !uninstallQueued && !removingProducts)) {
                window.ShowDialog(this);
            }
        };
        LinkLabel storageLink = new LinkLabel { Text = "Storage", Location = new Point(132, 563), AutoSize = true, BackColor = Color.Transparent, LinkColor = gold, ActiveLinkColor = pale };
        sidePanel.Controls.Add(storageLink);
        storageLink.LinkClicked += (s, e) => {
            // Passes the folder box text, which is a proposed new path rather than a workspace
            // when root is null.
            using (StorageWindow window = new StorageWindow(folder.Text)) {
                window.ShowDialog(this);
            }
        };

        GlassPanel enginePanel = new GlassPanel { Location = new Point(470, 24), Size = new Size(506, 110), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        mainSurface.Controls.Add(enginePanel);
        Label(enginePanel, "UNREAL ENGINE 5.7.4", 20, 12, 330, 25, 11f, FontStyle.Bold).ForeColor = gold;
        LinkLabel unrealSetupLink = new LinkLabel { Text = "Unreal setup", Location = new Point(382, 16), AutoSize = true, BackColor = Color.Transparent, LinkColor = gold };
        enginePanel.Controls.Add(unrealSetupLink);
        // Ignored while an operation runs; after the dialog closes the engine is searched again so
        // the panel and primary button reflect any change.
        unrealSetupLink.LinkClicked += (s, e) => {
            if (busy) {
                return;
            }
            using (UnrealSetupWindow window = new UnrealSetupWindow(root, core.Cache, core.Settings)) {
                window.ShowDialog(this);
            }
            ShowEngineStatus(UnrealInstallation.Find(root));
        };
        engineStatus.SetBounds(20, 44, 466, 25);
        engineStatus.Text = "Checking installation…";
        enginePanel.Controls.Add(engineStatus);
        enginePath.SetBounds(20, 76, 466, 22);
        enginePath.Font = new Font("Segoe UI", 8f);
        enginePath.AutoEllipsis = true;
        enginePanel.Controls.Add(enginePath);

        // The checklist panel and the tools panel share the same bounds; ShowTools makes only one
        // of them visible.
        checklistPanel.SetBounds(470, 148, 506, 272);
        checklistPanel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        mainSurface.Controls.Add(checklistPanel);
        Label(checklistPanel, "INSTALLATION CHECKLIST", 20, 12, 330, 26, 11f, FontStyle.Bold).ForeColor = gold;
        Label(checklistPanel, "Component", 20, 48, 206, 23, 9f, FontStyle.Bold);
        Label(checklistPanel, "Download", 228, 48, 110, 23, 9f, FontStyle.Bold);
        Label(checklistPanel, "Installed / ready", 346, 48, 144, 23, 9f, FontStyle.Bold);
        // Rows are 26 pixels apart starting at y=79; the created labels are stored by step index
        // for RenderChecklist.
        for (int step = 0; step < DevelopmentInstall.Steps.Length; step++) {
            Label(checklistPanel, DevelopmentInstall.Steps[step], 20, 79 + step * 26, 206, 24, 9f, FontStyle.Regular);
            downloadChecks[step] = Label(checklistPanel, "", 228, 79 + step * 26, 110, 24, 9f, FontStyle.Regular);
            installChecks[step] = Label(checklistPanel, "", 346, 79 + step * 26, 144, 24, 9f, FontStyle.Regular);
        }
        Label(checklistPanel, "Tools manage their downloads. — means no download needed.", 20, 241, 466, 22, 8f, FontStyle.Regular);
        LinkLabel toolDetailsLink = new LinkLabel { Text = "Tool details", Location = new Point(382, 16), AutoSize = true, BackColor = Color.Transparent, LinkColor = gold };
        checklistPanel.Controls.Add(toolDetailsLink);
        toolDetailsLink.LinkClicked += (s, e) => ShowTools(true);

        toolsPanel.SetBounds(470, 148, 506, 272);
        toolsPanel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        toolsPanel.Visible = false;
        mainSurface.Controls.Add(toolsPanel);
        toolsHeading = Label(toolsPanel, "DEVELOPMENT TOOLS", 20, 12, 350, 26, 11f, FontStyle.Bold);
        toolsHeading.ForeColor = gold;
        LinkLabel overallLink = new LinkLabel { Text = "Overall steps", Location = new Point(378, 16), AutoSize = true, BackColor = Color.Transparent, LinkColor = gold };
        toolsPanel.Controls.Add(overallLink);
        overallLink.LinkClicked += (s, e) => ShowTools(false);
        Label(toolsPanel, "Tool", 20, 43, 220, 22, 9f, FontStyle.Bold);
        Label(toolsPanel, "Status", 246, 43, 240, 22, 9f, FontStyle.Bold);
        // Tool rows are 21 pixels apart; each status label starts as "Pending" until ToolProgress
        // sets a state.
        for (int tool = 0; tool < ToolChecklist.Names.Length; tool++) {
            Label(toolsPanel, ToolChecklist.Names[tool], 20, 70 + tool * 21, 220, 21, 9f, FontStyle.Regular);
            toolChecks[tool] = Label(toolsPanel, "Pending", 246, 70 + tool * 21, 240, 21, 9f, FontStyle.Regular);
        }
        RenderChecklist();
        // Both clock methods run on every tick; each returns early unless its own step (2 or 4) is
        // active, so at most one writes metrics.
        toolTimer.Tick += (s, e) => {
            UpdateToolClock();
            UpdateBuildClock();
        };
        // The log window is owned separately and only hidden on user close, so it is disposed
        // together with the timer when the main form closes.
        FormClosed += (s, e) => {
            toolTimer.Dispose();
            if (logWindow != null) {
                logWindow.Dispose();
            }
        };

        GlassPanel activityPanel = new GlassPanel { Location = new Point(470, 434), Size = new Size(506, 192), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        mainSurface.Controls.Add(activityPanel);
        Label(activityPanel, "LATEST ACTIVITY", 20, 12, 460, 23, 10f, FontStyle.Bold).ForeColor = gold;
        status.SetBounds(20, 42, 466, 29);
        status.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        status.Text = "Ready to install";
        activityPanel.Controls.Add(status);
        detail.SetBounds(20, 76, 466, 58);
        detail.Text = "Enter your developer password, then choose Install everything.";
        detail.Font = new Font("Segoe UI", 9f);
        activityPanel.Controls.Add(detail);
        progress.SetBounds(20, 144, 466, 10);
        progress.Style = ProgressBarStyle.Continuous;
        activityPanel.Controls.Add(progress);
        metrics.SetBounds(20, 163, 466, 24);
        metrics.Font = new Font("Segoe UI", 9f);
        metrics.ForeColor = gold;
        activityPanel.Controls.Add(metrics);

        // Downloads are cached under local application data, while installation.json is kept next
        // to the launcher executable; Report becomes the core's progress callback.
        string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        core = new LauncherCore(Path.Combine(localData, "Dravilio", "Downloads"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installation.json"), Report);
        // The backup-source approval is delegated to sourceChoice, which shows its confirmation
        // owned by this window with the run's token.
        core.ApproveVpsBackup = token => sourceChoice.ConfirmBackup(this, token);
        // A null result means no saved workspace, so the form keeps the default folder text and
        // "Ready to install".
        root = core.LoadRoot();
        if (root != null) {
            folder.Text = root;
            status.Text = "Welcome back.";
            detail.Text = DevelopmentInstall.Ready(root) ? "Your development setup is complete. Play to begin debugging." : "Finish setup will check tools, sync and the Windows build.";
        }
        // Passes true so a ready workspace from an earlier run shows steps 2 to 5 as "✓ Last run".
        RefreshWorkspaceCheck(true);
        UpdateButtons();
        // ConfirmClosing vetoes closing while an operation is busy.
        FormClosing += ConfirmClosing;

        log.Multiline = true;
        log.ReadOnly = true;
        log.ScrollBars = ScrollBars.Vertical;
        log.Dock = DockStyle.Fill;
        log.Font = new Font("Consolas", 9f);
        log.BackColor = Color.FromArgb(16, 28, 22);
        log.ForeColor = pale;
        liveSummary.Multiline = true;
        liveSummary.ReadOnly = true;
        liveSummary.Dock = DockStyle.Top;
        liveSummary.Height = 100;
        liveSummary.Font = new Font("Segoe UI", 10f);
        liveSummary.BackColor = Color.FromArgb(24, 44, 31);
        liveSummary.ForeColor = pale;
        // The details window summary mirrors these three labels, so it updates whenever any of
        // them changes.
        status.TextChanged += (s, e) => RefreshDetails();
        detail.TextChanged += (s, e) => RefreshDetails();
        metrics.TextChanged += (s, e) => RefreshDetails();
        contentHost.SizeChanged += (s, e) => LayoutMainSurface();
        foreach (Label label in new Label[] { status, detail, metrics, note, engineStatus, enginePath }) {
            label.BackColor = Color.Transparent;
        }
        updates.BackColor = details.BackColor = network.BackColor = Color.Transparent;
        Rectangle workArea = Screen.FromControl(this).WorkingArea;
        // Width is clamped between 1000 and 1200 and height between 650 and 720 based on the work
        // area; for a 1366-wide area the width is min(1200, 1326) = 1200, and for 1024 it is
        // max(1000, 984) = 1000.
        ClientSize = new Size(Math.Max(1000, Math.Min(1200, workArea.Width - 40)), Math.Max(650, Math.Min(720, workArea.Height - 80)));
        LayoutMainSurface();
        // Startup order: size notice first, then opening is cleared so buttons enable, then the
        // engine check; the disposal test stops work if the form closed during the await.
        Shown += async (s, e) => {
            await ShowDownloadSize();
            if (IsDisposed || Disposing) {
                return;
            }
            opening = false;
            UpdateButtons();
            password.Focus();
            await CheckUnrealInstallation();
        };
    }

    /// <summary>
    /// Shows the download size once at startup unless NeedSizeNotice says it is not needed; the
    /// engine search only runs when setup is already complete, because of the &amp;&amp;
    /// short-circuit.
    /// </summary>
    private async Task ShowDownloadSize() {
        bool complete = DevelopmentInstall.Ready(root);
        bool engineFound = complete && await Task.Run(() => UnrealInstallation.Find(root) != null);
        if (!LauncherSelfUpdate.NeedSizeNotice(complete, engineFound)) {
            // Marking the notice shown here stops step 0 of Install from showing its own size
            // dialog.
            sizeNoticeShown = true;
            note.Text = "Your development setup is installed. Verified downloads are retained for reuse.";
            return;
        }
        string message;
        try {
            // The size is fetched on a worker thread; only a successful fetch sets
            // sizeNoticeShown, so after a failure Install step 0 shows the sizes it computes
            // itself.
            DevelopmentDownloadSize size = await Task.Run(() => DevelopmentDownloadSize.Fetch());
            sizeNoticeShown = true;
            message = size.Message;
            note.Text = size.Summary + " Existing downloads are reused. Missing tools download extra.";
        } catch (Exception) {
            message = "The current development pack size could not be retrieved. Setup will show the required archive download size before starting any transfers. Existing downloads will be reused.";
        }
        // The form may have closed during the fetch, so the message box is skipped for a disposed
        // form.
        if (!IsDisposed && !Disposing) {
            MessageBox.Show(this, message, "Development pack download size", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
    }

    private async Task CheckUnrealInstallation() {
        // root is copied before Task.Run so the search uses the workspace chosen at call time even
        // if root changes meanwhile.
        string workspace = root;
        string engine = await Task.Run(() => UnrealInstallation.Find(workspace));
        if (IsDisposed || Disposing) {
            return;
        }
        ShowEngineStatus(engine);
    }

    /// <summary>
    /// Applies an engine search result: null means missing and keeps Play unavailable; a found
    /// engine marks download step 0 as reused unless it is already "✓ Verified".
    /// </summary>
    private void ShowEngineStatus(string engine) {
        engineMissing = engine == null;
        engineStatus.Text = engine == null ? "Not installed — included in setup" : "✓ Installed and version checked";
        engineStatus.ForeColor = engine == null ? pale : Color.FromArgb(163, 226, 164);
        enginePath.Text = engine ?? "Setup uses the required Windows engine version.";
        if (engine != null && checklist.Downloads[0] != "✓ Verified") {
            checklist.Reuse(0);
            RenderChecklist();
        }
        UpdateButtons();
    }

    /// <summary>
    /// Marks step 1 as reused when RequireWorkspaceEngine accepts the workspace; an IOException
    /// just leaves it unmarked, while other exceptions still propagate.
    /// </summary>
    private void RefreshWorkspaceCheck(bool previous = true) {
        if (root != null) {
            try {
                LauncherCore.RequireWorkspaceEngine(root);
                checklist.Reuse(1);
            } catch (IOException) {
            }
        }
        // Install passes false so the new run does not show "✓ Last run" marks from the previous
        // completion.
        if (previous && DevelopmentInstall.Ready(root)) {
            for (int step = 2; step < 6; step++) {
                checklist.Installed[step] = "✓ Last run";
            }
        }
        RenderChecklist();
    }

    /// <summary>
    /// Copies the six checklist texts to their labels; a leading "✓" turns a cell green, and the
    /// installed cell of the active step is gold.
    /// </summary>
    private void RenderChecklist() {
        for (int step = 0; step < 6; step++) {
            downloadChecks[step].Text = checklist.Downloads[step];
            installChecks[step].Text = checklist.Installed[step];
            downloadChecks[step].ForeColor = checklist.Downloads[step].StartsWith("✓") ? Color.FromArgb(163, 226, 164) : pale;
            installChecks[step].ForeColor = checklist.Installed[step].StartsWith("✓") ? Color.FromArgb(163, 226, 164) : checklist.Active == step ? gold : pale;
        }
    }

    /// <summary>
    /// Helper named Label that creates, styles, parents and returns a label so callers can keep it
    /// or recolor it.
    /// </summary>
    private Label Label(Control parent, string text, int x, int y, int w, int h, float size, FontStyle style) {
        Label label = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = new Font("Segoe UI", size, style), ForeColor = pale, BackColor = Color.Transparent };
        parent.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// main selects the gold bold style for the primary action; other buttons get the dark green
    /// regular style.
    /// </summary>
    private void StyleButton(Button b, string text, int x, int y, int w, int h, Control parent, bool main) {
        b.Text = text;
        b.SetBounds(x, y, w, h);
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Color.FromArgb(99, 127, 108);
        b.BackColor = main ? gold : Color.FromArgb(47, 72, 56);
        b.ForeColor = main ? Color.FromArgb(24, 44, 31) : pale;
        b.Font = new Font("Segoe UI", 10f, main ? FontStyle.Bold : FontStyle.Regular);
        b.Cursor = Cursors.Hand;
        parent.Controls.Add(b);
    }

    /// <summary>
    /// Single place where the flags become enabled states; it is called after each flag change.
    /// </summary>
    private void UpdateButtons() {
        uninstall.Enabled = !opening && !uninstallQueued && !removingProducts;
        primary.Enabled = !busy && !opening;
        pause.Enabled = busy && canPause;
        browse.Enabled = !busy;
        // Once a workspace is chosen the folder box is read-only; ChooseFolder is the way to
        // change it.
        folder.ReadOnly = busy || root != null;
        password.Enabled = !busy;
        sourceChoice.Enabled = !busy;
        updates.Enabled = true;
        network.Enabled = !opening;
        providers.Enabled = root != null && !opening && !removingProducts && !uninstallQueued;
        // Sync and build need everything providers needs, and also need no operation running.
        syncLink.Enabled = buildLink.Enabled = providers.Enabled && !busy;
        // Text priority: Retry after a failure, Resume after a pause, Play when ready with an
        // engine, Finish setup with a workspace, otherwise Install everything.
        primary.Text = setupFailed ? "Retry setup" : setupPaused ? "Resume setup" : !engineMissing && DevelopmentInstall.Ready(root) ? "Play Dravilio" : root != null ? "Finish setup" : "Install everything";
    }

    /// <summary>
    /// Lets the user pick a folder; one with Dravilio.uproject becomes the saved root, while any
    /// other folder proposes a Dravilio subfolder and leaves root null until Install creates it.
    /// </summary>
    private void ChooseFolder() {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose a parent folder for a NEW Dravilio workspace, or select an existing Dravilio workspace." }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            // A new choice discards the earlier run's checklist and failed or paused state.
            checklist.Reset();
            setupFailed = setupPaused = false;
            if (File.Exists(Path.Combine(dialog.SelectedPath, "Dravilio.uproject"))) {
                root = dialog.SelectedPath;
                folder.Text = root;
                core.SaveRoot(root);
                status.Text = "Workspace selected";
                detail.Text = "Your existing project is ready for setup or play.";
                UpdateButtons();
            } else {
                // With root null, UnrealInstallation.Find(root) below searches without a
                // workspace.
                root = null;
                folder.Text = Path.Combine(dialog.SelectedPath, "Dravilio");
                UpdateButtons();
            }
            RefreshWorkspaceCheck(true);
            ShowEngineStatus(UnrealInstallation.Find(root));
        }
    }

    /// <summary>
    /// Progress callback from the core; it may run on a worker thread, so it throttles under a lock
    /// and posts the UI work through Ui.
    /// </summary>
    private void Report(InstallProgress value) {
        // activeSetup is captured before posting, so the UI lambda can tell whether the step that
        // produced this report is still the running one.
        int step = activeSetup;
        lock (progressGate) {
            DateTime now = DateTime.UtcNow;
            // Drops a report when it marks no verified download, repeats the last stage, arrives
            // under 150 ms after the previous one, and is not the final done == total report; two
            // "Downloading" reports 100 ms apart therefore show only the first.
            if (value.downloadedStep < 0 && value.stage == lastStage && (now - lastProgress).TotalMilliseconds < 150d && value.done != value.total) {
                return;
            }
            lastProgress = now;
        }
        Ui(() => {
            // Download verification is recorded even when the report belongs to a step that has
            // since ended.
            if (value.downloadedStep >= 0) {
                checklist.DownloadVerified(value.downloadedStep);
                RenderChecklist();
            }
            if (step != activeSetup) {
                return;
            }
            checklist.Transfer(step, value.stage);
            RenderChecklist();
            // A new stage, or a byte count that went backwards, restarts the speed sample and
            // clears stale metrics.
            if (value.stage != lastStage || value.done < lastBytes) {
                lastSpeed = DateTime.UtcNow;
                lastBytes = value.done;
                metrics.Text = "";
            }
            lastStage = value.stage;
            status.Text = value.stage;
            detail.Text = value.detail;
            if (value.total > 0L) {
                progress.Style = ProgressBarStyle.Continuous;
                // Percentage is clamped to 0–100; for 3 GiB done of 12 GiB total it is 25.
                progress.Value = (int)Math.Max(0d, Math.Min(100d, value.done * 100d / value.total));
            } else {
                progress.Style = ProgressBarStyle.Marquee;
            }
            if (value.stage == "Downloading") {
                // Speed is measured over a window of at least one second; for example 500,000,000
                // bytes in 2 s gives 250.0 MB/s.
                double seconds = (DateTime.UtcNow - lastSpeed).TotalSeconds;
                if (seconds >= 1d) {
                    double speed = Math.Max(0d, (value.done - lastBytes) / seconds);
                    // The remaining time is capped at 864000 s, and the divisor is at least 1, so
                    // a zero speed does not divide by zero.
                    TimeSpan remaining = TimeSpan.FromSeconds(Math.Min(864000d, (value.total - value.done) / Math.Max(1d, speed)));
                    // Hours come from TotalHours, so a remaining 90061 s shows as 25:01:01 rather
                    // than wrapping at a day.
                    string left = speed > 1d ? ((int)remaining.TotalHours).ToString("00") + remaining.ToString("\\:mm\\:ss") : "estimating…";
                    // Sizes use GiB (divide by 2^30) while speed uses decimal MB (divide by 1e6).
                    metrics.Text = string.Format("{0:N1} / {1:N1} GiB  ·  {2:N1} MB/s  ·  {3} left", value.done / 1073741824d, value.total / 1073741824d, speed / 1e6, left);
                    lastSpeed = DateTime.UtcNow;
                    lastBytes = value.done;
                }
            } else if (value.total > 0L) {
                // Non-download stages with a known total show only the percentage.
                metrics.Text = progress.Value.ToString() + "%";
            }
        });
    }

    /// <summary>
    /// Posts an action to the UI thread; it is dropped if the window has no handle or is disposed,
    /// and an InvalidOperationException from BeginInvoke during teardown is ignored.
    /// </summary>
    private void Ui(Action action) {
        if (IsDisposed || !IsHandleCreated) {
            return;
        }
        try {
            BeginInvoke(action);
        } catch (InvalidOperationException) {
        }
    }

    /// <summary>
    /// show=true swaps the checklist panel for the tools panel; false swaps them back.
    /// </summary>
    private void ShowTools(bool show) {
        toolsPanel.Visible = show;
        checklistPanel.Visible = !show;
    }

    /// <summary>
    /// The heading shows COMPLETE only when every tool state is exactly "✓ Ready".
    /// </summary>
    private void RenderTools() {
        toolsHeading.Text = Array.TrueForAll(tools.States, state => state == "✓ Ready") ? "DEVELOPMENT TOOLS · COMPLETE" : "DEVELOPMENT TOOLS";
        for (int tool = 0; tool < toolChecks.Length; tool++) {
            toolChecks[tool].Text = tools.States[tool];
            toolChecks[tool].ForeColor = tools.States[tool] == "✓ Ready" ? Color.FromArgb(184, 220, 163) : pale;
        }
    }

    /// <summary>
    /// Tool state callback from DevelopmentPrerequisites.Ensure; it posts to the UI thread, updates
    /// the tool row and publishes a running snapshot.
    /// </summary>
    private void ToolProgress(int index, string state) {
        Ui(() => {
            tools.Set(index, state);
            RenderTools();
            // Any state other than Verifying or Ready starts a new phase, so both clocks restart
            // and installer activity from the previous tool is cleared.
            if (state != "Verifying" && state != "✓ Ready") {
                toolElapsed.Restart();
                toolSilence.Restart();
                observation.InstallerActivity = null;
                observation.InstallerActivityUtc = null;
            }
            status.Text = ToolChecklist.Names[index] + " — " + state;
            detail.Text = state == "✓ Ready" ? "Verified and ready." : "Windows may request permission. Installer output appears here and in View details.";
            lastStage = "Development tools: " + ToolChecklist.Names[index] + " / " + state;
            observation.Publish("running", activeSetup, tools, 0, 0);
            lastToolSnapshot = DateTime.UtcNow;
            UpdateToolClock();
        });
    }

    /// <summary>
    /// Installer log activity is only accepted while busy in step 2; later arrivals are ignored.
    /// </summary>
    private void InstallerActivity(string message) {
        Ui(() => {
            if (!busy || activeSetup != 2) {
                return;
            }
            observation.InstallerActivity = message;
            observation.InstallerActivityUtc = DateTime.UtcNow;
            // Once the log passes 60000 characters, only its last 40000 are kept before appending.
            if (log.TextLength > 60000) {
                log.Text = log.Text.Substring(log.TextLength - 40000);
            }
            log.AppendText("Installer activity: " + message + Environment.NewLine);
            detail.Text = message + ". Final verification is still required.";
            UpdateToolClock();
        });
    }

    /// <summary>
    /// Per-second status for tool installation; it needs busy, step 2 and an active tool, and shows
    /// time in phase, time since output and, when known, time since installer activity.
    /// </summary>
    private void UpdateToolClock() {
        if (!busy || activeSetup != 2 || tools.Active < 0) {
            return;
        }
        metrics.Text = "Elapsed " + ToolChecklist.Elapsed(toolElapsed.Elapsed) + " · Last output " + ToolChecklist.Elapsed(toolSilence.Elapsed) + " ago";
        if (observation.InstallerActivityUtc.HasValue) {
            TimeSpan sinceActivity = DateTime.UtcNow - observation.InstallerActivityUtc.Value;
            metrics.Text = metrics.Text + " · Log activity " + ToolChecklist.Elapsed(sinceActivity) + " ago";
        }
        // After 30 s with no output, and no installer activity for 30 s, the detail line explains
        // the installer may be silent or waiting for a permission prompt.
        if (toolSilence.Elapsed.TotalSeconds >= 30d) {
            if (!observation.InstallerActivityUtc.HasValue || (DateTime.UtcNow - observation.InstallerActivityUtc.Value).TotalSeconds >= 30d) {
                detail.Text = "No new installer output. It may be working silently or waiting for Windows permission. Check the taskbar for a prompt.";
            }
        }
        // Snapshots carry whole elapsed and silent seconds, truncated from the stopwatches.
        if ((DateTime.UtcNow - lastToolSnapshot).TotalSeconds >= 1d) {
            observation.Publish("running", activeSetup, tools, (int)toolElapsed.Elapsed.TotalSeconds, (int)toolSilence.Elapsed.TotalSeconds);
            lastToolSnapshot = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Per-second status for step 4, the build; detail shows observation.BuildActivity when it is
    /// set.
    /// </summary>
    private void UpdateBuildClock() {
        if (!busy || activeSetup != 4) {
            return;
        }
        metrics.Text = "Elapsed " + ToolChecklist.Elapsed(toolElapsed.Elapsed) + " · Last output " + ToolChecklist.Elapsed(toolSilence.Elapsed) + " ago";
        if (!string.IsNullOrEmpty(observation.BuildActivity)) {
            detail.Text = observation.BuildActivity;
        }
        if ((DateTime.UtcNow - lastToolSnapshot).TotalSeconds >= 1d) {
            observation.Publish("running", activeSetup, tools, (int)toolElapsed.Elapsed.TotalSeconds, (int)toolSilence.Elapsed.TotalSeconds);
            lastToolSnapshot = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Appends a line to the live log on the UI thread; empty lines are skipped before posting.
    /// </summary>
    private void Log(string line) {
        if (string.IsNullOrEmpty(line)) {
            return;
        }
        Ui(() => {
            if (log.TextLength > 60000) {
                log.Text = log.Text.Substring(log.TextLength - 40000);
            }
            log.AppendText(line + Environment.NewLine);
            // During setup steps from 2 on, or during removal, each line also becomes the detail
            // text, so the main window shows the latest output.
            if (busy && (activeSetup >= 2 || removingProducts)) {
                detail.Text = line;
                // Output during tools or build resets the silence clock; build lines also go to
                // observation.BuildOutput.
                if (activeSetup == 2) {
                    toolSilence.Restart();
                    UpdateToolClock();
                } else if (activeSetup == 4) {
                    toolSilence.Restart();
                    observation.BuildOutput(line);
                    UpdateBuildClock();
                } else {
                    metrics.Text = "Last update " + DateTime.Now.ToString("HH:mm:ss");
                }
            }
            // Keeps the queued-uninstall status visible even when log lines would replace other
            // text.
            if (uninstallQueued) {
                status.Text = "Waiting to uninstall";
            }
        });
    }

    /// <summary>
    /// Grows mainSurface with the host but never below 1000 by 650; smaller sizes scroll through
    /// contentHost.AutoScroll.
    /// </summary>
    private void LayoutMainSurface() {
        mainSurface.Size = new Size(Math.Max(1000, contentHost.ClientSize.Width), Math.Max(650, contentHost.ClientSize.Height));
    }

    /// <summary>
    /// Creates the details window once, moving the shared log and liveSummary boxes into it, then
    /// shows or restores it.
    /// </summary>
    private void ShowDetails() {
        if (logWindow == null || logWindow.IsDisposed) {
            logWindow = new Form { Text = "Dravilio • Live activity", Size = new Size(820, 480), MinimumSize = new Size(540, 320), StartPosition = FormStartPosition.CenterParent };
            logWindow.Controls.Add(log);
            logWindow.Controls.Add(liveSummary);
            // A user close only hides the window, so the log keeps its parent; other close reasons
            // go ahead.
            logWindow.FormClosing += (s, e) => {
                if (e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true;
                    logWindow.Hide();
                }
            };
        }
        RefreshDetails();
        if (logWindow.WindowState == FormWindowState.Minimized) {
            logWindow.WindowState = FormWindowState.Normal;
        }
        logWindow.Show(this);
        logWindow.BringToFront();
    }

    /// <summary>
    /// Skips the update until the details window exists.
    /// </summary>
    private void RefreshDetails() {
        if (logWindow == null || logWindow.IsDisposed) {
            return;
        }
        liveSummary.Text = status.Text + Environment.NewLine + detail.Text + Environment.NewLine + metrics.Text;
    }

    /// <summary>
    /// Runs one long task: returns at once if another is running, creates the cancellation source,
    /// treats cancellation as a pause and any other exception as a failure, then resets state in
    /// finally.
    /// </summary>
    private async Task Operation(Func<CancellationToken, Task> action, bool pausable, bool setup = false) {
        if (busy) {
            return;
        }
        busy = true;
        canPause = pausable;
        // Only setup runs clear the previous failed or paused result; tool runs and removals leave
        // it alone.
        if (setup) {
            setupFailed = setupPaused = false;
        }
        cancellation = new CancellationTokenSource();
        UpdateButtons();
        try {
            await action(cancellation.Token);
        } catch (OperationCanceledException) {
            if (setup) {
                setupPaused = true;
            }
            // Passing true marks a pause and false (below) a failure in the checklist.
            checklist.Interrupted(true);
            RenderChecklist();
            status.Text = "Paused";
            detail.Text = "Downloaded parts are saved. Enter your password and resume whenever you’re ready.";
        } catch (Exception error) {
            if (setup) {
                setupFailed = true;
            }
            // A failure during step 2 also marks the running tool as interrupted.
            if (activeSetup == 2) {
                tools.Interrupted();
                RenderTools();
            }
            checklist.Interrupted(false);
            RenderChecklist();
            status.Text = "Needs attention";
            detail.Text = error.GetBaseException().Message;
            // The error is logged and saved to a local diagnostic file as well as shown.
            Log(detail.Text);
            SaveFailure(error);
            if (setup) {
                note.Text = "Your downloads are kept. Resolve the reported issue, enter your password, then choose Retry setup.";
            }
        } finally {
            // Setup runs publish their outcome with observationStep, the last step reached, before
            // activeSetup is reset.
            if (setup) {
                observation.Publish(setupFailed ? "failed" : setupPaused ? "paused" : "complete", observationStep, tools, (int)toolElapsed.Elapsed.TotalSeconds, (int)toolSilence.Elapsed.TotalSeconds);
            }
            toolTimer.Stop();
            busy = false;
            activeSetup = -1;
            canPause = false;
            cancellation.Dispose();
            progress.Style = ProgressBarStyle.Continuous;
            UpdateButtons();
            // A queued uninstall wins over closing: closeAfter is cleared and RequestUninstall is
            // posted, so it starts after the current call stack returns.
            if (uninstallQueued) {
                uninstallQueued = false;
                closeAfter = false;
                UpdateButtons();
                BeginInvoke(new Action(async () => await RequestUninstall()));
            } else if (closeAfter) {
                Close();
            }
        }
    }

    /// <summary>
    /// Starts product removal: while busy it only queues the request and cancels; when idle it
    /// builds a plan, lets the user choose, then runs removal as a non-pausable operation.
    /// </summary>
    private async Task RequestUninstall() {
        if (opening || removingProducts || uninstallQueued) {
            return;
        }
        if (busy) {
            string question = "Stop setup at its next safe point, then choose what to remove? Downloads will pause safely. An active installer or build must finish its current step; close any running game normally. Nothing is removed until you confirm the product folders.";
            if (MessageBox.Show(this, question, "Uninstall applications", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                return;
            }
            // The flag is handled in Operation's finally block, which then calls this method again
            // on an idle launcher.
            uninstallQueued = true;
            closeAfter = false;
            cancellation.Cancel();
            UpdateButtons();
            status.Text = "Waiting to uninstall";
            detail.Text = "Waiting for the current operation to stop safely. Removal choices will open afterward.";
            return;
        }
        // Planning and the choice dialog can throw; the error is shown and saved, and nothing is
        // removed.
        string appRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio");
        ProductRemoval removal = new ProductRemoval(appRoot, AppDomain.CurrentDomain.BaseDirectory, core.Cache);
        RemovalPlan plan;
        try {
            plan = removal.Plan(root);
            using (ProductRemovalDialog dialog = new ProductRemovalDialog(plan, removal.DownloadBytes())) {
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                dialog.Apply(plan);
            }
        } catch (Exception error) {
            status.Text = "Uninstall needs attention";
            detail.Text = error.Message;
            SaveFailure(error);
            return;
        }
        // Set before Operation so UpdateButtons disables the related links during removal; it is
        // cleared after Operation returns.
        removingProducts = true;
        await Operation(async token => {
            status.Text = "Uninstalling applications";
            detail.Text = "The launcher will stay installed.";
            progress.Style = ProgressBarStyle.Marquee;
            // Removal runs on a worker thread; the legacy downloader and running-product checks
            // come first and can throw before Execute starts.
            await Task.Run(() => {
                LauncherCore.CheckLegacyDownloader(AppDomain.CurrentDomain.BaseDirectory);
                ProductRemoval.CheckRunningProducts(plan);
                removal.Execute(plan, LauncherActions.RemoveWorkspaceSync, Log);
                foreach (RemovalItem item in plan.items) {
                    // The saved settings are deleted only when a removed workspace matches the
                    // current root by full path, ignoring case.
                    if (item.kind == "workspace" && root != null && string.Equals(Path.GetFullPath(root), Path.GetFullPath(item.path), StringComparison.OrdinalIgnoreCase)) {
                        File.Delete(core.Settings);
                    }
                    // The engine path file and the process-level DRAVILIO_UE_ROOT are cleared only
                    // when they point at the removed engine.
                    if (item.kind == "engine") {
                        string enginePathFile = Path.Combine(appRoot, "engine-path.txt");
                        if (File.Exists(enginePathFile) && string.Equals(File.ReadAllText(enginePathFile).Trim(), item.path, StringComparison.OrdinalIgnoreCase)) {
                            File.Delete(enginePathFile);
                        }
                        if (string.Equals(Environment.GetEnvironmentVariable("DRAVILIO_UE_ROOT"), item.path, StringComparison.OrdinalIgnoreCase)) {
                            Environment.SetEnvironmentVariable("DRAVILIO_UE_ROOT", null);
                        }
                    }
                }
            });
            // Reloads root after removal; without a saved workspace the folder box returns to the
            // default path.
            root = core.LoadRoot();
            if (root == null) {
                folder.Text = "C:\\DravilioDev\\Dravilio";
            }
            checklist.Reset();
            tools.Reset();
            RenderTools();
            ShowTools(false);
            RefreshWorkspaceCheck(true);
            ShowEngineStatus(UnrealInstallation.Find(root));
            setupFailed = setupPaused = false;
            status.Text = "Selected applications uninstalled";
            detail.Text = plan.removeDownloads ? "Selected applications and their identified downloads removed. Unchecked applications are kept." : "Selected applications removed. Downloads and unchecked applications are kept.";
            note.Text = "The launcher and shared development tools are kept. Choose Install everything whenever you are ready.";
            progress.Value = 0;
            metrics.Text = "";
            // Removal is published with step -1 since it belongs to no setup step.
            observation.Publish("products_removed", -1, tools, 0, 0);
        }, false, false);
        removingProducts = false;
        UpdateButtons();
    }

    /// <summary>
    /// Writes a timestamped diagnostic file under local application data; only IOException and
    /// UnauthorizedAccessException are ignored.
    /// </summary>
    private void SaveFailure(Exception error) {
        try {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio", "Diagnostics");
            Directory.CreateDirectory(directory);
            // Millisecond timestamps keep failures saved within the same second in separate files.
            string file = Path.Combine(directory, "launcher-error-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + ".txt");
            bool legacyPaths;
            // TryGetSwitch leaves the value false when the switch is not set.
            AppContext.TryGetSwitch("Switch.System.IO.UseLegacyPathHandling", out legacyPaths);
            bool blockLongPaths;
            AppContext.TryGetSwitch("Switch.System.IO.BlockLongPaths", out blockLongPaths);
            // Step is 1-based, so an observationStep of -1 (no step started) shows as 0.
            string text = "Sydalio diagnostic (local only)\r\nUTC: " + DateTime.UtcNow.ToString("o")
                + "\r\nStep: " + (observationStep + 1).ToString() + " / " + DevelopmentInstall.Steps.Length.ToString()
                + "\r\nStage: " + lastStage
                + "\r\nRuntime: " + Environment.Version?.ToString()
                + "\r\nLegacy path handling: " + legacyPaths.ToString()
                + "\r\nBlock long paths: " + blockLongPaths.ToString()
                + "\r\n\r\n" + error?.ToString();
            // The text is passed through ProcessDiagnostic.Sanitize before being written to disk.
            text = ProcessDiagnostic.Sanitize(text);
            File.WriteAllText(file, text);
            Log("Diagnostic saved locally: " + file);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Step callback from DevelopmentInstall.Run: records the step, switches panels and clocks for
    /// steps 2 and 4, publishes a snapshot and updates the checklist and labels.
    /// </summary>
    private void SetupProgress(int index, bool complete) {
        observationStep = index;
        lastStage = "Step " + (index + 1).ToString() + " / " + DevelopmentInstall.Steps.Length.ToString() + ": " + DevelopmentInstall.Steps[index] + (complete ? " / complete" : "");
        // Clocks are reset for every step other than 2, so step 2's completion leaves its clocks
        // readable until step 3 starts.
        if (index != 2) {
            toolElapsed.Reset();
            toolSilence.Reset();
        }
        // Completion sets activeSetup to -1, so late Report calls for that step no longer change
        // the display.
        activeSetup = complete ? -1 : index;
        // Starting step 2 shows the tools panel and the timer; any later step hides it and stops
        // the timer, and step 4 starts the timer again below.
        if (index == 2 && !complete) {
            ShowTools(true);
            toolTimer.Start();
        } else if (index > 2) {
            ShowTools(false);
            toolTimer.Stop();
        }
        if (index == 4 && !complete) {
            toolElapsed.Restart();
            toolSilence.Restart();
            observation.BuildActivity = "Preparing Windows build";
            observation.BuildActivityUtc = DateTime.UtcNow;
            toolTimer.Start();
        }
        // Steps are published by index with a running or step_complete state.
        observation.Publish(complete ? "step_complete" : "running", index, tools, 0, 0);
        checklist.Step(index, complete);
        RenderChecklist();
        status.Text = complete ? "Step complete" : "Setup " + (index + 1).ToString() + " / " + DevelopmentInstall.Steps.Length.ToString();
        detail.Text = DevelopmentInstall.Steps[index] + (complete ? " completed." : " — checking requirements…");
        metrics.Text = "Last update " + DateTime.Now.ToString("HH:mm:ss");
        progress.Style = complete ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
        if (complete) {
            progress.Value = 100;
        }
    }

    /// <summary>
    /// Starts, resumes or retries the six-step setup; it needs the developer password, which is
    /// copied and cleared from the box before the operation starts.
    /// </summary>
    private async Task Install() {
        if (opening) {
            return;
        }
        if (string.IsNullOrWhiteSpace(password.Text)) {
            detail.Text = "Enter your developer password to start or resume setup.";
            password.Focus();
            return;
        }
        // The folder text is captured now because step 1 installs into this destination when no
        // workspace exists.
        string destination = folder.Text;
        string secret = password.Text;
        string engine = null;
        password.Clear();
        await Operation(async token => {
            // Every run starts from a clean checklist and tool list; RefreshWorkspaceCheck(false)
            // marks only reuse, not last-run results.
            observationStep = -1;
            checklist.Reset();
            tools.Reset();
            RenderTools();
            ShowTools(false);
            RefreshWorkspaceCheck(false);
            core.UseVpsOnly = sourceChoice.UseVpsOnly;
            // An existing workspace must pass the engine check, and its ready receipt is
            // invalidated so an interrupted run does not count as complete.
            if (root != null) {
                LauncherCore.RequireWorkspaceEngine(root);
                DevelopmentInstall.InvalidateReceipt(root);
            }
            // Step 0 engine, step 1 workspace and asset support, step 2 development tools, step 3
            // enrollment and sync, step 4 Windows build, step 5 completion receipt.
            Func<Task>[] steps = new Func<Task>[] {
                async () => {
                    ReleaseInfo release = null;
                    if (root == null) {
                        release = await Task.Run(() => core.GetRelease(secret, token));
                    }
                    // Release data is fetched only for a missing workspace and engine release data
                    // only for a missing engine, so an existing setup skips both downloads.
                    engine = await Task.Run(() => UnrealInstallation.Find(root));
                    string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio", "Engines", "UE_5.7.4");
                    EngineRelease engineRelease = null;
                    if (engine == null) {
                        engineRelease = await Task.Run(() => core.GetEngineRelease(secret, token));
                    }
                    if (!sizeNoticeShown) {
                        // checked makes an overflowing sum throw, which Operation reports as a
                        // failure; the total is workspace plus update bytes plus engine bytes,
                        // counting zero for parts not needed.
                        long bytes = checked((release == null ? 0L : release.workspace.bytes + release.update.bytes) + (engineRelease == null ? 0L : engineRelease.bytes));
                        MessageBox.Show(this, "Required setup archives: " + DevelopmentDownloadSize.Gigabytes(bytes) + ".\n\nVerified downloads are reused. Missing development tools download extra; installation and builds need additional disk space. VPS downloads may take a long time.", "Development pack download size", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        sizeNoticeShown = true;
                    }
                    // Free space is checked and the private network prepared only when the
                    // workspace or engine must be downloaded; the network step is skipped in
                    // VPS-only mode.
                    if (root == null || engine == null) {
                        core.CheckSetupSpace(root ?? destination, release, target, engineRelease);
                    }
                    if (!core.UseVpsOnly && (root == null || engine == null)) {
                        await PrivateNetworkWindow.Prepare(this, core, secret, token);
                    }
                    if (engine == null) {
                        engine = await Task.Run(() => core.InstallEngine(target, secret, token));
                    }
                    // An engine found or installed here counts as a reused download for step 0.
                    if (checklist.Downloads[0] != "✓ Verified") {
                        checklist.Reuse(0);
                    }
                    ShowEngineStatus(engine);
                    // Sets the process environment variable so later tool runs in this process see
                    // the engine.
                    Environment.SetEnvironmentVariable("DRAVILIO_UE_ROOT", engine);
                },
                async () => {
                    // Only a missing workspace is installed; root is assigned once the install
                    // returns, and the box then shows the real path.
                    if (root == null) {
                        root = await Task.Run(async () => {
                            LauncherCore.CheckLegacyDownloader(AppDomain.CurrentDomain.BaseDirectory);
                            return await core.Install(destination, secret, token);
                        });
                        folder.Text = root;
                    }
                    LauncherCore.RequireWorkspaceEngine(root);
                    string bundle = await Task.Run(() => core.PrepareAssetSupport(root, secret, token));
                    Environment.SetEnvironmentVariable("DRAVILIO_ASSET_CACHE_BUNDLE", bundle);
                },
                async () => {
                    // From step 2 on, the run cannot be paused, because installers run outside the
                    // launcher's control.
                    canPause = false;
                    UpdateButtons();
                    await Task.Run(() => DevelopmentPrerequisites.Ensure(root, engine, Log, ToolProgress, token, InstallerActivity));
                },
                async () => {
                    // Enrollment uses the password before the sync action runs.
                    await Task.Run(() => core.Enroll(root, secret, token));
                    await RunAction("sync", root);
                },
                () => RunAction("build", root),
                () => {
                    DevelopmentInstall.Complete(root, engine);
                    return Task.FromResult(0);
                }
            };
            // Returns only when all six steps pass; a cancel or failure comes out as an exception
            // that Operation handles.
            await DevelopmentInstall.Run(steps, SetupProgress, token);
            status.Text = "Development setup complete";
            detail.Text = "Engine, Dravilio, tools, sync and Windows build checks passed. Choose Play Dravilio to test gameplay.";
            metrics.Text = "All six setup steps completed";
            progress.Value = 100;
            note.Text = "AI development uses this PC's Codex sign-in; without it, play remains available in notes-only mode.";
        }, true, true);
        secret = null;
    }

    /// <summary>
    /// Explains that self-update is off and opens the development download page in the shell; if
    /// that fails, the address is shown instead.
    /// </summary>
    private void CheckUpdates() {
        MessageBox.Show(this, "Launcher self-update is disabled. Download and install a new launcher manually from the official development page. Your workspace, source/assets, engine, saves and local builds remain separate.", "Manual launcher download", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        try {
            Process.Start(new ProcessStartInfo("https://launcher.example/development/") { UseShellExecute = true });
        } catch (Exception) {
            MessageBox.Show(this, "Open https://launcher.example/development/ to download the launcher manually.", "Manual launcher download");
        }
    }

    /// <summary>
    /// Runs play, sync or build as a non-pausable operation; play and build first need an engine
    /// and fall back to Install when none is found.
    /// </summary>
    private async Task RunTool(string action) {
        if (action != "sync") {
            string engine = await Task.Run(() => UnrealInstallation.Find(root));
            if (engine == null) {
                ShowEngineStatus(null);
                await Install();
                return;
            }
            Environment.SetEnvironmentVariable("DRAVILIO_UE_ROOT", engine);
        }
        // Root and password are captured before the operation and the password box is cleared;
        // only sync uses the password, for enrollment.
        string selectedRoot = root;
        string secret = password.Text;
        password.Clear();
        await Operation(async token => {
            LauncherCore.RequireWorkspaceEngine(selectedRoot);
            status.Text = action == "play" ? "Game running" : action == "sync" ? "Connecting sync" : "Preparing Windows build";
            detail.Text = action == "play" ? "Use F10 in the game for development. Close the game before closing this launcher." : "Progress appears here. Detailed output is available below.";
            progress.Style = ProgressBarStyle.Marquee;
            // Sync enrolls first, then runs the sync action; play and build go straight to the
            // action.
            if (action == "sync") {
                await Task.Run(() => core.Enroll(selectedRoot, secret, token));
            }
            await RunAction(action, selectedRoot);
            status.Text = "Ready";
            detail.Text = action == "sync" ? "Development sync and chat are connected." : action == "build" ? "Windows build finished. Choose Play Dravilio to test it." : "Game session ended.";
        }, false, false);
        secret = null;
    }

    /// <summary>
    /// Runs a named launcher action on a worker thread with Log as its output sink.
    /// </summary>
    private async Task RunAction(string action, string selectedRoot) {
        await Task.Run(() => LauncherActions.Execute(action, selectedRoot, Log));
    }

    /// <summary>
    /// Blocks closing while busy; if the run can pause, the user may pause and close, otherwise
    /// they are told to wait.
    /// </summary>
    private void ConfirmClosing(object sender, FormClosingEventArgs e) {
        if (!busy) {
            return;
        }
        e.Cancel = true;
        // On Yes the close is retried by Operation's finally block through closeAfter once
        // cancellation finishes.
        if (canPause) {
            if (MessageBox.Show(this, "Pause setup and close? Downloaded parts will be kept.", "Dravilio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                closeAfter = true;
                cancellation.Cancel();
                pause.Enabled = false;
                status.Text = "Pausing…";
            }
        } else {
            MessageBox.Show(this, "Let the current setup step finish, or close the game first. This keeps your development session intact.", "Dravilio");
        }
    }
}
