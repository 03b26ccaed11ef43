/*
 * Works out how many bytes each drive needs and runs the six setup steps in order, reporting
 * progress for each. After checking the workspace, the engine, the local sync config and the Win64
 * executable, it writes a receipt file. Ready is true only while both the receipt and the
 * executable exist, so InvalidateReceipt forces setup to be finished again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

public static class DevelopmentInstall {
	/// <summary>
	/// Run requires exactly one action per entry, in this order, and the progress indexes refer to
	/// these positions.
	/// </summary>
	public static readonly string[] Steps = { "Unreal Engine", "Dravilio workspace", "Development tools", "Sync and chat", "Windows build and tests", "Final verification" };
	public static Dictionary<string, long> SpacePlan(string workspaceDrive,long workspaceBytes, string engineDrive,long engineBytes, string cacheDrive,long cacheBytes, string toolsDrive) {
		var plan = new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
		// Drive names merge case-insensitively, so "C:" and "c:" add into one entry, and checked
		// makes an overflowing total throw OverflowException instead of wrapping.
		Action<string,long> add = (d,b) => { if(!plan.ContainsKey(d)) plan[d]=0; plan[d]=checked(plan[d]+b); };
		// The workspace drive gets 40 GiB of headroom on top of its own size and the tools drive a
		// fixed 20 GiB. For example, a 10 GiB workspace with tools on the same drive plans 70 GiB
		// there, plus the engine and cache bytes if they share it.
		add(workspaceDrive,workspaceBytes+40L*1024*1024*1024); add(engineDrive,engineBytes); add(cacheDrive,cacheBytes);
		add(toolsDrive,20L*1024*1024*1024); return plan;
	}
	public static async Task Run(Func<Task>[] actions, Action<int,bool> progress, CancellationToken cancel) {
		if (actions.Length != Steps.Length) throw new ArgumentException("Incomplete development setup plan.");
		// Cancellation is checked before and after each step, so a step that returns after
		// cancellation is never reported as complete.
		for (int i=0;i<actions.Length;i++) { cancel.ThrowIfCancellationRequested(); progress(i,false); await actions[i](); cancel.ThrowIfCancellationRequested(); progress(i,true); }
	}
	public static string Receipt(string root) { return Path.Combine(root,"Saved","WindowsSetup","environment-5.7.4.ready"); }
	/// <summary>
	/// A missing receipt file is not an error, and a missing folder is swallowed here.
	/// </summary>
	public static void InvalidateReceipt(string root) { try { File.Delete(Receipt(root)); } catch (DirectoryNotFoundException) { } }
	public static bool Ready(string root) { return !string.IsNullOrEmpty(root) && File.Exists(Receipt(root)) && File.Exists(Path.Combine(root,"Builds","Win64","Dravilio.exe")); }
	public static void Complete(string root,string engine) {
		LauncherCore.RequireWorkspaceEngine(root);
		if (!UnrealInstallation.IsCompatible(engine) || !File.Exists(Path.Combine(root,"Builds","Win64","Dravilio.exe")) || !File.Exists(Path.Combine(root,"Config","DevelopmentSync.local.json")))
			throw new IOException("Final development setup verification failed. Use Finish setup to retry.");
		// The receipt is written only after every check above passes, because writing it is what
		// makes Ready return true.
		string r=Receipt(root); Directory.CreateDirectory(Path.GetDirectoryName(r));
		File.WriteAllText(r,"Engine and workspace verified; development tools and sync registration completed. Windows package verified from a matching prepared release or completed local build and automation. Gameplay/visual review remains pending.\n"+
			DateTime.UtcNow.ToString("o"));
	}
}
