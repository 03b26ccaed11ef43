/*
 * Holds a state string per tool in the order of Names and the index of the tool in progress.
 */
using System;

public sealed class ToolChecklist
{
 public static readonly string[] Names={"Python","Git","Git LFS","Blender","Visual C++ tools","Windows SDK",".NET Framework SDK","Python time zone data","Unreal prerequisites"};
 public readonly string[] States=new string[Names.Length];
 public int Active=-1;
 public ToolChecklist(){Reset();}
 public void Reset(){Active=-1;for(int i=0;i<States.Length;i++)States[i]="Pending";}
 /// <summary>
 /// Marking a tool ✓ Ready clears Active; any other state makes that tool active.
 /// </summary>
 public void Set(int index,string state){States[index]=state;Active=state=="✓ Ready"?-1:index;}
 public void Interrupted(){for(int i=0;i<States.Length;i++)if(States[i]!="Pending"&&States[i]!="✓ Ready")States[i]="Needs attention";Active=-1;}
 /// <summary>
 /// Minutes are total, not wrapped: 75 minutes 5 seconds gives 75:05.
 /// </summary>
 public static string Elapsed(TimeSpan time){return ((int)time.TotalMinutes).ToString("00")+":"+time.Seconds.ToString("00");}
}
