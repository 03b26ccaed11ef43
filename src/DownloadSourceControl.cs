/*
 * A settings panel for choosing between the private server with a VPS fallback and VPS-only
 * downloads, with text explaining the chosen mode. The checkbox is the single state: UseVpsOnly
 * reads it, Describe rewrites the description whenever it changes, and ConfirmBackup ticks it once
 * the user agrees to switch mid-download.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class DownloadSourceControl:UserControl
{
 readonly CheckBox vps=new CheckBox();
 readonly Label title,description=new Label();bool compact;
 public bool UseVpsOnly{get{return vps.Checked;}}
 public DownloadSourceControl()
 {
  BackColor=Color.Transparent;ForeColor=Color.WhiteSmoke;
  title=new Label{Text="Download source",Font=new Font("Segoe UI",10,FontStyle.Bold),Location=new Point(0,0),Size=new Size(440,24)};
  vps.Text="Use VPS only";vps.SetBounds(0,29,440,26);description.SetBounds(0,62,440,98);
  description.Font=new Font("Segoe UI",9);title.BackColor=vps.BackColor=description.BackColor=Color.Transparent;
  Controls.Add(title);Controls.Add(vps);Controls.Add(description);
  vps.CheckedChanged+=delegate{Describe();};Describe();
 }
 public void UseCompactLayout()
 {
  // Children are sized to the current Width and then anchored left and right, so this should run
  // once the control has its width; later resizes stretch them.
  compact=true;title.Visible=false;vps.SetBounds(0,0,Width,26);description.SetBounds(0,30,Width,42);
  vps.Anchor=description.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;Describe();
 }
 void Describe()
 {
  if(compact){description.Text=vps.Checked?"VPS only — downloads may take a long time.":"Private server with VPS backup.";return;}
  description.Text=vps.Checked?
   "VPS only — downloads may take a long time.\nNo Cloudflare One connection is required.\nYour developer password is still required.":
   "Private server with VPS backup.\nRequires Cloudflare One installed, enrolled for Dravilio and connected, plus the owner's download server online.\nIf private fails, we'll ask before switching to VPS.";
 }
 public async Task<bool> ConfirmBackup(Form owner,CancellationToken cancel)
 {
  // RunContinuationsAsynchronously keeps the awaiting download code from resuming inline on the UI
  // thread when the dialog sets the result.
  TaskCompletionSource<bool> answer=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
  using(cancel.Register(delegate{answer.TrySetCanceled();}))
  {
   // A window without a handle, or a BeginInvoke that throws below, yields false instead of an
   // exception; cancellation instead ends the await with a cancelled task.
   if(owner.IsDisposed||!owner.IsHandleCreated)return false;
   try{owner.BeginInvoke((Action)delegate
   {
    if(cancel.IsCancellationRequested||owner.IsDisposed){answer.TrySetCanceled();return;}
    // No is the default button, so pressing Enter keeps the download paused and does not switch.
    bool accepted=MessageBox.Show(owner,"The private server could not complete this download. Switch to the VPS backup?\n\nVPS downloads may take a long time. Completed parts will be reused. Choose No to pause and keep them.","Switch to VPS backup?",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes;
    if(cancel.IsCancellationRequested){answer.TrySetCanceled();return;}
    if(accepted)vps.Checked=true;answer.TrySetResult(accepted);
   });}catch(InvalidOperationException){return false;}
   return await answer.Task.ConfigureAwait(false);
  }
 }
}
