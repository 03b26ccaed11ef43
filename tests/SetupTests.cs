/*
 * Runs the setup diagnostics and the prerequisite checks inside the sandbox. It checks both their
 * return values and the JSON reports they leave under AppData/Diagnostics. JavaScriptSerializer
 * turns JSON objects into dictionaries, booleans into bool and arrays into ArrayList, hence the
 * casts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class SetupTests : Sandbox
{
    [Fact]
    public void PathProbeExtractsPromotesAndReports()
    {
        Assert.True(LauncherCore.DiagnoseExtractionPaths());
        var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(AppData, "Diagnostics", "path-probe.json")));
        Assert.True((bool)report["passed"] && (bool)report["promoted_content_verified"]);
        Assert.NotEmpty((System.Collections.ArrayList)report["operations"]);
    }

    [Fact]
    public void PermissionProbeWritesEachFolderAndItsReport()
    {
        Assert.True(PrerequisiteSession.Diagnose());
        var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(AppData, "Diagnostics", "permission-probe.json")));
        Assert.True((bool)report["passed"]);
        // The permission report must list exactly 16 checks.
        Assert.Equal(16, ((System.Collections.ArrayList)report["checks"]).Count);
        Assert.True(Directory.Exists(Path.Combine(AppData, "Engines")) && Directory.Exists(Path.Combine(AppData, "Downloads")));
    }

    [Fact]
    public void PrerequisitesFindPythonAndStopAtTheFirstMissingTool()
    {
        string bin = Path.Combine(Temp, "bin");
        Directory.CreateDirectory(bin);
        // RealPython must run before PATH is replaced, because it starts python3 through PATH.
        System.Diagnostics.Process.Start("ln", "-s " + RealPython() + " " + Path.Combine(bin, "python3")).WaitForExit();
        // After this, PATH holds only the python3 symlink, so every other tool is absent.
        Environment.SetEnvironmentVariable("PATH", bin);
        // The expected result is the symlink's own path, not the interpreter it points to.
        Assert.Equal(Path.Combine(bin, "python3"), DevelopmentPrerequisites.Python(Temp, null));
        var log = new List<string>();
        Assert.Equal(Path.Combine(bin, "python3"), DevelopmentPrerequisites.ControllerPython(Temp, log.Add, false));
        Assert.Contains("Using Python: " + Path.Combine(bin, "python3"), log);
        var steps = new List<string>();
        // The progress callback gets a step index and a state text. Those reports are collected as
        // "index state" strings.
        var error = Assert.Throws<IOException>(() => DevelopmentPrerequisites.Ensure(Temp, null, log.Add, (i, state) => steps.Add(i + " " + state), CancellationToken.None, log.Add));
        // Step 0 finishes ready, and step 1 stops at "Installing" before the IOException.
        Assert.Equal(new[] { "0 Checking", "0 ✓ Ready", "1 Checking", "1 Installing" }, steps);
        Assert.Contains("Git could not be installed", error.Message);
    }
}
