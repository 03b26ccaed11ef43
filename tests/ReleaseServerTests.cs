/*
 * Exercises LauncherCore, DravilioTransfer and PrivateDownloads against the release servers
 * running beside the tests, using the password from DRAVILIO_STUB_PASSWORD or a default. Each
 * Core() call builds a fresh LauncherCore over the same AppData download cache and Temp
 * installation.json. It records every progress detail in details under a lock, so concurrent
 * reports cannot corrupt the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Against the stand-in servers that test.sh starts (stubs/devportal).
public class ReleaseServerTests : Sandbox
{
    static readonly string Password = Environment.GetEnvironmentVariable("DRAVILIO_STUB_PASSWORD") ?? "dravilio-dev";
    readonly List<string> details = new List<string>();
    LauncherCore Core() { return new LauncherCore(Path.Combine(AppData, "Downloads"), Path.Combine(Temp, "installation.json"), p => { lock (details) details.Add(p.detail); }); }

    [Fact]
    public void SizeNoticeAddsUpTheServedArchives()
    {
        var size = DevelopmentDownloadSize.Fetch();
        ReleaseInfo release = Core().GetRelease(Password, CancellationToken.None);
        // The workspace figure is the workspace archive plus the update archive; the engine figure
        // is the size of the engine release.
        Assert.Equal(Core().GetEngineRelease(Password, CancellationToken.None).bytes, size.engine_bytes);
        Assert.Equal(release.workspace.bytes + release.update.bytes, size.workspace_bytes);
        Assert.Contains(DevelopmentDownloadSize.Gigabytes(size.engine_bytes + size.workspace_bytes), size.Message);
    }

    [Fact]
    public async Task EngineInstallsFromThePrivateServerThroughItsPinnedCertificate()
    {
        string target = Path.Combine(Temp, "Engines", "UE_5.7.4");
        Assert.Equal(target, await Core().InstallEngine(target, Password, CancellationToken.None));
        // Find(null) locates the engine right after InstallEngine, so installing also registers
        // it.
        Assert.Equal(target, UnrealInstallation.Find(null));
        Assert.Contains(details, d => d.StartsWith("Private server · UnrealEngine-5.7.4-Windows.zip"));
    }

    [Fact]
    public async Task WorkspaceInstallsVerifiedThenAssetRepairIsRefused()
    {
        string script = Path.Combine(Temp, "Launcher.ps1");
        File.WriteAllText(script, "old download\n");
        // exec -a starts tail under the name powershell.exe with the script among its arguments,
        // so CheckLegacyDownloader sees an old download running and refuses. Reading the first
        // line waits until tail is running.
        using (Process old = Process.Start(new ProcessStartInfo("bash", "-c \"exec -a powershell.exe tail -f '" + script + "'\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            old.StandardOutput.ReadLine();
            Assert.StartsWith("Close the old Dravilio PowerShell download window first.", Assert.Throws<IOException>(() => LauncherCore.CheckLegacyDownloader(Temp)).Message);
            old.Kill();
            old.WaitForExit();
        }
        // Once that process is killed, the check passes.
        LauncherCore.CheckLegacyDownloader(Temp);
        LauncherCore core = Core();
        core.UseVpsOnly = true;
        string root = await core.Install(Path.Combine(Temp, "Dev", "Dravilio"), Password, CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(root, "Config", "engine-version.json")));
        Assert.False(File.Exists(Path.Combine(root, "Config", "Retired.ini")));
        Assert.Equal(root, core.LoadRoot());
        // The release served here lacks the asset repair, so PrepareAssetSupport is refused; a
        // wrong password gets its own message.
        var error = await Assert.ThrowsAsync<IOException>(() => core.PrepareAssetSupport(root, Password, CancellationToken.None));
        Assert.Contains("does not contain the required asset repair", error.Message);
        Assert.Equal("That developer password is incorrect.", Assert.Throws<IOException>(() => core.GetRelease("wrong", CancellationToken.None)).Message);
    }

    [Fact]
    public async Task WithoutPrivateSourceBackupIsAskedAndDecliningKeepsTheParts()
    {
        EngineRelease release = Core().GetEngineRelease(Password, CancellationToken.None);
        string file = Path.Combine(Temp, "engine.zip");
        var sources = new List<string>();
        // Each start(approve) downloads the engine in 4 parts against the server's certificate
        // hash, answers the backup prompt with approve and collects each source label.
        Func<bool, Task> start = approve => DravilioTransfer.StartSelected(false, () => null, release.url, release.network.certificate_sha256,
            file, release.bytes, 4, CancellationToken.None, token => Task.FromResult(approve), sources.Add);
        await start(true);
        File.Delete(file + ".part3");
        DateTime kept = File.GetLastWriteTimeUtc(file + ".part0");
        // The declined run repeats the private-server check and the approval wait, then throws
        // without touching the parts already on disk.
        await Assert.ThrowsAsync<OperationCanceledException>(() => start(false));
        Assert.Equal(new[] { "Checking private server", "Waiting for VPS approval", "VPS · Downloads may take a long time", "Checking private server", "Waiting for VPS approval" }, sources);
        Assert.True(File.Exists(file + ".part0") && !File.Exists(file + ".part3"));
        await start(true);
        // The next approved run leaves part0's write time unchanged, so finished parts are reused
        // rather than fetched again; Finish is given the release's size, part count and SHA-256.
        Assert.Equal(kept, File.GetLastWriteTimeUtc(file + ".part0"));
        DravilioTransfer.Finish(file, release.bytes, 4, release.sha256);
    }

    [Fact]
    public void PrivateConnectionCheckReachesTheServer()
    {
        PrivateNetworkConfig network = Core().GetNetworkConfig(Password, CancellationToken.None);
        Assert.True(PrivateDownloads.CheckConnection(network, CancellationToken.None));
        Assert.StartsWith("Private server reached and certificate verified.", PrivateDownloads.ObserveConnection(network, CancellationToken.None).Summary());
    }

    [Fact]
    public void SyncEnrollsThenStopsAtWindowsOnlyStepsAndBuildCarriesOn()
    {
        string root = Workspace();
        Assert.Equal("That developer password is incorrect.", Assert.Throws<IOException>(() => Core().Enroll(root, "wrong", CancellationToken.None)).Message);
        // The right password gets past the password check and then hits NotImplementedException,
        // which is where enrollment stops in this environment.
        Assert.Throws<NotImplementedException>(() => Core().Enroll(root, Password, CancellationToken.None));
        var log = new List<string>();
        Assert.Throws<LauncherProcessException>(() => LauncherActions.Execute("sync", root, log.Add));
        File.WriteAllText(Path.Combine(root, "Config", "DevelopmentSync.local.json"), "{}");
        Environment.SetEnvironmentVariable("DRAVILIO_UE_ROOT", Repository("stubs", "unreal", "UE_5.7.4"));
        LauncherActions.Execute("build", root, log.Add);
        // With a sync settings file in place and the engine set, build still runs and logs that
        // sync needs attention.
        Assert.Contains("Sync needs attention. Use Connect sync & chat; local development can continue.", log);
    }
}
