/*
 * Runs the launcher's build and play actions against the engine tree under stubs/unreal/UE_5.7.4.
 * Build fails with an engine-not-found message before DRAVILIO_UE_ROOT points there and succeeds
 * afterwards, leaving Builds/Win64/Dravilio.exe and logging the automation-test phase; play then
 * writes its game output into the same log. DevelopmentInstall.Ready stays false until a sync
 * settings file exists and Complete has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class BuildAndPlayTests : Sandbox
{
    [Fact]
    public void BuildThenPlayThenFinalVerification()
    {
        string root = Workspace(), engine = Repository("stubs", "unreal", "UE_5.7.4");
        var log = new List<string>();
        var missing = Assert.Throws<LauncherProcessException>(() => LauncherActions.Execute("build", root, log.Add));
        Assert.Contains("Unreal Engine 5.7.4 was not found.", missing.StderrTail);
        Environment.SetEnvironmentVariable("DRAVILIO_UE_ROOT", engine);
        LauncherActions.Execute("build", root, log.Add);
        Assert.True(File.Exists(Path.Combine(root, "Builds", "Win64", "Dravilio.exe")));
        Assert.Contains("DRAVILIO_BUILD_PHASE: Running automation tests", log);
        LauncherActions.Execute("play", root, log.Add);
        Assert.Contains(log, line => line.StartsWith("Dravilio stand-in game running"));
        Assert.False(DevelopmentInstall.Ready(root));
        File.WriteAllText(Path.Combine(root, "Config", "DevelopmentSync.local.json"), "{}");
        DevelopmentInstall.Complete(root, engine);
        Assert.True(DevelopmentInstall.Ready(root));
    }
}
