/*
 * Writes a JSON snapshot of setup progress to setup-status.json, by default in a Diagnostics
 * folder under local application data. Each Publish combines the caller's state and timings with
 * the ToolChecklist entries and the latest installer and build activity, numbered by a
 * per-instance sequence and tagged with a random run id and the process id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

public sealed class LauncherObservation
{
 public readonly string StatusPath;readonly string runId=Guid.NewGuid().ToString("N");readonly int processId=Process.GetCurrentProcess().Id;int sequence;
 public string InstallerActivity;public DateTime? InstallerActivityUtc;
 public string BuildActivity;public DateTime? BuildActivityUtc;
 public void BuildOutput(string line)
 {
  string[] prefixes={"Reusing verified assets: ","Reusing completed local import: ","Asset inputs or outputs changed; import required: ","Importing vehicle: ","Importing changed characters: ","DRAVILIO_BUILD_PHASE: "};
  // Only the first matching prefix is examined; the whole line becomes BuildActivity only when the
  // rest is at most 160 characters of letters, digits, spaces and _ . , : / -.
  foreach(string prefix in prefixes)if(line.StartsWith(prefix,StringComparison.Ordinal)){string detail=line.Substring(prefix.Length);if(detail.Length<=160&&System.Text.RegularExpressions.Regex.IsMatch(detail,@"^[A-Za-z0-9_ .,:/\-]+$")){BuildActivity=line;BuildActivityUtc=DateTime.UtcNow;}return;}
 }
 public LauncherObservation(string directory=null){StatusPath=Path.Combine(directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Dravilio","Diagnostics"),"setup-status.json");}
 public void Publish(string state,int step,ToolChecklist tools,int elapsed,int silence)
 {
  // The process id in the temporary name keeps concurrent launchers apart; the finished file then
  // replaces the old one in one step.
  string temporary=StatusPath+"."+processId+".tmp";
  try{
   Directory.CreateDirectory(Path.GetDirectoryName(StatusPath));
   var tasks=new List<object>();
   for(int i=0;i<ToolChecklist.Names.Length;i++)tasks.Add(new{name=ToolChecklist.Names[i],state=tools.States[i]});
   var value=new{
    schema=1,
    setup_revision="v39",
    run_id=runId,
    launcher_pid=processId,
    sequence=++sequence,
    utc=DateTime.UtcNow.ToString("o"),
    state=state,
    phase_index=step+1,
    active_tool=tools.Active<0?null:ToolChecklist.Names[tools.Active],
    elapsed_seconds=elapsed,
    silent_seconds=silence,
    installer_activity=InstallerActivity,
    installer_activity_utc=InstallerActivityUtc.HasValue?InstallerActivityUtc.Value.ToString("o"):null,
    build_activity=BuildActivity,
    build_activity_utc=BuildActivityUtc.HasValue?BuildActivityUtc.Value.ToString("o"):null,
    tasks=tasks
   };
   File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(value));
   // I/O and access errors are swallowed so a failed write never throws to the caller, and the
   // finally removes any leftover temporary file.
   if(File.Exists(StatusPath))File.Replace(temporary,StatusPath,null);else File.Move(temporary,StatusPath);
  }catch(IOException){}catch(UnauthorizedAccessException){}finally{try{File.Delete(temporary);}catch(IOException){}catch(UnauthorizedAccessException){}}
 }
}
