/*
 * Tests ProductRemoval's plan-and-execute cycle on a sandbox workspace, engine and download cache.
 * Plan builds a RemovalPlan from a folder and any pending removal record,
 * ProductRemovalDialog.Apply copies choices into it, and Execute removes what is selected. The
 * second test covers the folders that Plan refuses.
 */
using System;
using System.IO;
using Xunit;

// Uninstall applications as RequestUninstall drives it (the window itself stops at WMI under Mono).
public class RemovalTests : Sandbox
{
    /// <summary>
    /// Fixed 64-character names for the two remembered downloads in the cache.
    /// </summary>
    const string WorkspaceHash = "1111111111111111111111111111111111111111111111111111111111111111";
    const string EngineHash = "2222222222222222222222222222222222222222222222222222222222222222";
    string Cache { get { return Path.Combine(AppData, "Downloads"); } }
    ProductRemoval Removal() { return new ProductRemoval(AppData, Path.Combine(Temp, "launcher"), Cache); }

    [Fact]
    public void RemovesTheSelectionAndItsDownloadsAndResumesAfterAnInterruption()
    {
        string root = Workspace(), engine = Engine(Path.Combine(AppData, "Engines", "UE_5.7.4"));
        ProductRemoval.RememberDownload(Cache, WorkspaceHash, "workspace");
        ProductRemoval.RememberDownload(Cache, EngineHash, "engine");
        File.WriteAllText(Path.Combine(Cache, WorkspaceHash + ".zip"), "workspace download");
        File.WriteAllText(Path.Combine(Cache, EngineHash + ".zip.part0"), "engine part");
        RemovalPlan plan = Removal().Plan(root);
        Assert.Equal(2, plan.items.Count);
        using (var dialog = new ProductRemovalDialog(plan, Removal().DownloadBytes())) dialog.Apply(plan);
        plan.removeDownloads = true;
        // The line callback throws when workspace removal starts, so Execute stops midway and
        // leaves its record for the next Plan to resume.
        Assert.Throws<IOException>(() => Removal().Execute(plan, delegate { }, line => { if (line.StartsWith("Removing workspace")) throw new IOException("interrupted"); }));
        RemovalPlan resumed = Removal().Plan(root);
        Assert.True(resumed.resumed);
        Assert.Equal(new[] { "workspace" }, resumed.selectedKinds);
        // A resumed plan keeps only the kinds still outstanding, and Select with both flags set on
        // it is refused.
        Assert.Throws<IOException>(() => ProductRemoval.Select(resumed, true, true));
        using (var dialog = new ProductRemovalDialog(resumed, 0)) dialog.Apply(resumed);
        Removal().Execute(resumed, delegate { }, delegate { });
        Assert.False(Directory.Exists(root));
        Assert.True(UnrealInstallation.IsCompatible(engine));
        Assert.False(File.Exists(Path.Combine(Cache, WorkspaceHash + ".zip")));
        // Only the workspace and its download are gone; the engine and its partial download stay,
        // and the record is deleted once the removal is done.
        Assert.True(File.Exists(Path.Combine(Cache, EngineHash + ".zip.part0")));
        Assert.False(File.Exists(Path.Combine(AppData, "Uninstall", "pending.json")));
        // Opening the lock with no sharing succeeds only if no other handle holds it, so Execute
        // must not leave the lock open.
        new FileStream(Path.Combine(Cache, "launcher.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    [Fact]
    public void RefusesForeignLinkedAndSharedFoldersAndUnknownProducts()
    {
        string root = Workspace(), plain = Path.Combine(Temp, "Plain"), link = Path.Combine(Temp, "Link");
        Directory.CreateDirectory(plain);
        Assert.Contains("not a Dravilio workspace", Assert.Throws<IOException>(() => Removal().Plan(plain)).Message);
        System.Diagnostics.Process.Start("ln", "-s " + root + " " + link).WaitForExit();
        Assert.Contains("linked folder", Assert.Throws<IOException>(() => Removal().Plan(link)).Message);
        Directory.CreateDirectory(Path.Combine(Temp, "launcher"));
        Assert.Contains("shared launcher", Assert.Throws<IOException>(() => Removal().Plan(Temp)).Message);
        Directory.CreateDirectory(Path.Combine(AppData, "Uninstall"));
        // A record naming a kind outside the known products fails planning, even for a valid
        // workspace.
        File.WriteAllText(Path.Combine(AppData, "Uninstall", "pending.json"), "{\"id\":\"" + Guid.NewGuid().ToString("N") + "\",\"items\":[{\"kind\":\"tool\",\"path\":\"" + plain + "\"}]}");
        Assert.Equal("Unknown product in removal record.", Assert.Throws<IOException>(() => Removal().Plan(root)).Message);
    }
}
