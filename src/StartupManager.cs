/*
 * Turns login startup on and off by keeping a shortcut in a startup folder that targets this
 * executable with a --login argument. Ownership is judged by the shortcut's target path, and
 * SetEnabled refuses to touch a shortcut there that targets another executable. Shortcuts are
 * created and read through late-bound InvokeMember calls, and each created object is released in a
 * finally block. Disabling moves the shortcut into a backup folder rather than deleting it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
namespace DorteLor {
 public sealed class StartupManager {
  readonly string executable; readonly string directory; readonly string startupDirectory; readonly string backupDirectory;
  public StartupManager(string path) : this(path, Program.StartupDirectory) {}
  /// <summary>
  /// The backup folder defaults to the executable's own folder.
  /// </summary>
  public StartupManager(string path,string startup) : this(path, startup, Path.GetDirectoryName(Path.GetFullPath(path))) {}
  /// <summary>
  /// Every path is made absolute here, so the target comparison in Enabled compares full paths.
  /// </summary>
  public StartupManager(string path,string startup,string backups) { executable=Path.GetFullPath(path); directory=Path.GetDirectoryName(executable); startupDirectory=Path.GetFullPath(startup); backupDirectory=Path.GetFullPath(backups); }
  public string ShortcutPath { get { return Path.Combine(startupDirectory,"LANROBEX-VolumeLock-Portable.lnk"); } }
  /// <summary>
  /// The older tool's shortcut only blocks enabling; nothing here modifies it.
  /// </summary>
  public bool LegacyStartupPresent { get { return File.Exists(Path.Combine(startupDirectory,"EVDERIA-XuanJing-Volume32.lnk")); } }
  static void Release(object value){ if(value!=null&&Marshal.IsComObject(value)) Marshal.ReleaseComObject(value); }
  string ReadTarget() {
   object shell=null, link=null;
   try {
    shell=new WshShell();
    link=shell.GetType().InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{ShortcutPath});
    // Only the TargetPath property is read and Save is never invoked, so the shortcut file is left
    // unchanged.
    return (string)link.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.GetProperty,null,link,null);
   } finally { Release(link); Release(shell); }
  }
  /// <summary>
  /// True only when the shortcut exists and its target equals this executable, compared
  /// case-insensitively; for example, C:\Tools\app.exe and c:\tools\APP.EXE match.
  /// </summary>
  public bool Enabled { get { return File.Exists(ShortcutPath)&&string.Equals(ReadTarget(),executable,StringComparison.OrdinalIgnoreCase); } }
  public void SetEnabled(bool enabled) {
   // This check runs for both enabling and disabling, so a shortcut belonging to another copy is
   // never overwritten or moved away.
   if(File.Exists(ShortcutPath)&&!Enabled) throw new IOException("登录启动项属于另一个位置的工具，请先在原工具关闭登录自启，未覆盖该快捷方式。");
   if(enabled&&LegacyStartupPresent) throw new IOException("旧版固定32工具仍设置了登录启动。请先从旧工具托盘取消开机锁定，再启用新版自启，避免互相争抢音量。");
   if(enabled) {
    Directory.CreateDirectory(startupDirectory); object shell=null, link=null;
    try {
     shell=new WshShell();
     link=shell.GetType().InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{ShortcutPath});
     Type t=link.GetType(); t.InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{executable});
     t.InvokeMember("Arguments",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{"--login"});
     t.InvokeMember("WorkingDirectory",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{directory});
     t.InvokeMember("Description",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{"LANROBEX音量锁 · 可在托盘暂停或退出"});
     t.InvokeMember("WindowStyle",System.Reflection.BindingFlags.SetProperty,null,link,new object[]{7});
     t.InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,link,null);
    } finally { Release(link); Release(shell); }
    // The saved shortcut is read back, so a Save that did not store this executable as the target
    // is reported as a failure.
    if(!Enabled) throw new IOException("登录启动项未能正确保存。");
   } else if(File.Exists(ShortcutPath)) {
    // A timestamp plus a GUID makes each backup name unique, so repeated disables never collide in
    // File.Move.
    Directory.CreateDirectory(backupDirectory); string backup=Path.Combine(backupDirectory,"startup-disabled-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N")+".lnk");
    File.Move(ShortcutPath,backup);
   }
  }
 }
}
