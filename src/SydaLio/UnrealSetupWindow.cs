/*
 * Dialog that either locates a verified Unreal 5.7.4 install or downloads one, then exposes the
 * path through EnginePath and DialogResult. Opening the dialog and a 10-second timer both run
 * Check, which calls UnrealInstallation.Find off the UI thread. Install runs core.InstallEngine on
 * a worker with the password and a cancellation token; progress callbacks are marshalled back to
 * the UI thread with BeginInvoke. The shared busy flag keeps Check and the other buttons idle
 * during an install. While busy, the Pause button and closing the window cancel the token instead
 * of closing, and closeAfter lets Install's finally block close the window once the worker has
 * stopped.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class UnrealSetupWindow : Form
{
    public string EnginePath { get; private set; }

    private readonly string workspace;
    private readonly LauncherCore core;
    private readonly Label state = new Label();
    private readonly DownloadSourceControl sourceChoice = new DownloadSourceControl();
    private readonly TextBox password = new TextBox();
    private readonly TextBox destination = new TextBox();
    private readonly Button download = new Button();
    private readonly Button done = new Button();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 10000 };
    /// <summary>
    /// Exists only during an install; Install creates it, then disposes it and sets it to null in
    /// finally.
    /// </summary>
    private CancellationTokenSource cancellation;
    /// <summary>
    /// Stops overlapping Check runs when a timer tick arrives while the previous Find is still
    /// awaiting.
    /// </summary>
    private bool checking;
    private bool busy;
    private bool closeAfter;

    public UnrealSetupWindow(string root, string cache, string settings)
    {
        workspace = root;
        Text = "Dravilio • Unreal Engine 5.7.4"; ClientSize = new Size(680, 660);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F); BackColor = Color.FromArgb(24, 44, 35);
        ForeColor = Color.WhiteSmoke;
        core = new LauncherCore(cache, settings, delegate(InstallProgress p)
        {
            // The callback can fire from a worker after the window closes, and BeginInvoke needs a
            // live handle, so late reports are dropped.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke(new Action(delegate
                {
                    state.Text = p.stage + ": " + p.detail;
                    if (p.total > 0)
                    {
                        progress.Style = ProgressBarStyle.Continuous;
                        // Percent is clamped to 0–100; for example, 250 done of 1000 total shows
                        // 25.
                        progress.Value = (int)Math.Max(0, Math.Min(100, p.done * 100.0 / p.total));
                    }
                    else
                    {
                        // An unknown total (zero or less) switches to marquee.
                        progress.Style = ProgressBarStyle.Marquee;
                    }
                }));
            }
            catch (InvalidOperationException)
            {
                // The user closed Setup while a worker was reporting late progress.
            }
        });
        TextLabel("Unreal Engine 5.7.4", 22, 18, 636, 28);
        TextLabel("Choose a download source for the exact Windows engine.\nYour developer password is required. Interrupted downloads can resume.", 22, 52, 636, 48);
        TextLabel("Developer password", 22, 110, 200, 24);
        password.SetBounds(22, 138, 636, 28); password.UseSystemPasswordChar = true; Controls.Add(password);
        TextLabel("Install in a new folder", 22, 181, 300, 24);
        destination.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio", "Engines", "UE_5.7.4");
        destination.SetBounds(22, 209, 500, 28); Controls.Add(destination);
        Button("Browse…", 534, 206, 124).Click += delegate
        {
            if (busy)
            {
                return;
            }
            using (var picker = new FolderBrowserDialog())
            {
                picker.Description = "Choose a parent folder for a NEW Unreal installation.";
                if (picker.ShowDialog(this) == DialogResult.OK)
                    destination.Text = Path.Combine(picker.SelectedPath, "UE_5.7.4");
            }
        };
        sourceChoice.SetBounds(22, 253, 636, 165);
        Controls.Add(sourceChoice);
        // Lets the core ask the user to approve the backup source through sourceChoice, owned by
        // this window and cancellable by the install token.
        core.ApproveVpsBackup = delegate(CancellationToken token)
        {
            return sourceChoice.ConfirmBackup(this, token);
        };
        download.Text = "Download && install"; download.SetBounds(22, 433, 200, 36); Style(download); Controls.Add(download);
        download.Click += async delegate { await Install(); };
        var existing = Button("Find installed engine…", 234, 433, 210);
        existing.Click += async delegate
        {
            if (busy)
            {
                return;
            }
            using (var picker = new FolderBrowserDialog())
            {
                picker.Description = "Select the installed Unreal 5.7.4 folder containing Engine.";
                if (picker.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // Remember can reject the folder with an IOException, which is shown in the
                    // status label; Check then re-runs Find to verify and record the path.
                    UnrealInstallation.Remember(picker.SelectedPath);
                    await Check();
                }
                catch (IOException error)
                {
                    state.Text = error.Message;
                }
            }
        };
        Button("Get it from Epic", 456, 433, 202).Click += delegate
        {
            if (!busy)
            {
                UnrealInstallation.OpenEpic();
            }
        };
        progress.SetBounds(22, 487, 636, 18); Controls.Add(progress);
        state.SetBounds(22, 518, 636, 65); Controls.Add(state);
        done.Text = "Later"; done.SetBounds(478, 601, 180, 36); Style(done); Controls.Add(done);
        done.Click += delegate
        {
            if (busy)
            {
                // While busy, this button reads Pause and cancels the install instead of closing.
                cancellation.Cancel();
                return;
            }
            // Returns OK only once a verified engine path is known.
            DialogResult = EnginePath == null ? DialogResult.Cancel : DialogResult.OK;
            Close();
        };
        timer.Tick += async delegate { await Check(); };
        // Checks at once when the dialog appears, then every timer tick.
        Shown += async delegate { timer.Start(); await Check(); };
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            if (busy)
            {
                // Ask the install to stop and keep this dialog alive until it has finished.
                closeAfter = true;
                cancellation.Cancel();
                e.Cancel = true;
            }
        };
    }

    private void TextLabel(string text, int x, int y, int w, int h)
    {
        Controls.Add(new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h) });
    }

    private void Style(Button b) { b.ForeColor = Color.Black; b.BackColor = Color.FromArgb(226, 218, 139); b.UseVisualStyleBackColor = false; }

    private Button Button(string text, int x, int y, int width)
    {
        var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 36) };
        Style(b); Controls.Add(b); return b;
    }

    private async Task Install()
    {
        if (busy)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(password.Text))
        {
            state.Text = "Enter your developer password first.";
            password.Focus();
            return;
        }
        // The password is copied to a local and the box is cleared, so it lives only for this
        // attempt; a later resume needs it typed again.
        var secret = password.Text;
        var target = destination.Text;
        password.Clear();
        // Read before the source control is disabled, and fixed for the rest of this install.
        core.UseVpsOnly = sourceChoice.UseVpsOnly;
        busy = true;
        destination.Enabled = sourceChoice.Enabled = password.Enabled = download.Enabled = false; done.Text = "Pause";
        cancellation = new CancellationTokenSource();
        try
        {
            // Private-network preparation is skipped when only the VPS source is used.
            if (!core.UseVpsOnly)
                await PrivateNetworkWindow.Prepare(this, core, secret, cancellation.Token);
            // The download runs on the thread pool; the await resumes on the UI thread, so the
            // following control updates are safe.
            EnginePath = await Task.Run(() => core.InstallEngine(
                target, secret, cancellation.Token));
            state.Text = "Unreal 5.7.4 verified at:\n" + EnginePath;
            // Prefers the Unreal prerequisite installer and falls back to the Visual C++
            // redistributable; if neither exists, no prompt appears.
            var prereq = Path.Combine(EnginePath, "Engine", "Extras", "Redist",
                "en-us", "UEPrereqSetup_x64.exe");
            if (!File.Exists(prereq))
            {
                prereq = Path.Combine(EnginePath, "Engine", "Extras", "Redist",
                    "en-us", "vc_redist.x64.exe");
            }
            if (File.Exists(prereq) && MessageBox.Show(this, "Install the included Windows runtime prerequisites now? Windows may ask for administrator permission.",
                "Unreal runtime", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // Shell execute lets Windows show the administrator prompt for the installer.
                Process.Start(new ProcessStartInfo(prereq) { UseShellExecute = true });
            }
        }
        catch (OperationCanceledException)
        {
            state.Text = "Paused. Downloaded parts are saved; enter your password to resume.";
        }
        catch (Exception error)
        {
            // Shows the innermost exception's message.
            state.Text = error.GetBaseException().Message;
        }
        finally
        {
            secret = null;
            busy = false;
            destination.Enabled = sourceChoice.Enabled = password.Enabled = download.Enabled = true;
            // Set to null only after busy is false, so the Pause and closing handlers, which
            // cancel only while busy, never see null.
            cancellation.Dispose(); cancellation = null;
            progress.Style = ProgressBarStyle.Continuous;
            done.Text = EnginePath == null ? "Later" : "Use this engine";
            // A close that was refused during the install is completed now that the worker has
            // finished.
            if (closeAfter)
            {
                Close();
            }
        }
    }

    private async Task Check()
    {
        if (checking || busy)
        {
            return;
        }
        checking = true;
        try
        {
            var found = await Task.Run(() => UnrealInstallation.Find(workspace));
            // Re-checked after the await, because the window may have closed or an install may
            // have started while Find ran.
            if (IsDisposed || Disposing || busy)
            {
                return;
            }
            EnginePath = found;
            done.Text = found == null ? "Later" : "Use this engine";
            if (found != null)
            {
                state.Text = "Verified Unreal 5.7.4 at:\n" + found;
            }
            else if (string.IsNullOrEmpty(state.Text))
            {
                // The hint is written only into an empty label, so an earlier error or pause
                // message is not overwritten.
                state.Text = "Unreal is not installed yet. Enter your password to " +
                    "download, or locate an existing installation.";
            }
        }
        finally
        {
            checking = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the timer stops further ticks from calling Check on a dead form.
            timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
