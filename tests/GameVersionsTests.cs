/*
 * Runs game_installation.py with the interpreter from DevelopmentPrerequisites.Python, always with
 * the same config file, workspace and cancel file, and checks each action's output. Configure
 * writes a one-entry zip whose Dravilio.exe is a shell script that prints its version, so a later
 * play shows which staged build ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

// game_installation.py as GameUpdatesWindow runs it.
public class GameVersionsTests : Sandbox
{
    readonly List<string> log = new List<string>();
    readonly string root, config, cancel;
    public GameVersionsTests() { root = Workspace(); config = Path.Combine(Temp, "game-delivery.local.json"); cancel = Path.Combine(Temp, "stage.cancel"); }

    void Configure(string version, string sha256 = null)
    {
        string zip = Path.Combine(Temp, version + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            ZipArchiveEntry game = archive.CreateEntry("Dravilio.exe");
            // The upper 16 bits of a zip entry's external attributes hold the Unix mode; 0x81ED is
            // octal 100755, a regular file with rwxr-xr-x, so the extracted game can be executed.
            game.ExternalAttributes = 0x81ED << 16;
            using (var writer = new StreamWriter(game.Open())) writer.Write("#!/bin/sh\necho staged game " + version + "\n");
        }
        // A sha256 passed in wins over the computed one, which the second test uses to force a
        // mismatch.
        using (SHA256 sha = SHA256.Create()) sha256 = sha256 ?? BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "").ToLowerInvariant();
        File.WriteAllText(config, new JavaScriptSerializer().Serialize(new { version = version, archive = zip, sha256 = sha256, validation_only = false }));
    }

    string Run(string action)
    {
        string[] args = { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameDelivery", "game_installation.py"), action, "--config", config, "--workspace", root, "--cancel-file", cancel };
        // A nonzero exit throws LauncherProcessException, as the second test expects; otherwise
        // the script's output is returned.
        return LauncherActions.Run(DevelopmentPrerequisites.Python(root, null), args, AppDomain.CurrentDomain.BaseDirectory, log.Add);
    }

    [Fact]
    public void StageSelectRollBackHandOverPlayAndRestore()
    {
        Configure("1.0");
        Run("stage");
        Run("activate");
        Configure("1.1");
        Run("stage");
        Assert.Contains("already staged and verified", Run("stage"));
        Run("activate");
        Assert.Contains("Selected: 1.1; previous: 1.0", Run("inspect"));
        Run("rollback");
        Run("handover");
        Environment.SetEnvironmentVariable("DRAVILIO_UE_ROOT", Repository("stubs", "unreal", "UE_5.7.4"));
        LauncherActions.Execute("play", root, log.Add);
        // The play after handover runs the rolled-back 1.0. Restore-play then switches Play back
        // to the workspace build, while the staged 1.1 stays on disk.
        Assert.Contains("staged game 1.0", log);
        Run("restore-play");
        Assert.Contains("Next Play uses: the workspace build", Run("inspect"));
        Assert.True(Directory.Exists(Path.Combine(Temp, "GameVersions", "1.1")));
    }

    [Fact]
    public void StageStopsOnCancelAndRefusesAWrongHash()
    {
        Configure("2.0");
        File.WriteAllText(cancel, "Cancel owned game stage");
        Assert.Contains("cancelled", Assert.Throws<LauncherProcessException>(() => Run("stage")).StderrTail);
        // A cancel file that exists before staging leaves GameVersions empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Temp, "GameVersions")));
        File.Delete(cancel);
        Configure("2.1", new string('0', 64));
        Assert.Contains("does not match its SHA-256", Assert.Throws<LauncherProcessException>(() => Run("stage")).StderrTail);
        // After the failed stage, activate fails as well.
        Assert.Throws<LauncherProcessException>(() => Run("activate"));
    }
}
