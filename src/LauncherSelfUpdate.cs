/*
 * Drives launcher self-updates through the WinSparkle native library. LauncherUpdateSchedule
 * decides when a check may start; LauncherSelfUpdate verifies the library file, configures and
 * initializes it on first Check, and posts its off-thread callbacks to the owner form as schedule
 * updates and reports. Closing for an install needs both SetMayShutdown(true) for the native query
 * and canClose still true when the request reaches the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

/// <summary>
/// Times are seconds from a monotonic clock: a background check begun at 1000 sets next to 1120,
/// finishing at 1005 with no update moves it to 1125, and an automatic Begin at 1100 is refused.
/// </summary>
public sealed class LauncherUpdateSchedule
{
    public const int PollMilliseconds = 1000;
    double started;
    double next;
    public bool Checking {get; private set;}
    public bool Available {get; private set;}
    public bool Begin(bool manual,bool immediate,double seconds)
    {
        // A running check blocks new ones for 300 seconds; after that a stuck check may be
        // superseded.
        if(Checking&&seconds-started<300)return false;
        if(!manual&&!immediate&&seconds<next)return false;
        Checking=true;started=seconds;next=seconds+120;return true;
    }
    public void Completed(bool available,double seconds)
    {
        // A found update pushes the next automatic check an hour out; otherwise it comes after 120
        // seconds.
        Checking=false;Available=available;next=seconds+(available?3600:120);
    }
    public void Failed(double seconds)
    {Checking=false;next=seconds+120;}
}

public sealed class LauncherSelfUpdate:IDisposable
{
 public const string Version="0.1.49.0";
 public const string Appcast="https://updates.example/development/?format=launcher-update";
 public const string PublicKey="6X77qcTVIzI1AeTdeZueu3QFfTk9iXMYFJwC0lOs3W8=";
 public const string ComponentSha256="9b43b1c16ee39fb9a91b5bd75138767898779510e0836be2919250607cdbe8ab";
 readonly Action<bool> availability;
 readonly LauncherUpdateSchedule schedule=new LauncherUpdateSchedule();
 readonly Form owner;readonly Action<string> report;readonly Func<bool>canClose;readonly Action closeForUpdate;
 /// <summary>
 /// The delegates live in fields so the collector cannot reclaim them while native code holds
 /// pointers to them; Dispose keeps them alive through cleanup.
 /// </summary>
 readonly Native.Callback error,noUpdate,found,shutdown;
 readonly Native.CanShutdown ready;
 /// <summary>
 /// safeToClose is volatile because the native can-shutdown callback reads it from another thread.
 /// </summary>
 bool initialized,disposed;volatile bool safeToClose;
 static double Now{get{return (double)Stopwatch.GetTimestamp()/Stopwatch.Frequency;}}
 public LauncherSelfUpdate(Form window,Action<string>log,Func<bool>canShutdown,Action shutdownAction,Action<bool> updateAvailable=null)
 {
  owner=window;report=log;canClose=canShutdown;closeForUpdate=shutdownAction;
  availability=updateAvailable??delegate{};
  error=delegate{Post(delegate{schedule.Failed(Now);report("Launcher update check failed; automatic checks will retry. The current installation is preserved.");});};
  noUpdate=delegate{Post(delegate{schedule.Completed(false,Now);availability(false);report("Launcher "+Version+" is current.");});};
  found=delegate{Post(delegate{schedule.Completed(true,Now);availability(true);report("A launcher update is available. Install or choose Later; installation waits for the game and setup to finish.");});};
  ready=delegate{return safeToClose&&!disposed?1:0;};
  // canClose is checked again on the UI thread, so a request arriving while setup or the game is
  // busy is only reported and dropped.
  shutdown=delegate{Post(delegate{if(!canClose()){report("Launcher update postponed until setup and the game session finish.");return;}closeForUpdate();});};
 }
 public static bool NeedSizeNotice(bool completedSetup,bool compatibleEngine){return !(completedSetup&&compatibleEngine);}
 /// <summary>
 /// A missing file or a reparse point such as a symbolic link is rejected before the contents are
 /// hashed against ComponentSha256.
 /// </summary>
 public static void VerifyComponent(string path){if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Updater component missing or linked.");using(var s=File.OpenRead(path))using(var sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant()!=ComponentSha256)throw new IOException("Updater component did not match the pinned upstream release.");}
 /// <summary>
 /// Sets the key without init and reports whether the library accepted it; the component is still
 /// verified first.
 /// </summary>
 public static bool ProbeKeyWithoutInit(string key){VerifyComponent(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"WinSparkle.dll"));return Native.win_sparkle_set_eddsa_public_key(key)==1;}
 public void SetMayShutdown(bool value){safeToClose=value;}
 /// <summary>
 /// Work is dropped once disposed or without a handle, and checked again on the UI thread since
 /// disposal may happen in between.
 /// </summary>
 void Post(Action action){if(disposed||owner.IsDisposed||!owner.IsHandleCreated)return;try{owner.BeginInvoke((Action)(delegate{if(!disposed&&!owner.IsDisposed)action();}));}catch(InvalidOperationException){}}
 public void Initialize()
 {
  if(initialized||disposed)return;
  // Verification runs before the first native call, which is when the runtime loads the DLL.
  VerifyComponent(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"WinSparkle.dll"));
  Native.win_sparkle_set_app_details("DravilioGames","Dravilio Development Launcher",Version);
  Native.win_sparkle_set_appcast_url(Appcast);
  if(Native.win_sparkle_set_eddsa_public_key(PublicKey)!=1)throw new IOException("Updater public key did not verify.");
  Native.win_sparkle_set_error_callback(error);Native.win_sparkle_set_did_not_find_update_callback(noUpdate);Native.win_sparkle_set_did_find_update_callback(found);
  Native.win_sparkle_set_can_shutdown_callback(ready);Native.win_sparkle_set_shutdown_request_callback(shutdown);
  // Built-in automatic checks are off because LauncherUpdateSchedule decides when Check runs.
  Native.win_sparkle_set_automatic_check_for_updates(0);
  Native.win_sparkle_init();initialized=true;
 }
 public void Check(bool manual,bool immediate=false){
  // A refused Begin runs nothing, and only a manual request is told why; any exception marks the
  // schedule failed before rethrowing, so Checking cannot stay set.
  if(!schedule.Begin(manual,immediate,Now)){if(manual)report("A launcher update check is already running.");return;}try{
  Initialize();report("Checking the website for a signed launcher update…");
  if(manual)Native.win_sparkle_check_update_with_ui();else Native.win_sparkle_check_update_without_ui();
 }catch{schedule.Failed(Now);throw;}}
 /// <summary>
 /// safeToClose is cleared first so the can-shutdown query answers 0 during and after cleanup.
 /// </summary>
 public void Dispose(){if(disposed)return;safeToClose=false;disposed=true;if(initialized)Native.win_sparkle_cleanup();GC.KeepAlive(error);GC.KeepAlive(noUpdate);GC.KeepAlive(found);GC.KeepAlive(ready);GC.KeepAlive(shutdown);}
 static class Native
 {
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]public delegate void Callback();
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]public delegate int CanShutdown();
  [DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_init();
  [DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_cleanup();
  [DllImport("WinSparkle.dll",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_set_app_details(string company,string name,string version);
  [DllImport("WinSparkle.dll",CharSet=CharSet.Ansi,CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_set_appcast_url(string url);
  [DllImport("WinSparkle.dll",CharSet=CharSet.Ansi,CallingConvention=CallingConvention.Cdecl)]public static extern int win_sparkle_set_eddsa_public_key(string key);
  [DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_set_automatic_check_for_updates(int enabled);
  [DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_set_error_callback(Callback callback);
  [DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_set_did_not_find_update_callback(Callback callback);
  [DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_set_did_find_update_callback(Callback callback);
  [DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_set_can_shutdown_callback(CanShutdown callback);
  [DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_set_shutdown_request_callback(Callback callback);
  [DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_check_update_with_ui();
  [DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]public static extern void win_sparkle_check_update_without_ui();
 }
}
