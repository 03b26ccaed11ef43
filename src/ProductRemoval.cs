/*
 * Builds, validates and carries out the removal of a workspace folder and the launcher-managed
 * engine folder, optionally together with their cached downloads. Plan either resumes a saved
 * journal or starts a fresh plan with a new id, and Select narrows that plan to the chosen kinds.
 * Execute takes an exclusive lock and stamps each target with a marker holding the plan id. It
 * then saves the journal, deletes the folders and the matching downloads, and deletes the journal
 * last. If it is interrupted, the journal remains, and a later Plan resumes it, trusting only
 * folders whose marker matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// kind must be "workspace" or "engine", because validation rejects any other value.
/// </summary>
public sealed class RemovalItem { public string kind, path; }
public sealed class RemovalPlan {
	/// <summary>
	/// id is a Guid in "N" form, meaning 32 hex digits, and items holds at most one entry of each
	/// kind.
	/// </summary>
	public string id; public bool removeDownloads; public List<RemovalItem> items=new List<RemovalItem>();
	/// <summary>
	/// Null means no narrowing, so every item and every identified download counts as selected.
	/// </summary>
	public List<string> selectedKinds;
	/// <summary>
	/// This flag is not serialized; it is set in memory only when the plan was loaded from the
	/// journal.
	/// </summary>
	[ScriptIgnore] public bool resumed;
}

// Idempotent, resumable uninstaller for launcher-owned products only.
public sealed class ProductRemoval {
	/// <summary>
	/// A fixed table from 64-hex download names to their kind, consulted before any .owner file.
	/// </summary>
	static readonly Dictionary<string,string> LegacyDownloadKinds=new Dictionary<string,string>(){
		{"002aa5743193e107134f99d2de83dd7abf9062f2286776e473a83ceae40e1e0b","workspace"},{"00c310d7709e6712494dadf50f9eb02f51e803acef8d371205edfd8a3507cf17","workspace"},{"02ce842aac8e76f6aaeaa7e979816858625070d2db97a3d632ef63e709f5caf0","workspace"},{"064428fd497f271e9228a640e6663c2082dd268ded08a732cc0f983be705c1f0","workspace"},{"1365cf1e56c96868bad1ba0fbd05a2dfd0fe8b62a9cbda43d8c16609f778f966","workspace"},{"230c71178471bdb20c6d65fd5b43e2fdf08a1f142b40a1439c2d355bc0a791ad","workspace"},{"24cb4dffccec6783dc2453dedfa161da6796c6659e3a207e0bbece48fa110834","workspace"},{"2831ce473b12ef2ee50a021812e1a44e82775fd86ef77f21e0000d46d97de011","engine"},{"2f8833cf73a12c0c84beb5baa4e056447f5659a91f1f14c02edd85a93e3f98b9","workspace"},{"375e72b7fe0976a58972f3a9f93107629ae50c7958d05167c14e782adb5bb255","workspace"},{"506ff918bb5b863fca2e63daae711e94081ab6bac05316c90e904d5ec1ae4d93","workspace"},{"578ae1f760fe2206dd5c990983d314f7ded0affa91aa50e277b51cb4541c331d","workspace"},{"5a2036904f9bc90f9478e7d74ac74337fcf3d26bbf94f32238134208ecbca0ec","workspace"},{"5d5a29b3f13a9b38e9f6c75a49bdcc5fd453db917ff708d1b296cc0a5e6d2238","workspace"},{"68fa571b5cbcc599e5a16c443841c9404c41b9a960fc2625afbcc3a12e01b278","workspace"},{"82caf389e5f5be56257340f8f1df47aeb4fc3c433a3184c9c7c393813f6622ed","workspace"},{"9150530ce42fae29358652c3fb185d73417dfab9c642212226b554c94d9d0259","workspace"},{"b144c6501a1254be0cfe956d7db36e5115e27687e59b5178b91d6d2f3c281aba","workspace"},{"d3f829306ee759a2a9f204a95e435c068f7387892709536d188f9cf4e1bdfde6","workspace"},{"d5c235d8256315147e821f2151d611678ea76c23e3fdb616a180071105826bad","workspace"},{"ebba1db752134736805ed28803b73c09215a32c4357ae2568a4247b8c87aad9f","workspace"},{"f4686ca1af6cf744b0548925bf08e590dda05a0edbb0e91d54e8d7beddb2d161","workspace"}};
	readonly string appRoot, launcher, cache, managedEngine, journal;
	/// <summary>
	/// A file with this name is written inside each target and holds the plan id; when resuming, it
	/// proves the folder belongs to this removal.
	/// </summary>
	const string Marker=".dravilio-product-removal";
	readonly JavaScriptSerializer json=new JavaScriptSerializer();
	public ProductRemoval(string appRoot,string launcher,string cache) {
		this.appRoot=Full(appRoot); this.launcher=Full(launcher); this.cache=Full(cache);
		managedEngine=Path.Combine(this.appRoot,"Engines","UE_5.7.4");
		journal=Path.Combine(this.appRoot,"Uninstall","pending.json");
	}
	static string Full(string path) {
		// Trailing separators are stripped except from a root, so "D:\Work\" and "D:\Work" compare
		// equal while "C:\" keeps its slash.
		string p=Path.GetFullPath(path); return p==Path.GetPathRoot(p)?p:p.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
	}
	static bool Same(string a,string b) { return string.Equals(Full(a),Full(b),StringComparison.OrdinalIgnoreCase); }
	/// <summary>
	/// A separator is appended before the prefix test, so "D:\Work" contains "D:\Work\a" but not
	/// "D:\Workspace".
	/// </summary>
	static bool Contains(string parent,string child) { return Same(parent,child) || Full(child).StartsWith(Full(parent).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase); }
	static string Fs(string path) { return LauncherCore.FileSystemPath(path); }
	public static void NoLinkedParents(string path) {
		// Walks from the path up to the root and throws if any existing component is a reparse
		// point. Missing components are skipped, so paths that do not exist yet still pass.
		for (string p=Path.GetFullPath(path); !string.IsNullOrEmpty(p); p=Path.GetDirectoryName(p))
			try { if ((File.GetAttributes(Fs(p))&FileAttributes.ReparsePoint)!=0) throw new IOException("Removal cannot use a linked folder: "+p); }
			catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
	}
	void ValidatePath(RemovalItem item) {
		// Rejects paths that start with \\ as well as relative paths.
		if (item == null || string.IsNullOrWhiteSpace(item.path) || item.path.StartsWith(@"\\")||!Path.IsPathRooted(item.path)) throw new IOException("Invalid product removal path.");
		string p=Full(item.path); NoLinkedParents(p);
		// A target may not be a drive root, and it may not contain the launcher, the cache or the
		// journal.
		if (Same(p,Path.GetPathRoot(p))||Contains(p,launcher)||Contains(p,cache)||Contains(p,journal)) throw new IOException("Refusing to remove a shared launcher or system folder.");
		foreach (var folder in new[]{Environment.SpecialFolder.UserProfile,Environment.SpecialFolder.DesktopDirectory,Environment.SpecialFolder.Personal,Environment.SpecialFolder.LocalApplicationData,Environment.SpecialFolder.ApplicationData}) {
			// Only an exact match with a user folder is refused; subfolders of these folders are
			// allowed.
			string x=Environment.GetFolderPath(folder); if (!string.IsNullOrEmpty(x)&&(Same(p,x))) throw new IOException("Refusing to remove a user data folder.");
		}
		foreach (var folder in new[]{Environment.SpecialFolder.Windows,Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86}) {
			// Any target inside the Windows or Program Files folders is refused.
			string x=Environment.GetFolderPath(folder); if (!string.IsNullOrEmpty(x)&&Contains(x,p)) throw new IOException("Shared system applications must be removed using Windows settings.");
		}
		// The engine target must be exactly the managed engine path. A workspace must neither
		// contain that engine nor lie inside appRoot.
		if (item.kind=="engine") { if (!Same(p,managedEngine)) throw new IOException("Only the launcher-managed engine can be removed here."); }
		else if (item.kind=="workspace") { if (Contains(p,managedEngine)||Contains(appRoot,p)) throw new IOException("The workspace overlaps launcher-managed data."); }
		else throw new IOException("Unknown product in removal record.");
	}
	void Validate(RemovalPlan plan,bool resumed) {
		// A plan may hold at most two items, and its id must parse as an "N"-format Guid.
		Guid guid; if (plan == null || !Guid.TryParseExact(plan.id,"N",out guid) || plan.items == null || plan.items.Count>2) throw new IOException("Invalid product removal record.");
		// When present, the selection must list one or two distinct known kinds, and every item's
		// kind must be among them.
		if(plan.selectedKinds!=null){if(plan.selectedKinds.Count<1||plan.selectedKinds.Count>2||plan.selectedKinds.Exists(x=>x!="engine"&&x!="workspace")||new HashSet<string>(plan.selectedKinds).Count!=plan.selectedKinds.Count||plan.items.Exists(x=>!plan.selectedKinds.Contains(x.kind))) throw new IOException("Invalid application selection.");}
		var kinds = new HashSet<string>();
		foreach (var item in plan.items) {
			ValidatePath(item); if (!kinds.Add(item.kind)) throw new IOException("Duplicate product removal target.");
			// Folders that are already gone are skipped, which lets a resume continue after some
			// of them were deleted.
			if (Directory.Exists(Fs(item.path))) {
				// When resuming, deletion requires a marker that is a regular file whose text
				// equals the plan id exactly; otherwise nothing is deleted.
				if (resumed) { if (!File.Exists(Fs(Path.Combine(item.path,Marker))) || (File.GetAttributes(Fs(Path.Combine(item.path,Marker)))&FileAttributes.ReparsePoint)!=0 || File.ReadAllText(Fs(Path.Combine(item.path,Marker)))!=plan.id) throw new IOException("Removal ownership marker is missing; no files were removed from "+item.path); }
				else if (item.kind=="workspace") {
					// A fresh plan checks content instead: a workspace needs its .uproject file
					// and must pass the engine requirement, and the engine must pass the
					// compatibility check.
					if (!File.Exists(Path.Combine(item.path,"Dravilio.uproject"))) throw new IOException("The selected folder is not a Dravilio workspace.");
					LauncherCore.RequireWorkspaceEngine(item.path);
				} else if (!UnrealInstallation.IsCompatible(item.path)) throw new IOException("The managed engine could not be verified for removal.");
			}
		}
		// These are the paths Execute writes or deletes outside the targets, so they are checked
		// for links as well.
		NoLinkedParents(cache); NoLinkedParents(journal); NoLinkedParents(journal+".tmp");
	}
	public RemovalPlan Plan(string workspace) {
		NoLinkedParents(journal);
		// An existing journal takes priority over the workspace passed in.
		if (File.Exists(journal)) { var resumed=json.Deserialize<RemovalPlan>(File.ReadAllText(journal)); Validate(resumed,true); resumed.resumed=true; return resumed; }
		var plan=new RemovalPlan(){id=Guid.NewGuid().ToString("N")};
		// Each item is added only if its folder exists, so a plan can end up with no items at all.
		if (!string.IsNullOrEmpty(workspace) && Directory.Exists(Fs(workspace))) plan.items.Add(new RemovalItem{kind="workspace",path=Full(workspace)});
		if (Directory.Exists(Fs(managedEngine))) plan.items.Add(new RemovalItem{kind="engine",path=managedEngine});
		Validate(plan,false); return plan;
	}
	void Save(RemovalPlan plan) {
		NoLinkedParents(Path.GetDirectoryName(journal)); Directory.CreateDirectory(Path.GetDirectoryName(journal)); string tmp=journal+".tmp";
		// The plan is written to a temporary file first and then swapped in, so the journal on
		// disk is always either the old one or a complete new one.
		File.WriteAllText(tmp,json.Serialize(plan));
		if (File.Exists(journal)) File.Replace(tmp,journal,null); else File.Move(tmp,journal);
	}
	/// <summary>
	/// Accepts "&lt;64 hex&gt;.zip", optionally followed by .part0 to .part3, .assembling, or
	/// .bad-&lt;32 hex&gt; with an optional -0 to -3 suffix.
	/// </summary>
	public static bool IsDownload(string name) { return Regex.IsMatch(name,@"\A[0-9a-fA-F]{64}\.zip(?:\.part[0-3]|\.assembling|\.bad-[0-9a-fA-F]{32}(?:-[0-3])?)?\z"); }
	/// <summary>
	/// A resumed plan keeps its original selection. Items whose kind was not chosen are dropped
	/// from the plan.
	/// </summary>
	public static void Select(RemovalPlan plan,bool dravilio,bool unreal){if(plan.resumed)throw new IOException("Finish the interrupted uninstall before starting a different selection.");if(!dravilio&&!unreal)throw new IOException("Choose at least one application.");plan.selectedKinds=new List<string>();if(dravilio)plan.selectedKinds.Add("workspace");if(unreal)plan.selectedKinds.Add("engine");plan.items.RemoveAll(x=>!plan.selectedKinds.Contains(x.kind));}
	/// <summary>
	/// Only a lowercase hash is accepted here, and the kind is recorded in a "&lt;hash&gt;.owner"
	/// file inside the cache.
	/// </summary>
	public static void RememberDownload(string cache,string hash,string kind){if(!Regex.IsMatch(hash??"",@"\A[a-f0-9]{64}\z")||(kind!="workspace"&&kind!="engine"))throw new IOException("Invalid download ownership.");string f=Path.Combine(cache,hash+".owner");NoLinkedParents(f);Directory.CreateDirectory(cache);File.WriteAllText(f,kind);}
	/// <summary>
	/// The first 64 characters are lowercased and looked up in the table first. Failing that, an
	/// owner file of at most 32 bytes naming a known kind decides. Anything else returns null,
	/// which never matches a selection, so that file is kept.
	/// </summary>
	string DownloadKind(string file){string h=Path.GetFileName(file).Substring(0,64).ToLowerInvariant(),k;if(LegacyDownloadKinds.TryGetValue(h,out k))return k;string f=Path.Combine(cache,h+".owner");NoLinkedParents(f);if(!File.Exists(f)||new FileInfo(f).Length>32)return null;k=File.ReadAllText(f);return k=="engine"||k=="workspace"?k:null;}
	/// <summary>
	/// With no selection, every file with a download-shaped name qualifies.
	/// </summary>
	bool SelectedDownload(string file,RemovalPlan plan){return IsDownload(Path.GetFileName(file))&&(plan.selectedKinds==null||plan.selectedKinds.Contains(DownloadKind(file)));}
	public long DownloadBytes() {
		NoLinkedParents(cache); long total=0; if (!Directory.Exists(cache)) return total;
		// Counts every download-shaped file that is not a link, whatever its kind.
		foreach (string f in Directory.GetFiles(cache)) if (IsDownload(Path.GetFileName(f)) && (File.GetAttributes(f)&FileAttributes.ReparsePoint)==0) total+=new FileInfo(f).Length;
		return total;
	}
	void RemoveDownloads(RemovalPlan plan,Action<string> log) {
		NoLinkedParents(cache); if (!Directory.Exists(cache)) return;
		foreach (string f in Directory.GetFiles(cache)) if (SelectedDownload(f,plan)) { File.Delete(f); log("Removed cached download: "+Path.GetFileName(f)); }
	}
	static void DeleteTree(string path,string preservedMarker,Action<string> progress) {
		// The marker is skipped only at the top level, since recursion passes null.
		foreach (string info in Directory.GetFileSystemEntries(Fs(path)))
			if (preservedMarker == null || !string.Equals(Path.GetFileName(info),preservedMarker,StringComparison.Ordinal)) {
				var a = File.GetAttributes(info);
				// Links are removed as entries without being followed, so the contents of their
				// targets are left untouched.
				if ((a & FileAttributes.ReparsePoint)!=0) { if((a&FileAttributes.Directory)!=0)Directory.Delete(info);else File.Delete(info); }
				else {
					// Children are deleted first, and the ReadOnly flag is cleared so that Delete
					// does not fail on it.
					if ((a&FileAttributes.Directory)!=0) { DeleteTree(info,null,progress); if((a&FileAttributes.ReadOnly)!=0)File.SetAttributes(info,a&~FileAttributes.ReadOnly); Directory.Delete(info); }
					else { if((a&FileAttributes.ReadOnly)!=0)File.SetAttributes(info,a&~FileAttributes.ReadOnly); File.Delete(info); }
					progress(info);
				}
			}
	}
	public void Execute(RemovalPlan plan,Action<string> stopWorkspace,Action<string> log) {
		// FileShare.None makes a second opener fail while this lock is held, and the lock is
		// released when ExecuteLocked returns or throws.
		NoLinkedParents(Path.Combine(cache,"launcher.lock"));Directory.CreateDirectory(cache);using(new FileStream(Path.Combine(cache,"launcher.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))ExecuteLocked(plan,stopWorkspace,log);
	}
	void ExecuteLocked(RemovalPlan plan,Action<string> stopWorkspace,Action<string> log) {
		// If a journal exists, this counts as a resume, so every surviving folder must carry a
		// matching marker.
		Validate(plan,File.Exists(journal));
		// Workspaces are stopped before any marker is written or anything is deleted.
		foreach (var item in plan.items) if (item.kind=="workspace" && Directory.Exists(Fs(item.path))) stopWorkspace(item.path);
		// Markers are written before the journal is saved, so any journal found later points only
		// at folders stamped with its id.
		foreach (var item in plan.items) if (Directory.Exists(Fs(item.path))) { string mark=Fs(Path.Combine(item.path,Marker)); if(File.Exists(mark)&&(File.GetAttributes(mark)&FileAttributes.ReparsePoint)!=0)throw new IOException("Removal marker must not be a link.");File.WriteAllText(mark,plan.id); }
		Save(plan);
		foreach (var item in plan.items) {
			// Each target is revalidated just before deletion, after the journal save.
			ValidatePath(item);
			if (Directory.Exists(Fs(item.path))) {
				log("Removing "+item.kind+": "+item.path); int count=0; var clock=Stopwatch.StartNew();
				// Progress is logged at most once every 500 ms, with a running count of entries
				// removed.
				DeleteTree(item.path,Marker,entry=>{count++;if(clock.ElapsedMilliseconds>=500){log("Removing "+item.kind+": "+count+" entries removed");clock.Restart();}});
				// The marker goes last, so an interrupted tree deletion can still be resumed.
				File.Delete(Fs(Path.Combine(item.path,Marker)));
				// If removing the empty folder fails, the marker is rewritten and the error is
				// rethrown, which leaves the journal in place for a resume.
				try { var attr=File.GetAttributes(Fs(item.path)); if((attr&FileAttributes.ReadOnly)!=0)File.SetAttributes(Fs(item.path),attr&~FileAttributes.ReadOnly); Directory.Delete(Fs(item.path)); }
				catch { if(Directory.Exists(Fs(item.path)))File.WriteAllText(Fs(Path.Combine(item.path,Marker)),plan.id);throw; }
			}
		}
		// Downloads are deleted only after all target folders are gone.
		if (plan.removeDownloads) RemoveDownloads(plan,log);
		// Deleting the journal is what marks the removal as complete.
		File.Delete(journal);
	}
	public static void CheckRunningProducts(RemovalPlan plan) {
		if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
		// Processes whose executable path cannot be read are skipped rather than blocking removal.
		foreach (var process in Process.GetProcesses()) using (process) { string path; try { path=process.MainModule.FileName; } catch (System.ComponentModel.Win32Exception) { continue; } catch (InvalidOperationException) { continue; }
			// Any running process whose executable lies inside a target stops the removal.
			foreach (var item in plan.items) if (Contains(item.path,path)) throw new IOException("Close "+process.ProcessName+" normally before uninstalling products, then retry.");
		}
	}
}
internal sealed class ProductRemovalDialog : Form {
	readonly RadioButton keep=new RadioButton(),remove=new RadioButton();readonly CheckBox dravilio=new CheckBox(),unreal=new CheckBox();
	public bool RemoveDownloads{get{return remove.Checked;}}
	/// <summary>
	/// The selection is applied only to fresh plans, but the download choice is always copied.
	/// </summary>
	public void Apply(RemovalPlan plan){if(!plan.resumed)ProductRemoval.Select(plan,dravilio.Checked,unreal.Checked);plan.removeDownloads=RemoveDownloads;}
	public ProductRemovalDialog(RemovalPlan plan,long bytes){Text="Uninstall applications";ClientSize=new Size(660,490);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);
		Controls.Add(new Label{Text="Choose applications to uninstall. Unchecked applications stay installed.",Location=new Point(20,16),Size=new Size(620,28)});
		dravilio.Text="Dravilio";dravilio.SetBounds(20,48,285,28);unreal.Text="Unreal Engine 5.7.4";unreal.SetBounds(325,48,315,28);
		// A fresh plan defaults to the workspace checked and the engine unchecked. A resumed plan
		// shows its saved selection and locks both boxes.
		dravilio.Checked=!plan.resumed||plan.selectedKinds==null||plan.selectedKinds.Contains("workspace");unreal.Checked=plan.resumed&&(plan.selectedKinds==null||plan.selectedKinds.Contains("engine"));dravilio.Enabled=unreal.Enabled=!plan.resumed;
		Controls.Add(dravilio);Controls.Add(unreal);var paths=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Location=new Point(20,84),Size=new Size(620,96)};Controls.Add(paths);
		keep.Text="Uninstall applications (keep downloads)";keep.SetBounds(20,194,620,28);keep.Checked=!plan.removeDownloads;Controls.Add(keep);
		remove.Text="Uninstall applications and downloads";remove.SetBounds(20,226,620,28);remove.Checked=plan.removeDownloads;Controls.Add(remove);
		Controls.Add(new Label{Text="Downloads are removed only for the selected applications. Older downloads that cannot be identified are kept. The launcher, shared tools and separately installed engines stay installed.",Location=new Point(20,266),Size=new Size(620,66)});
		var consent=new CheckBox{Text="Delete this Dravilio workspace, including local edits, saves and builds.",Location=new Point(20,342),Size=new Size(620,42)};Controls.Add(consent);
		Controls.Add(new Label{Text=plan.resumed?"Resume the interrupted uninstall with its original application selection.":"Leave Unreal Engine unchecked to reuse it next time.",Location=new Point(20,392),Size=new Size(620,28)});
		var ok=new Button{Text="Uninstall",Location=new Point(460,437),Size=new Size(180,35),DialogResult=DialogResult.OK};Controls.Add(ok);
		// Lists the checked items that exist. The consent box appears only when a workspace is
		// both present and checked, and OK requires at least one choice plus that consent when it
		// is shown.
		Action update=()=>{paths.Clear();foreach(var item in plan.items)if(item.kind=="workspace"?dravilio.Checked:unreal.Checked)paths.AppendText((item.kind=="workspace"?"Dravilio":"Unreal Engine")+Environment.NewLine+item.path+Environment.NewLine);if(paths.TextLength==0)paths.Text="No selected installed applications found. Identified downloads can still be removed.";bool w=dravilio.Checked&&plan.items.Exists(x=>x.kind=="workspace");consent.Visible=w;ok.Enabled=(dravilio.Checked||unreal.Checked)&&(!w||consent.Checked);};
		// A first call sets the initial text and button state before the dialog is shown.
		dravilio.CheckedChanged+=(s,e)=>update();unreal.CheckedChanged+=(s,e)=>update();consent.CheckedChanged+=(s,e)=>update();update();
		var cancel=new Button{Text="Cancel",Location=new Point(340,437),Size=new Size(105,35),DialogResult=DialogResult.Cancel};Controls.Add(cancel);CancelButton=cancel;
	}
}
