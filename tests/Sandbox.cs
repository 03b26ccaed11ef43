/*
 * Gives each test class a throwaway environment: a unique temporary folder, app data redirected
 * inside it, and helpers that build fake workspaces and engine installs there. The constructor
 * sets the redirection and Dispose undoes it. Tests run one at a time because they change
 * process-wide environment variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own LocalApplicationData (XDG_DATA_HOME under Mono) and temporary folder.
public abstract class Sandbox : IDisposable
{
    /// <summary>
    /// Guid format "N" gives 32 hex digits with no hyphens, so each instance gets its own folder.
    /// </summary>
    protected readonly string Temp = Path.Combine(Path.GetTempPath(), "sydalio-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor changes anything, so Dispose can restore both. PATH is never
    /// changed here, but tests may replace it.
    /// </summary>
    readonly string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), path = Environment.GetEnvironmentVariable("PATH");
    protected Sandbox()
    {
        Directory.CreateDirectory(Temp);
        // Anything the code under test writes to app data lands under Temp, so Dispose deletes it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
        // Setting it to null removes the variable for this process.
        Environment.SetEnvironmentVariable("DRAVILIO_UE_ROOT", null);
    }
    protected string AppData { get { return Path.Combine(Temp, "data", "Dravilio"); } }
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("PATH", path);
        // Only IOException is swallowed, so a folder that cannot be deleted does not fail the
        // test; other exceptions still propagate.
        try { Directory.Delete(Temp, true); } catch (IOException) { }
    }
    protected static string Repository(params string[] parts)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
        return Path.Combine(folder, Path.Combine(parts));
    }
    protected string Workspace()
    {
        string root = Path.Combine(Temp, "Dravilio");
        Directory.CreateDirectory(Path.Combine(root, "Config"));
        File.WriteAllText(Path.Combine(root, "Dravilio.uproject"), "{}");
        // Writes an empty JSON project file and an engine version of 5.7.4.
        File.WriteAllText(Path.Combine(root, "Config", "engine-version.json"), "{\"major\": 5, \"minor\": 7, \"patch\": 4}");
        return root;
    }
    protected static string Engine(string folder, string version = "5.7.4")
    {
        Directory.CreateDirectory(Path.Combine(folder, "Engine", "Binaries", "Win64"));
        Directory.CreateDirectory(Path.Combine(folder, "Engine", "Build"));
        File.WriteAllText(Path.Combine(folder, "Engine", "Binaries", "Win64", "UnrealEditor.exe"), "editor");
        // Expects three dot-separated parts, e.g. "5.7.4" writes MajorVersion 5, MinorVersion 7,
        // PatchVersion 4. Fewer parts throw IndexOutOfRangeException, and the parts go into the
        // JSON unchecked.
        string[] parts = version.Split('.');
        File.WriteAllText(Path.Combine(folder, "Engine", "Build", "Build.version"), "{\"MajorVersion\": " + parts[0] + ", \"MinorVersion\": " + parts[1] + ", \"PatchVersion\": " + parts[2] + "}");
        return folder;
    }
    // The real interpreter behind python3 on PATH, so that a test's PATH can hold just it.
    protected static string RealPython()
    {
        var info = new ProcessStartInfo("python3", "-c \"import sys; print(sys.executable)\"") { UseShellExecute = false, RedirectStandardOutput = true };
        // ReadToEnd returns once python3 closes its output, and Trim drops the trailing newline.
        using (var process = Process.Start(info)) return process.StandardOutput.ReadToEnd().Trim();
    }
}
