/*
 * Launches workspace tools and manages a per-user scheduled sync task for a Dravilio workspace.
 * Execute checks the workspace, gets a Python interpreter from DevelopmentPrerequisites, may
 * register sync through Sync, and then runs WindowsSetup.py through Run. Child-process arguments
 * are escaped by Quote. Sync and RemoveWorkspaceSync both reach Task Scheduler through the
 * Schedule.Service COM object and share the task name from SyncTaskName, so registration and
 * removal must be given the same root string to find the same task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class LauncherActions
{
    /// <summary>
    /// Starts the provider-connections script and returns at once, without waiting or capturing
    /// output. It needs the uproject marker and the script to exist, and it prefers pythonw.exe
    /// beside the resolved interpreter so no console window opens.
    /// </summary>
    public static void OpenProviders(string root)
    {
        if (string.IsNullOrEmpty(root) || !File.Exists(Path.Combine(root, "Dravilio.uproject")))
        {
            throw new IOException("Select an installed Dravilio workspace first.");
        }
        string script = Path.Combine(root, "Scripts", "provider_connections.py");
        if (!File.Exists(script))
        {
            throw new IOException("This workspace needs the provider connection update before this window can open.");
        }
        string python = DevelopmentPrerequisites.Python(root, null);
        if (python == null)
        {
            throw new IOException("Python 3.11+ is required for AI connections.");
        }
        string pythonw = Path.Combine(Path.GetDirectoryName(python), "pythonw.exe");
        if (File.Exists(pythonw)) python = pythonw;
        Process.Start(new ProcessStartInfo { FileName = python, Arguments = Quote(script) + " --root " + Quote(root), WorkingDirectory = root, UseShellExecute = false });
    }

    /// <summary>
    /// Escapes one argument for the usual Windows command-line parsing rules, where backslashes
    /// only need doubling when they come before a quote. Values with no whitespace or quote are
    /// returned unchanged, and an empty string becomes "". Example: C:\My Dir\ needs quoting; the
    /// inner backslash is copied as-is and the trailing one is doubled, giving "C:\My Dir\\".
    /// </summary>
    public static string Quote(string value)
    {
        if (value == null) throw new ArgumentNullException("value");
        bool needs = value.Length == 0;
        foreach (char c in value)
            if (char.IsWhiteSpace(c) || c == '"') { needs = true; break; }
        if (!needs) return value;
        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value)
        {
            // Backslashes are held back until the next character shows whether they precede a
            // quote and must be doubled.
            if (c == '\\') backslashes++;
            else if (c == '"') { quoted.Append('\\', backslashes * 2 + 1); quoted.Append(c); backslashes = 0; }
            else { quoted.Append('\\', backslashes); backslashes = 0; quoted.Append(c); }
        }
        // Trailing backslashes are doubled so the closing quote is not read as escaped.
        quoted.Append('\\', backslashes * 2);
        return quoted.Append('"').ToString();
    }

    /// <summary>
    /// Runs a process to completion. Each stdout and stderr line is sanitized and passed to log,
    /// and the trimmed stdout is returned. A nonzero exit code is logged and then thrown as
    /// LauncherProcessException, together with the collected stderr and stdout diagnostics.
    /// </summary>
    public static string Run(string executable, string[] args, string directory, Action<string> log)
    {
        var quotedArgs = args.Select(Quote).ToList();
        var info = new ProcessStartInfo(executable, string.Join(" ", quotedArgs))
        {
            WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = true, StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Puts Python into UTF-8 mode so its output matches the UTF-8 decoding set above.
        info.EnvironmentVariables["PYTHONUTF8"] = "1";
        var output = new StringBuilder(); var stderr = new StringBuilder(); var stdout = new StringBuilder();
        using (var process = new Process { StartInfo = info })
        {
            // The handler runs on a pool thread, so the returned buffer is locked. Once it passes
            // 131072 characters it is cut to its last 65536, so a long run returns only the tail
            // of its output.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (output) { output.AppendLine(e.Data); if (output.Length > 131072) output.Remove(0, output.Length - 65536); } ProcessDiagnostic.Append(stdout, e.Data); log(ProcessDiagnostic.Sanitize(e.Data)); } };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) { ProcessDiagnostic.Append(stderr, e.Data); log(ProcessDiagnostic.Sanitize(e.Data)); } };
            // Stdin is closed at once so a child that reads input sees end-of-file instead of
            // hanging. WaitForExit has no timeout and blocks until the child ends.
            process.Start(); process.StandardInput.Close(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.WaitForExit();
            if (process.ExitCode != 0) { var failure = new LauncherProcessException(executable, args, process.ExitCode, stderr.ToString(), stdout.ToString()); log(failure.ToString()); throw failure; }
        }
        return output.ToString().Trim();
    }

    /// <summary>
    /// Takes the first 8 hex characters of the SHA-256 of the root's UTF-8 bytes. Roots that differ
    /// only in case or a trailing separator therefore produce different task names.
    /// </summary>
    public static string SyncTaskName(string root)
    {
        using (var hash = SHA256.Create()) return "DravilioDevelopmentSync-" + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(root))).Replace("-", "").ToLowerInvariant().Substring(0, 8);
    }

    public static void RemoveWorkspaceSync(string root)
    {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")); service.Connect();
        dynamic folder = service.GetFolder("\\");
        dynamic task = null;
        try { task = folder.GetTask(SyncTaskName(root)); }
        catch (System.Runtime.InteropServices.COMException caught) { if (caught.HResult != unchecked((int)0x80070002)) throw; }
        if (task != null)
        {
            dynamic definition = task.Definition;
            string owner = definition.Principal.UserId;
            using (var current = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                // UserId may be stored as an account name or a SID string, so both forms of the
                // current identity are accepted.
                if (!string.Equals(owner, current.Name, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(owner, current.User.Value, StringComparison.OrdinalIgnoreCase)) throw new IOException("Workspace sync task belongs to a different Windows user.");
            }
            if (definition.Actions.Count != 1) throw new IOException("Unexpected workspace sync task; removal stopped.");
            // The Task Scheduler actions collection is 1-based.
            dynamic action = definition.Actions.Item(1);
            string workingDirectory = action.WorkingDirectory, arguments = action.Arguments;
            string expectedScript = Path.Combine(root, "Scripts", "dev_sync.py");
            string quotedCommand = Quote(expectedScript) + " watch --root " + Quote(root);
            // Both the Quote form written by Sync and a form with every path quoted are accepted
            // as matching commands.
            string fullyQuotedCommand = "\"" + expectedScript + "\" watch --root \"" + root + "\"";
            if (!string.Equals(Path.GetFullPath(workingDirectory), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) ||
                (arguments != quotedCommand && arguments != fullyQuotedCommand)) throw new IOException("Workspace sync task ownership could not be verified.");
            // The task is disabled and its running instance stopped before deletion, so no trigger
            // can restart it partway through.
            task.Enabled = false; task.Stop(0); folder.DeleteTask(SyncTaskName(root), 0);
        }
        string lockFile = Path.Combine(root, "Saved", "DevelopmentSync", "client.lock");
        if (File.Exists(lockFile))
        {
            bool released = false;
            for (int attempt = 0; attempt < 50; attempt++)
            {
                // An open with FileShare.None succeeds only once no other process holds the lock.
                // There are 50 tries 100 ms apart, about five seconds in total.
                try { using (File.Open(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } released = true; break; }
                catch (IOException) { System.Threading.Thread.Sleep(100); }
            }
            if (!released) throw new IOException("A workspace sync process is still running. Close it normally, then retry uninstall.");
        }
    }

    /// <summary>
    /// The inline Python first calls the status and chat endpoints with the client token. If that
    /// check fails, Run throws before any task is registered.
    /// </summary>
    private static void Sync(string root, string python, Action<string> log)
    {
        string scripts = Path.Combine(root, "Scripts");
        Run(python, new[] { "-c", "import sys; from pathlib import Path; sys.path.insert(0,sys.argv[1]); from dev_sync import SyncClient, api; client=SyncClient(Path(sys.argv[2])); api('/api/v1/status',client.token); api('/api/v1/chat',client.token); print('Authenticated sync and chat checks passed.')", scripts, root }, root, log);
        string pyw = Path.Combine(Path.GetDirectoryName(python), "pythonw.exe");
        if (File.Exists(pyw)) python = pyw;
        string name = SyncTaskName(root);
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")); service.Connect();
        dynamic folder = service.GetFolder("\\"); dynamic taskDef = service.NewTask(0);
        taskDef.RegistrationInfo.Description = "Dravilio developer chat and hourly verified update checks. Starts at sign-in; recovers every five minutes.";
        taskDef.Principal.UserId = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        // Runs with the user's interactive token (logon type 3) at least privilege (run level 0),
        // so no password is stored.
        taskDef.Principal.LogonType = 3; taskDef.Principal.RunLevel = 0;
        taskDef.Settings.Enabled = true; taskDef.Settings.StartWhenAvailable = true;
        // MultipleInstances 2 ignores new starts while an instance runs, so the repeating trigger
        // cannot stack watchers. ExecutionTimeLimit PT0S removes the time limit.
        taskDef.Settings.MultipleInstances = 2; taskDef.Settings.DisallowStartIfOnBatteries = false;
        taskDef.Settings.StopIfGoingOnBatteries = false; taskDef.Settings.ExecutionTimeLimit = "PT0S";
        taskDef.Settings.RestartCount = 3; taskDef.Settings.RestartInterval = "PT1M";
        dynamic trigger = taskDef.Triggers.Create(9); trigger.UserId = System.Security.Principal.WindowsIdentity.GetCurrent().Name; trigger.Enabled = true;
        // Starts five minutes from now in local time and repeats every five minutes. Together with
        // the logon trigger at creation type 9, this relaunches the watcher if it has exited.
        dynamic timeTrigger = taskDef.Triggers.Create(1); timeTrigger.StartBoundary = DateTime.Now.AddMinutes(5).ToString("s"); timeTrigger.Repetition.Interval = "PT5M"; timeTrigger.Enabled = true;
        dynamic action = taskDef.Actions.Create(0); action.Path = python; action.WorkingDirectory = root; action.Arguments = Quote(Path.Combine(scripts, "dev_sync.py")) + " watch --root " + Quote(root);
        // Flag 6 creates the task or updates an existing one of the same name, so calling Sync
        // again replaces the definition.
        dynamic registered = folder.RegisterTaskDefinition(name, taskDef, 6, System.Security.Principal.WindowsIdentity.GetCurrent().Name, null, 3, null);
        // Starts the watcher now instead of waiting for the next sign-in or trigger.
        registered.Run(null);
        log("Sync is registered for this Windows user: status every 20 seconds; release checks hourly.");
    }

    /// <summary>
    /// Play and sync use the controller interpreter, while other actions use the general Python
    /// lookup. An unknown action can still run sync before it is rejected further down.
    /// </summary>
    public static void Execute(string action, string root, Action<string> log)
    {
        if (!File.Exists(Path.Combine(root, "Dravilio.uproject"))) throw new IOException("Choose a valid Dravilio workspace.");
        string python = action == "play" || action == "sync"
            ? DevelopmentPrerequisites.ControllerPython(root, log, false)
            : DevelopmentPrerequisites.Python(root, null);
        if (python == null) throw new IOException("Python 3.11+ is missing. Use Finish setup to install development tools.");
        if (!File.Exists(python)) throw new IOException("Python installation could not be located.");
        // If a local DevelopmentSync config exists, sync is also re-registered on build and play.
        // Failures there are only logged, because the bare catch rethrows only for the sync
        // action.
        bool explicitOwner = File.Exists(Path.Combine(root, "Config", "DevelopmentSync.local.json"));
        if (action == "sync" || explicitOwner)
        {
            try { Sync(root, python, log); }
            catch { if (action == "sync") throw; log("Sync needs attention. Use Connect sync & chat; local development can continue."); }
        }
        if (action == "sync") return;
        if (action != "build" && action != "play") throw new ArgumentException("Unknown launcher action.");
        // WindowsSetup.py is found beside the launcher executable, not in the workspace.
        Run(python, new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsSetup.py"), action, "--root", root }, root, log);
    }
}
