/*
 * Holds the display text for six setup rows, a download column and an installed column, and tracks
 * which step is active, with -1 meaning none. Only rows 0 and 1 report download stages.
 */
using System;

// Pure setup progress state. UI and installer mutations remain separate.
public sealed class InstallationChecklist {
	public readonly string[] Downloads = new string[6], Installed = new string[6];
	public int Active = -1;
	public InstallationChecklist() { Reset(); }
	public void Reset() {
		Active = -1;
		for (int i = 0; i < 6; i++) { Downloads[i] = i < 2 ? "Pending" : (i == 2 ? "Managed" : "—"); Installed[i] = "Pending"; }
	}
	public void Reuse(int i) { Downloads[i] = "Not needed"; Installed[i] = "✓ Detected"; }
	public void DownloadVerified(int i) { if (i >= 0 && i < 2) Downloads[i] = "✓ Verified"; }
	/// <summary>
	/// Starting a step marks it active, and completing any step clears Active back to -1.
	/// </summary>
	public void Step(int i, bool complete) { Active = complete ? -1 : i; Installed[i] = complete ? "✓ Complete" : (i < 2 ? "Checking" : "Working…"); }
	public void Transfer(int i, string stage) {
		// Updates for any row other than the active download row are ignored, so a late callback
		// cannot overwrite a finished row. A "Verifying" update never downgrades a download that
		// is already verified.
		if (i != Active || i < 0 || i > 1) return;
		if ("Downloading".Equals(stage)) { Downloads[i] = "Downloading"; Installed[i] = "Waiting"; }
		else if ("Verifying".Equals(stage) && !"✓ Verified".Equals(Downloads[i])) Downloads[i] = "Verifying";
		else if ("Installing".Equals(stage)) Installed[i] = "Installing";
	}
	public void Interrupted(bool paused) {
		if (Active < 0) return;
		// Only a download still in flight changes state, so a verified download keeps its status
		// after an interruption.
		if ("Downloading".Equals(Downloads[Active]) || "Verifying".Equals(Downloads[Active]))
			Downloads[Active] = paused ? "Paused" : "Retry needed";
		Installed[Active] = paused ? "Paused" : "Needs attention";
		Active = -1;
	}
}
