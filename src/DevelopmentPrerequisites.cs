/*
 * Checks for the Windows tools that development setup needs and installs any that are missing, one
 * name from ToolChecklist.Names at a time. Ensure asks Present, which probes an executable, a
 * folder or a marker file. On a miss, Ensure calls Install, which mostly runs winget with a fixed
 * package id, and then asks Present again. Python discovery is shared: Python returns the first
 * interpreter of 3.11 or newer that it finds, and ControllerPython also requires working zoneinfo
 * data. While winget runs, the newest line of its log file is polled each second and passed to
 * installerActivity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

public static class DevelopmentPrerequisites
{
    /// <summary>
    /// sys.exit(True) exits with 1, so only Python 3.11 or newer passes Probe: on 3.10, (3, 10,
    /// ...) &lt; (3, 11) is true and the exit code is 1.
    /// </summary>
    const string VersionCheck = "-c \"import sys; sys.exit(sys.version_info < (3, 11))\"";
    /// <summary>
    /// ZoneInfo('UTC') raises, and so exits nonzero, when Python finds no time zone data.
    /// </summary>
    const string ZoneCheck = "-c \"import zoneinfo; zoneinfo.ZoneInfo('UTC')\"";

    static string ProgramFiles(bool x86)
    {
        return Environment.GetFolderPath(x86 ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
    }

    // Newest first: Python313 sorts before Python312 and Python39.
    static IEnumerable<string> Installed(string parent, string pattern, string file)
    {
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) return new string[0];
        // The path joins and the File.Exists checks run lazily as the caller enumerates, so Python
        // stops looking at the first candidate that passes.
        return Directory.GetDirectories(parent, pattern).OrderByDescending(d => d.Length).ThenByDescending(d => d, StringComparer.OrdinalIgnoreCase)
            .Select(d => Path.Combine(d, file)).Where(File.Exists);
    }

    static IEnumerable<string> OnPath(params string[] names)
    {
        // Candidates follow PATH order, and each folder tries the names in the order given; blank
        // entries are skipped and an unset PATH yields nothing.
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(folder => folder.Trim().Length > 0)
            .SelectMany(folder => names.Select(name => Path.Combine(folder.Trim(), name))).Where(File.Exists);
    }

    // A query with PrivateDownloads' four-second limit; true when it exits 0.
    static bool Probe(string executable, string arguments, out string output)
    {
        int exit;
        output = PrivateDownloads.ReadClientQuery(executable, arguments, CancellationToken.None, out exit);
        return exit == 0;
    }

    static bool Probe(string executable, string arguments)
    {
        string output;
        return Probe(executable, arguments, out output);
    }

    public static string Python(string root, Action<string> log)
    {
        // Per-user installs come first, then Program Files, then PATH; the result is null when no
        // candidate passes VersionCheck.
        var candidates = Installed(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python"), "Python3*", "python.exe")
            .Concat(Installed(ProgramFiles(false), "Python3*", "python.exe")).Concat(OnPath("python.exe", "python3", "python"));
        foreach (string candidate in candidates)
        {
            if (!Probe(candidate, VersionCheck)) continue;
            if (log != null) log("Using Python: " + candidate);
            return candidate;
        }
        return null;
    }

    public static string ControllerPython(string root, Action<string> log, bool install)
    {
        string python = Python(root, log);
        if (python == null || Probe(python, ZoneCheck)) return python;
        if (!install) return null;
        // The empty delegate keeps a null log from reaching Run; a pip run that finishes but
        // leaves zoneinfo broken still gives null below.
        LauncherActions.Run(python, new[] { "-m", "pip", "install", "--user", "tzdata" }, root, log ?? delegate { });
        return Probe(python, ZoneCheck) ? python : null;
    }

    static bool Present(string tool, string root, Action<string> log)
    {
        string output;
        string git = Path.Combine(ProgramFiles(false), "Git", "cmd", "git.exe");
        switch (tool)
        {
            case "Python": return Python(root, log) != null;
            // && binds tighter than ||, so the default Git folder is tried only when git on PATH
            // fails and git.exe exists there.
            case "Git": return Probe("git", "--version") || File.Exists(git) && Probe(git, "--version");
            case "Git LFS": return Probe("git", "lfs version") || File.Exists(git) && Probe(git, "lfs version");
            case "Blender":
                return OnPath("blender.exe").Any() || Installed(Path.Combine(ProgramFiles(false), "Blender Foundation"), "Blender*", "blender.exe").Any();
            case "Visual C++ tools":
                string vswhere = Path.Combine(ProgramFiles(true), "Microsoft Visual Studio", "Installer", "vswhere.exe");
                // The tools count as present only when vswhere exits 0 and prints a non-blank
                // installation path for the newest product with the VC x86/x64 tools component.
                return File.Exists(vswhere) && Probe(vswhere, "-latest -products * -requires Microsoft.VisualStudio.Component.VC.Tools.x86.x64 -property installationPath", out output) && output.Trim().Length > 0;
            case "Windows SDK":
                string include = Path.Combine(ProgramFiles(true), "Windows Kits", "10", "Include");
                return Directory.Exists(include) && Directory.GetDirectories(include, "10.*").Length > 0;
            case ".NET Framework SDK": return Directory.Exists(Path.Combine(ProgramFiles(true), "Reference Assemblies", "Microsoft", "Framework", ".NETFramework", "v4.8"));
            // install is false here, so checking never runs pip.
            case "Python time zone data": return ControllerPython(root, log, false) != null;
            // Any other name counts as present once the default branch of Install has written the
            // marker; the marker's content is never read.
            default: return File.Exists(Path.Combine(root, "Saved", "WindowsSetup", "unreal-prerequisites.ready"));
        }
    }

    static void Install(string tool, string root, string engine, Action<string> log, Action<string> installerActivity)
    {
        switch (tool)
        {
            case "Python": Winget(tool, "Python.Python.3.11", null, root, log, installerActivity); break;
            case "Git": Winget(tool, "Git.Git", null, root, log, installerActivity); break;
            case "Git LFS": Winget(tool, "GitHub.GitLFS", null, root, log, installerActivity); break;
            case "Blender": Winget(tool, "BlenderFoundation.Blender", null, root, log, installerActivity); break;
            // --override replaces winget's own installer arguments, so this string has to carry
            // the quiet flags as well as the workload.
            case "Visual C++ tools": Winget(tool, "Microsoft.VisualStudio.2022.BuildTools", "--quiet --wait --norestart --add Microsoft.VisualStudio.Workload.VCTools --includeRecommended", root, log, installerActivity); break;
            case "Windows SDK": Winget(tool, "Microsoft.WindowsSDK.10.0.22621", null, root, log, installerActivity); break;
            case ".NET Framework SDK": Winget(tool, "Microsoft.DotNet.Framework.DeveloperPack_4", null, root, log, installerActivity); break;
            case "Python time zone data": ControllerPython(root, log, true); break;
            default:
                string setup = Path.Combine(engine ?? "", "Engine", "Extras", "Redist", "en-us", "UEPrereqSetup_x64.exe");
                // A null engine makes this a relative path. Exit code 3010, the Windows installer
                // code for success with a restart required, is accepted; any other failure
                // propagates before the marker is written.
                try { Run(tool, setup, new[] { "/quiet", "/norestart" }, root, log); }
                catch (LauncherProcessException error) when (error.ExitCode == 3010) { }
                string marker = Path.Combine(root, "Saved", "WindowsSetup", "unreal-prerequisites.ready");
                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
                break;
        }
    }

    static void Run(string tool, string executable, string[] args, string root, Action<string> log)
    {
        // A Win32Exception, as raised when an executable cannot be started, becomes an IOException
        // that names the tool and the retry step.
        try { LauncherActions.Run(executable, args, root, log); }
        catch (Win32Exception) { throw new IOException(tool + " could not be installed because " + Path.GetFileName(executable) + " is not available. Install " + tool + " manually, then choose Retry setup."); }
    }

    static void Winget(string tool, string id, string overrides, string root, Action<string> log, Action<string> installerActivity)
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio", "Diagnostics", "prerequisites");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, id + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".log");
        var args = new List<string> { "install", "--id", id, "--exact", "--silent", "--accept-package-agreements", "--accept-source-agreements", "--log", file };
        if (overrides != null) args.AddRange(new[] { "--override", overrides });
        string last = null;
        // Every second, on a thread-pool thread, the log is read with ReadWrite and Delete sharing
        // so that winget can keep writing it. A missing or locked log skips that tick, and only a
        // new last non-blank line, kept in last, is sanitized and reported. Disposing the timer
        // does not wait for a callback that is already running, so one report may still arrive
        // after Run returns.
        using (new Timer(delegate
        {
            try
            {
                string line;
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    line = reader.ReadToEnd().Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
                if (line != null && line != last) installerActivity(ProcessDiagnostic.Sanitize(last = line));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }, null, 1000, 1000))
            Run(tool, "winget", args.ToArray(), root, log);
    }

    public static void Ensure(string root, string engine, Action<string> log, Action<int, string> progress, CancellationToken cancel, Action<string> installerActivity)
    {
        // Progress indexes match ToolChecklist.Names; cancellation is checked only before each
        // tool, so a running installer is not interrupted.
        for (int i = 0; i < ToolChecklist.Names.Length; i++)
        {
            string tool = ToolChecklist.Names[i];
            cancel.ThrowIfCancellationRequested();
            progress(i, "Checking");
            if (!Present(tool, root, log))
            {
                progress(i, "Installing");
                Install(tool, root, engine, log, installerActivity);
                progress(i, "Verifying");
                // A tool that is still missing after its installer stops the loop, and the later
                // tools stay unchecked.
                if (!Present(tool, root, log))
                    throw new IOException(tool + " is still missing after its installer finished. Install " + tool + " manually, then choose Retry setup.");
            }
            progress(i, "✓ Ready");
        }
    }
}
