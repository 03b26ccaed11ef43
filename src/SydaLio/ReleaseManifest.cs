/*
 * Defines the data shapes used for releases, install progress and the workspace, together with two
 * helpers. ExtractionDiagnosticTrace keeps an ordered log of operations, each started by Begin and
 * closed by Complete or Fail. Paths, the user profile and URLs are masked out of every recorded
 * string, and nested exception details are captured. UnrealInstallation finds an engine folder of
 * the one required version. It tries a fixed order of sources and uses a stored selection that
 * Remember writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public sealed class ExtractionDiagnosticTrace
{
    private readonly string probeRoot;
    /// <summary>
    /// The most recent operation's entry. It is the same dictionary object that sits in Operations,
    /// so later status changes show up in the list.
    /// </summary>
    private Dictionary<string, object> current;
    public string Operation { get; private set; }
    public readonly List<Dictionary<string, object>> Operations = new List<Dictionary<string, object>>();
    private readonly string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public ExtractionDiagnosticTrace(string root)
    {
        probeRoot = root;
    }

    private static string ReplacePath(string text, string path, string replacement)
    {
        if (string.IsNullOrEmpty(path)) return text;
        // Both slash styles are tried, and matching ignores case. For example, C:\Probe and
        // c:/probe in text both become the replacement.
        foreach (string candidate in new[] { path, path.Replace('\\', '/'), path.Replace('/', '\\') })
            text = Regex.Replace(text, Regex.Escape(candidate), m => replacement, RegexOptions.IgnoreCase);
        return text;
    }

    public string Sanitize(string text)
    {
        if (text == null) return null;
        // The probe root is masked before the profile. When the probe lives under the profile,
        // masking the profile first would stop the probe prefix from ever matching.
        text = ReplacePath(text, probeRoot, "{probe}");
        text = ReplacePath(text, profile, "{user-profile}");
        return Regex.Replace(text, @"https?://[^\s""'<>]+", "{redacted-url}", RegexOptions.IgnoreCase);
    }

    public Dictionary<string, object> ExceptionDetails(Exception error, int depth = 0)
    {
        Dictionary<string, object> value = new Dictionary<string, object>
        {
            { "type", error.GetType().FullName },
            { "hresult", error.HResult },
            { "hresult_hex", "0x" + ((uint)error.HResult).ToString("X8") },
            { "message", Sanitize(error.Message) },
            { "stack_trace", Sanitize(error.StackTrace) }
        };
        // The depth check stops at 8, so the top exception plus at most eight inner ones are
        // recorded, nine levels in all.
        if (error.InnerException != null && depth < 8) value["inner_exception"] = ExceptionDetails(error.InnerException, depth + 1);
        return value;
    }

    public void Begin(string operation, params string[] paths)
    {
        // Closes any operation still marked started before a new one begins, so starting a new
        // operation implies the previous one succeeded.
        Complete();
        Operation = operation;
        List<Dictionary<string, object>> safePaths = new List<Dictionary<string, object>>();
        foreach (string path in paths)
        {
            if (path == null) continue;
            // The character count and the extended-prefix flag come from the raw path, not the
            // masked one, so real length limits can still be diagnosed.
            safePaths.Add(new Dictionary<string, object> { { "path", Sanitize(path) }, { "characters", path.Length }, { "extended", path.StartsWith(@"\\?\", StringComparison.Ordinal) } });
        }
        current = new Dictionary<string, object> { { "operation", operation }, { "status", "started" }, { "paths", safePaths } };
        Operations.Add(current);
    }

    public void Complete()
    {
        // Only a started entry is changed, so an operation already marked failed keeps that
        // status.
        if (current != null && (string)current["status"] == "started") current["status"] = "completed";
    }

    public void Fail(Exception error)
    {
        if (current != null)
        {
            current["status"] = "failed";
            current["exception"] = ExceptionDetails(error);
        }
    }
}

public class ReleaseFile
{
    public PrivateNetworkConfig network;
    public string archive;
    public string sha256;
    public string url;
    public long bytes;
    public long source_bytes;
    public string created_utc;
}

public class ReleaseInfo
{
    public ReleaseFile workspace;
    public ReleaseFile update;
    public string engine_version;
}

public class EngineRelease : ReleaseFile
{
    public string engine_version;
    public string archive_root;
}

public class SourceFile
{
    public string path;
    public long bytes;
    public string sha256;
}

public class SourceManifest
{
    public List<SourceFile> files;
}

public class UpdateManifest
{
    public List<string> removed;
}

public class InstalledWorkspace
{
    public string root;
    public string installed_utc;
}

public class InstallProgress
{
    public string stage, detail;
    public long done, total;
    /// <summary>
    /// Defaults to -1, unlike the other counters, which default to 0.
    /// </summary>
    public int downloadedStep = -1;
    public InstallProgress(string stage, string detail, long done = 0, long total = 0)
    {
        this.stage = stage;
        this.detail = detail;
        this.done = done;
        this.total = total;
    }
}
public static class UnrealInstallation
{
    public const string RequiredVersion = "5.7.4";
    /// <summary>
    /// Stored per user under local application data. Remember writes it, and Find reads it as its
    /// second candidate.
    /// </summary>
    private static string SelectionFile
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio", "engine-path.txt");
        }
    }

    public static void Remember(string directory)
    {
        // Only a folder that passes the version check is stored, and it is saved as a full path.
        if (!IsCompatible(directory)) throw new IOException("Select the installed Unreal Engine 5.7.4 folder.");
        Directory.CreateDirectory(Path.GetDirectoryName(SelectionFile));
        File.WriteAllText(SelectionFile, Path.GetFullPath(directory));
    }

    public static void OpenEpic()
    {
        // Tries the 32-bit program files folder first and Win64 before Win32, then starts the
        // first launcher found through the shell.
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
        {
            foreach (string architecture in new[] { "Win64", "Win32" })
            {
                string launcher = Path.Combine(root, "Epic Games", "Launcher", "Portal", "Binaries", architecture, "EpicGamesLauncher.exe");
                if (File.Exists(launcher))
                {
                    Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = true });
                    return;
                }
            }
        }
        // If no launcher is installed, the shell opens the installer download instead.
        Process.Start(new ProcessStartInfo("https://launcher-public-service-prod06.ol.epicgames.com/launcher/api/installer/download/EpicGamesLauncherInstaller.msi") { UseShellExecute = true });
    }

    public static bool IsCompatible(string directory)
    {
        try
        {
            // Null or blank input returns false here, so Find can pass unchecked candidates.
            if (string.IsNullOrWhiteSpace(directory) || !File.Exists(Path.Combine(directory, "Engine", "Binaries", "Win64", "UnrealEditor.exe"))) return false;
            Dictionary<string, object> build = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(directory, "Engine", "Build", "Build.version")));
            // Build.version is JSON, and its three version numbers are joined with dots. For
            // example, 5, 7 and 4 give "5.7.4" and match. A missing key throws and yields false.
            return Convert.ToString(build["MajorVersion"]) + "." + Convert.ToString(build["MinorVersion"]) + "." + Convert.ToString(build["PatchVersion"]) == RequiredVersion;
        }
        catch { return false; }
    }
    /// <summary>
    /// Candidates are checked in order: environment variable, stored selection, the workspace's
    /// .engine-root file, the default install folder, the launcher's installation list, then
    /// registry builds. The first compatible one wins, and null is returned if none is compatible.
    /// </summary>
    public static string Find(string workspace)
    {
        List<string> candidates = new List<string>();
        candidates.Add(Environment.GetEnvironmentVariable("DRAVILIO_UE_ROOT"));
        // Each source is read independently, and a failed read only skips that source.
        try { candidates.Add(File.ReadAllText(SelectionFile).Trim()); } catch { }
        try { if (!string.IsNullOrEmpty(workspace)) candidates.Add(File.ReadAllText(Path.Combine(workspace, ".engine-root")).Trim()); } catch { }
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Epic Games", "UE_5.7"));
        try
        {
            string epic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");
            var installed = new JavaScriptSerializer().Deserialize<EpicInstallations>(File.ReadAllText(epic));
            if (installed != null && installed.InstallationList != null) foreach (var item in installed.InstallationList) if (item != null) candidates.Add(item.InstallLocation);
        }
        catch { }
        try
        {
            using (Microsoft.Win32.RegistryKey registry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Epic Games\Unreal Engine\Builds"))
                if (registry != null) foreach (string name in registry.GetValueNames()) candidates.Add(registry.GetValue(name) as string);
        }
        catch { }
        foreach (string candidate in candidates) if (IsCompatible(candidate)) return candidate;
        return null;
    }
    /// <summary>
    /// Shapes for deserializing the launcher's installation list. Only each entry's install
    /// location is read.
    /// </summary>
    public class EpicInstallations { public List<EpicInstallation> InstallationList; }
    public class EpicInstallation { public string InstallLocation; }
}
