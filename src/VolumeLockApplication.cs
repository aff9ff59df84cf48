/*
 * Dispatches on a single command-line switch. --list prints output devices as JSON; --stop and
 * --stop-preview signal a running instance's stop event; no switch, --login or --preview start the
 * windowed application. A per-user named mutex allows one instance per mode, and a second launch
 * asks the first to show its window instead. The running instance polls two named auto-reset
 * events on a 200 ms timer, so other processes control it by name alone. Any exception leads to an
 * error file, a console or message-box report and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace DorteLor {
 static class OfficialSite {
  internal const string Url="https://www.volumelock.example/";
  /// <summary>
  /// The parameterless form launches through the shell and disposes the returned Process at once;
  /// the overload lets a caller supply its own launcher.
  /// </summary>
  internal static void Open() { Open(info=>{using(Process.Start(info)){}}); }
  internal static void Open(Action<ProcessStartInfo> launch) {
   if(launch==null) throw new ArgumentNullException("launch");
   launch(new ProcessStartInfo{FileName=Url,UseShellExecute=true});
  }
 }
 public static class Program {
  /// <summary>
  /// The mutex and both events are named from this value, and the user suffix keeps different
  /// users' instances apart.
  /// </summary>
  public static string Identity { get { return "Local\\EVDERIA.VolumeLock.Portable."+UserSuffix; } }
  /// <summary>
  /// The user's SID; Mono has no SID to give, so the user name stands in there.
  /// </summary>
  static string UserSuffix { get { try { return WindowsIdentity.GetCurrent().User.Value; } catch(NotImplementedException) { return Environment.UserName; } } }
  /// <summary>
  /// The Startup folder, or the autostart folder under ApplicationData where the system has none.
  /// </summary>
  internal static string StartupDirectory { get { string folder=Environment.GetFolderPath(Environment.SpecialFolder.Startup); return folder.Length>0 ? folder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"autostart"); } }
  public static string DataDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANROBEX","VolumeLock"); } }
  /// <summary>
  /// A mutex that exists but denies access still counts as running; only a mutex that cannot be
  /// found returns false.
  /// </summary>
  public static bool IsLegacyRunning() {
   try {
    using(Mutex.OpenExisting("Local\\EVDERIA.XuanJing.Volume32."+UserSuffix)) return true;
   } catch(WaitHandleCannotBeOpenedException) {
    return false;
   } catch(UnauthorizedAccessException) {
    return true;
   }
  }
  [STAThread] public static int Main(string[] args) {
   try {
    string directory=DataDirectory;
    if(args.Length==1&&args[0]=="--list") {
     // UTF-8 without a byte order mark, written to standard output itself: a windowed exe has no
     // console whose code page could be set.
     Console.SetOut(new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)){AutoFlush=true});
     // Enumeration runs on a worker task whose Result is waited on synchronously; a failure
     // arrives as an AggregateException and is handled by the outer catch.
     var devices=Task.Factory.StartNew(()=>new AudioBackend().EnumerateOutputs()).Result;
     Console.WriteLine(new JavaScriptSerializer().Serialize(devices));
     return 0;
    }
    bool preview=args.Length==1&&args[0]=="--preview";
    bool login=args.Length==1&&args[0]=="--login";
    bool stopPreview=args.Length==1&&args[0]=="--stop-preview";
    // More than one argument, or any unknown switch, is rejected; starting with no arguments is
    // the normal case.
    if(args.Length>0&&!preview&&!login&&!stopPreview&&!(args.Length==1&&args[0]=="--stop")) throw new ArgumentException("不支持的启动参数。");
    // Preview gets its own name, so it can run beside the normal instance, and --stop-preview
    // reaches only the preview.
    string applicationName=Identity+(preview||stopPreview ? ".Preview.v1.4.8" : "");
    if(args.Length==1&&(args[0]=="--stop"||stopPreview)) {
     try {
      // If no instance has created the stop event there is nothing to stop, and the exit code is
      // still 0.
      using(var stop=EventWaitHandle.OpenExisting(applicationName+".Stop")) stop.Set();
      return 0;
     } catch(WaitHandleCannotBeOpenedException) { return 0; }
    }
    using(var mutex=new Mutex(false,applicationName)) {
     bool acquired;
     // An abandoned mutex means the previous owner ended while holding it; this process now owns
     // it and carries on.
     try { acquired=mutex.WaitOne(0); } catch(AbandonedMutexException) { acquired=true; }
     if(!acquired) {
      // Preview skips the search, so existing is null and only the show signal is attempted.
      var existing=preview ? null : InstanceActivation.FindExisting(Application.ExecutablePath);
      InstanceActivation.PermitForeground(existing);
      bool signalled=InstanceActivation.SignalExisting(applicationName,800);
      // A login launch never shows a box; a different executable is reported first, and otherwise
      // a warning appears only when the show signal could not be delivered.
      if(!login&&!preview&&existing!=null&&existing.DifferentExecutable) {
       MessageBox.Show(
        "音量锁已有其他版本在后台运行（"+existing.FileVersion+"）。\n\n"
        +"已尝试显示现有窗口；为避免两份程序争抢音量，本次没有同时启动。\n"
        +"请先在旧版托盘菜单选择“退出”，再打开这个单文件版。\n\n"
        +"运行位置："+existing.ExecutablePath,
        "音量锁已在运行",
        MessageBoxButtons.OK,
        MessageBoxIcon.Information);
      } else if(!signalled&&!login) {
       MessageBox.Show(
        "已有音量锁正在启动或暂时没有响应，未能显示窗口。\n"
        +"请稍后再双击；若仍无窗口，请先从旧工具托盘退出后重试。",
        "未能显示音量锁",
        MessageBoxButtons.OK,
        MessageBoxIcon.Warning);
      }
      return 0;
     }
     try {
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      // Only the owning instance creates these events, which is why --stop returns early when none
      // exists.
      using(var show=new EventWaitHandle(false,EventResetMode.AutoReset,applicationName+".Show"))
      using(var stop=new EventWaitHandle(false,EventResetMode.AutoReset,applicationName+".Stop"))
      using(var host=new AppHost(directory,preview,new AudioBackend(),new StartupManager(Application.ExecutablePath,StartupDirectory,directory),IsLegacyRunning))
      using(var form=new MainForm(host))
      using(var timer=new System.Windows.Forms.Timer{Interval=200}) {
       // Stop is checked before show, so if both are pending in one tick the app quits; each
       // WaitOne(0) consumes its auto-reset signal.
       timer.Tick+=(s,e)=>{ if(stop.WaitOne(0)) host.Quit(); else if(show.WaitOne(0)) form.ShowSettings(); };
       // The timer is stopped first, so no further ticks act while the form closes.
       host.QuitRequested+=()=>{ timer.Stop(); form.AllowExit=true; form.Close(); };
       // Hiding happens on Shown, so a login start with StartHidden still creates the window
       // before hiding it.
       form.Shown+=(s,e)=>{ if(login&&host.Settings.StartHidden&&!preview) form.Hide(); };
       timer.Start();
       Application.Run(form);
      }
     } finally { mutex.ReleaseMutex(); }
    }
    return 0;
   } catch(Exception error) {
    // Logging is best effort: any failure while writing the error file is swallowed, so the report
    // below still happens.
    try { Directory.CreateDirectory(DataDirectory); File.WriteAllText(Path.Combine(DataDirectory,"last-error.txt"),DateTime.UtcNow.ToString("o")+Environment.NewLine+error,Encoding.UTF8);}catch{}
    // Only --list reports to the error stream; every other mode uses a message box.
    bool commandLine=args.Length==1&&args[0]=="--list";
    if(commandLine) Console.Error.WriteLine(error); else MessageBox.Show(error.Message,"LANROBEX音量锁",MessageBoxButtons.OK,MessageBoxIcon.Error);
    return 1;
   }
  }
 }
}
