/*
 * Pins down the rules the launcher's jobs rest on by calling them directly with small crafted
 * inputs in the sandbox's Temp folder. Several tests walk a sequence of calls and assert the exact
 * states after each one, so the order of calls is part of what they check. Others feed lists of
 * bad inputs that must each be refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

// The rules and error paths that the jobs rest on.
public class RulesTests : Sandbox
{
    const long GiB = 1024L * 1024 * 1024;

    [Fact]
    public async Task SetupStepsRunInOrderStopOnCancelAndFinalCheckRefusesIncompleteWorkspaces()
    {
        var events = new List<string>();
        var cancel = new CancellationTokenSource();
        // Step 2 cancels the token while it runs; the expected events show Run reporting each
        // start and completion and stopping right after step 2 starts.
        Func<Task>[] steps = DevelopmentInstall.Steps.Select((name, i) => (Func<Task>)(() => { if (i == 2) cancel.Cancel(); return Task.FromResult(0); })).ToArray();
        await Assert.ThrowsAsync<OperationCanceledException>(() => DevelopmentInstall.Run(steps, (i, done) => events.Add(i + (done ? " completed" : " started")), cancel.Token));
        Assert.Equal(new[] { "0 started", "0 completed", "1 started", "1 completed", "2 started" }, events);
        // A step list one shorter than DevelopmentInstall.Steps is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => DevelopmentInstall.Run(steps.Skip(1).ToArray(), delegate { }, CancellationToken.None));
        string root = Workspace(), engine = Engine(Path.Combine(Temp, "UE"));
        File.WriteAllText(Path.Combine(root, "Config", "DevelopmentSync.local.json"), "{}");
        // A workspace and an engine alone fail final verification; once the workspace's engine
        // version is set to 5.6.1, the failure names an older release instead.
        Assert.Contains("Final development setup verification failed", Assert.Throws<IOException>(() => DevelopmentInstall.Complete(root, engine)).Message);
        File.WriteAllText(Path.Combine(root, "Config", "engine-version.json"), "{\"major\": 5, \"minor\": 6, \"patch\": 1}");
        Assert.Contains("older development release", Assert.Throws<IOException>(() => DevelopmentInstall.Complete(root, engine)).Message);
        // c:\ and C:\ count as one drive, so C:\ collects 1 + 4 bytes plus both the 40 GiB and the
        // 20 GiB allowances, while D:\ keeps just its 2 bytes.
        Dictionary<string, long> plan = DevelopmentInstall.SpacePlan(@"C:\", 1, @"D:\", 2, @"c:\", 4, @"C:\");
        Assert.Equal(1 + 40 * GiB + 4 + 20 * GiB, plan[@"C:\"]);
        Assert.Equal(2, plan[@"D:\"]);
    }

    [Fact]
    public void ChecklistsFollowDownloadsPausesFailuresAndTools()
    {
        var checklist = new InstallationChecklist();
        checklist.Step(0, false);
        checklist.Transfer(0, "Downloading");
        // A download in progress leaves its install row Waiting, and Interrupted(true) then marks
        // both rows Paused.
        Assert.Equal(new[] { "Downloading", "Waiting" }, new[] { checklist.Downloads[0], checklist.Installed[0] });
        checklist.Interrupted(true);
        Assert.Equal(new[] { "Paused", "Paused" }, new[] { checklist.Downloads[0], checklist.Installed[0] });
        checklist.Step(0, false);
        checklist.Transfer(0, "Verifying");
        checklist.Interrupted(false);
        // Interrupted(false) during verification asks for a retry and marks the install row as
        // needing attention.
        Assert.Equal(new[] { "Retry needed", "Needs attention" }, new[] { checklist.Downloads[0], checklist.Installed[0] });
        checklist.Step(1, false);
        checklist.DownloadVerified(1);
        checklist.Transfer(1, "Verifying");
        checklist.Transfer(0, "Installing");
        checklist.Step(1, true);
        // After DownloadVerified, a later Verifying transfer does not undo ✓ Verified, Step(1,
        // true) completes row 1, and Transfer(0, Installing) leaves row 0 as Needs attention.
        Assert.Equal(new[] { "✓ Verified", "✓ Complete", "Needs attention" }, new[] { checklist.Downloads[1], checklist.Installed[1], checklist.Installed[0] });
        var tools = new ToolChecklist();
        tools.Set(0, "Installing");
        Assert.Equal(0, tools.Active);
        tools.Set(0, "✓ Ready");
        tools.Set(1, "Verifying");
        tools.Interrupted();
        Assert.Equal(new[] { "✓ Ready", "Needs attention", "Pending" }, tools.States.Take(3));
        // Interrupted marks the tool being verified as needing attention, leaves the ready and
        // untouched rows alone and sets Active to -1.
        Assert.Equal(-1, tools.Active);
    }

    [Fact]
    public void ObservationPublishesToolStatesAndOnlyAllowedBuildLines()
    {
        var observation = new LauncherObservation(Temp);
        var tools = new ToolChecklist();
        tools.Set(0, "✓ Ready");
        observation.BuildOutput("DRAVILIO_BUILD_PHASE: Cooking Win64");
        observation.BuildOutput("DRAVILIO_BUILD_PHASE: token=<secret>");
        observation.BuildOutput("Compiling C:/private/path");
        observation.Publish("running", 4, tools, 3, 1);
        var status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Temp, "setup-status.json")));
        // Of the three lines, only the phase line without a token is published; the line carrying
        // token= and the compiler line are dropped.
        Assert.Equal("DRAVILIO_BUILD_PHASE: Cooking Win64", status["build_activity"]);
        // Publish was given 4 and the file holds 5; JavaScriptSerializer reads numbers as int and
        // arrays as ArrayList, which the cast below relies on.
        Assert.Equal(5, status["phase_index"]);
        var first = (Dictionary<string, object>)((System.Collections.ArrayList)status["tasks"])[0];
        Assert.Equal("✓ Ready", first["state"]);
    }

    [Fact]
    public void FailedCommandsAreRedactedAndArgumentsRoundTrip()
    {
        string python = DevelopmentPrerequisites.Python(Temp, null);
        var log = new List<string>();
        // The child prints a token and credentials inside a URL, writes an authorization header to
        // stderr and exits 3; none of these, nor the script text, may appear in the exception or
        // the log.
        string[] args = { "-c", "import sys; print('token=abc123 https://user:pw@host.example/x?sig=1'); sys.stderr.write('Authorization: Bearer xyz\\n'); sys.exit(3)", "--password", "hunter2" };
        var failure = Assert.Throws<LauncherProcessException>(() => LauncherActions.Run(python, args, Temp, log.Add));
        Assert.Equal(3, failure.ExitCode);
        string all = failure.ToString() + string.Join("\n", log);
        foreach (string secret in new[] { "abc123", "user:pw", "sig=1", "xyz", "hunter2", "sys.exit" }) Assert.DoesNotContain(secret, all);
        Assert.Contains("[redacted]", failure.CommandLine);
        // These are the hard cases of Windows command-line quoting: embedded spaces, embedded
        // quotes, a backslash before the closing quote and an empty argument, each of which must
        // reach sys.argv unchanged.
        string[] values = { "two words", "say \"hi\"", @"C:\trailing slash\", "" };
        string echoed = LauncherActions.Run(python, new[] { "-c", "import sys, json; print(json.dumps(sys.argv[1:]))" }.Concat(values).ToArray(), Temp, log.Add);
        Assert.Equal(values, new JavaScriptSerializer().Deserialize<string[]>(echoed));
    }

    [Fact]
    public void ArchivePathsStayInsideAndCacheGrowthCountsReusableParts()
    {
        // SafePath refuses every name in this list: parent steps, rooted paths, backslashes,
        // drive-relative names, reserved device names even with an extension, segments ending in a
        // dot or a space, and the empty name.
        foreach (string name in new[] { "../x", "a/../../x", "/etc/passwd", @"a\b", "C:x", "CON", "aux.txt", "a/b. ", "" })
            Assert.Throws<IOException>(() => LauncherCore.SafePath(Temp, name));
        Assert.Equal(Path.Combine(Temp, "a", "b.txt"), LauncherCore.SafePath(Temp, "a/b.txt"));
        var core = new LauncherCore(Temp, Path.Combine(Temp, "installation.json"), delegate { });
        var release = new ReleaseFile { sha256 = new string('a', 64), bytes = 1000 };
        string file = Path.Combine(Temp, release.sha256 + ".zip");
        File.WriteAllBytes(file + ".part0", new byte[100]);
        File.WriteAllBytes(file + ".part1", new byte[300]);
        File.WriteAllBytes(file + ".assembling", new byte[50]);
        // The expected 1600 is 2000, twice the 1000-byte release, less 100, 250 and 50 for the
        // parts and the assembling file on disk; a complete zip brings the growth to 0.
        Assert.Equal(2000 - 100 - 250 - 50, core.CacheGrowth(release));
        File.WriteAllBytes(file, new byte[1000]);
        Assert.Equal(0, core.CacheGrowth(release));
    }

    [Fact]
    public void EnrollmentCredentialsObservationAndInstallerRules()
    {
        var credentials = new EnrollmentCredentials { team_name = "sampleteam", auth_client_id = "0123456789abcdef.access", auth_client_secret = new string('s', 40), expires_utc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 };
        string xml = credentials.ToXml();
        Assert.Contains("<key>auth_client_secret</key>", xml);
        Assert.False(EnrollmentCredentials.IsUnconfiguredDravilioXml(xml));
        Assert.True(EnrollmentCredentials.IsUnconfiguredDravilioXml("<dict><key>organization</key><string>sampleteam</string><key>onboarding</key><false/></dict>"));
        Assert.False(EnrollmentCredentials.IsUnconfiguredDravilioXml("<dict><key>organization</key><string>otherteam</string></dict>"));
        // An entity declared in a DOCTYPE is not expanded into the team name, so that document
        // does not count as this team's unconfigured file.
        Assert.False(EnrollmentCredentials.IsUnconfiguredDravilioXml("<!DOCTYPE dict [<!ENTITY x \"sampleteam\">]><dict><key>organization</key><string>&x;</string></dict>"));
        credentials.expires_utc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60;
        // Credentials that expire 60 seconds ahead fail Validate, and renaming the team to
        // otherteam makes ToXml throw.
        Assert.Throws<IOException>(() => credentials.Validate());
        credentials.expires_utc += 3600;
        credentials.team_name = "otherteam";
        Assert.Throws<IOException>(() => credentials.ToXml());
        EnrollmentObservation observed = EnrollmentObservation.Parse("Organization: sampleteam", 0, "Status update: Connected", 0, false);
        Assert.True(observed.ExpectedTeamConfirmed && observed.ClientConnected);
        Assert.Contains("Expected team registration: confirmed. Cloudflare client: Connected.", observed.Summary());
        // Registration output with an extra Team line, together with a status exit of 1, does not
        // confirm the team.
        Assert.False(EnrollmentObservation.Parse("Organization: sampleteam\nTeam: sampleteam", 0, "Connected", 1, false).ExpectedTeamConfirmed);
        Assert.StartsWith("Private server reached", EnrollmentObservation.Parse("", -1, "", -1, true).Summary());
        Assert.Equal("/i \"C:\\setup.msi\" /passive /norestart", EnrollmentLifecycle.InstallerArguments(@"C:\setup.msi", true, null));
        Assert.EndsWith(" ORGANIZATION=\"sampleteam\"", EnrollmentLifecycle.InstallerArguments(@"C:\setup.msi", false, "sampleteam"));
        Assert.Throws<ArgumentException>(() => EnrollmentLifecycle.InstallerArguments("a\"b.msi", true, null));
        // A path containing a quote and a team name such as Bad Team are refused rather than
        // placed in the installer arguments.
        Assert.Throws<ArgumentException>(() => EnrollmentLifecycle.InstallerArguments("a.msi", false, "Bad Team"));
        EnrollmentLifecycle.RequireReviewedInstaller(EnrollmentLifecycle.ReviewedMsiSha256, EnrollmentLifecycle.ReviewedMsiBytes);
        // Only the reviewed SHA-256 and size pass; any other hash throws.
        Assert.Throws<IOException>(() => EnrollmentLifecycle.RequireReviewedInstaller(new string('0', 64), EnrollmentLifecycle.ReviewedMsiBytes));
    }

    [Fact]
    public void EngineIsFoundOnlyAtTheRequiredVersion()
    {
        string engine = Engine(Path.Combine(Temp, "UE_5.7.4")), older = Engine(Path.Combine(Temp, "UE_5.7.3"), "5.7.3");
        Assert.True(UnrealInstallation.IsCompatible(engine));
        Assert.False(UnrealInstallation.IsCompatible(older));
        Assert.Null(UnrealInstallation.Find(null));
        Assert.Throws<IOException>(() => UnrealInstallation.Remember(older));
        Assert.Null(UnrealInstallation.Find(null));
        UnrealInstallation.Remember(engine);
        Assert.Equal(engine, UnrealInstallation.Find(null));
        File.Delete(Path.Combine(engine, "Engine", "Binaries", "Win64", "UnrealEditor.exe"));
        // Find rechecks the remembered folder, so removing UnrealEditor.exe makes it return null
        // again.
        Assert.Null(UnrealInstallation.Find(null));
    }

    [Fact]
    public void OnlyAWorkspaceIsRememberedAndItsEngineVersionIsRequired()
    {
        string root = Workspace(), settings = Path.Combine(Temp, "installation.json");
        var core = new LauncherCore(Temp, settings, delegate { });
        core.SaveRoot(root);
        Assert.Equal(root, core.LoadRoot());
        core.SaveRoot(Temp);
        // Saving a folder that is not a workspace leaves LoadRoot returning null.
        Assert.Null(core.LoadRoot());
        LauncherCore.RequireWorkspaceEngine(root);
        File.Delete(Path.Combine(root, "Config", "engine-version.json"));
        // Without Config/engine-version.json, the workspace engine requirement fails.
        Assert.Throws<IOException>(() => LauncherCore.RequireWorkspaceEngine(root));
    }
}
