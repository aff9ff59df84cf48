/*
 * Stores AppSettings as a JSON file in one folder. Load checks the file twice: first as a loose
 * dictionary, to require every key with the right JSON type, then as a typed AppSettings passed
 * through Validate. When any check fails, Load returns default settings and puts the reason in
 * Warning instead of throwing. Save validates, writes a temporary file next to the target and then
 * swaps it in, keeping the old file as a backup.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
namespace DorteLor {
 public sealed class SettingsStore {
  /// <summary>
  /// Warning is cleared at the start of each Load and after each successful Save, and holds the
  /// reason when Load fell back to defaults.
  /// </summary>
  readonly string folder; public string Warning { get; private set; }
  public SettingsStore(string directory) { folder=Path.GetFullPath(directory); }
  public string SettingsPath { get { return Path.Combine(folder,"settings.json"); } }
  /// <summary>
  /// Throws InvalidDataException for any schema other than 1, a Target outside 0 to 100 inclusive,
  /// over-long device strings, or locking enabled without an endpoint; Save calls it first, so a
  /// bad object never reaches disk.
  /// </summary>
  public static void Validate(AppSettings value) {
   if(value==null||value.SchemaVersion!=1) throw new InvalidDataException("不支持的设置版本。");
   if(value.Target<0||value.Target>100) throw new InvalidDataException("音量必须在0至100之间。");
   if((value.EndpointId!=null&&value.EndpointId.Length>4096)||(value.DeviceName!=null&&value.DeviceName.Length>1024)) throw new InvalidDataException("设备信息过长。");
   if(value.Enabled&&string.IsNullOrWhiteSpace(value.EndpointId)) throw new InvalidDataException("开启锁定需要明确的输出设备。");
  }
  public AppSettings Load() {
   Warning=null; if(!File.Exists(SettingsPath)) return new AppSettings();
   try {
    // The 32 KB cap is checked before reading, so an oversized file is never loaded into memory.
    if(new FileInfo(SettingsPath).Length>32768) throw new InvalidDataException("设置文件过大。");
    string text=File.ReadAllText(SettingsPath,Encoding.UTF8); var serializer=new JavaScriptSerializer();
    // A JSON object becomes a dictionary here; an array or scalar fails the as-cast, becomes null
    // and is rejected below.
    var raw=serializer.DeserializeObject(text) as System.Collections.Generic.Dictionary<string,object>;
    string[] required={"SchemaVersion","EndpointId","DeviceName","Target","Enabled","StartHidden","CloseToTray"};
    if(raw==null) throw new InvalidDataException("设置必须是完整对象。");
    foreach(string key in required) if(!raw.ContainsKey(key)) throw new InvalidDataException("设置缺少字段："+key);
    // These checks run on the raw values because the typed deserialize leaves missing members at
    // their defaults; for example, a Target written as 50.5 does not arrive as an int and fails
    // here.
    if(!(raw["SchemaVersion"] is int)||!(raw["Target"] is int)||!(raw["Enabled"] is bool)||!(raw["StartHidden"] is bool)||!(raw["CloseToTray"] is bool)||(raw["EndpointId"]!=null&&!(raw["EndpointId"] is string))||(raw["DeviceName"]!=null&&!(raw["DeviceName"] is string))) throw new InvalidDataException("设置字段类型不正确。");
    // Any exception from the size check through Validate is caught: the file on disk stays
    // untouched, defaults are returned and the message is appended to Warning.
    AppSettings value=serializer.Deserialize<AppSettings>(text); Validate(value); return value;
   } catch(Exception error) { Warning="设置无法读取，已安全暂停。原文件未覆盖；确认设置后可重新保存。"+error.Message; return new AppSettings(); }
  }
  public void Save(AppSettings value) {
   Validate(value); Directory.CreateDirectory(folder);
   // The random name in the same folder keeps the later Replace or Move on one volume, and
   // CreateNew fails rather than reuse an existing file.
   string temp=Path.Combine(folder,".settings-"+Guid.NewGuid().ToString("N")+".tmp");
   try {
    byte[] bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
    // Flush(true) pushes the bytes to disk before the swap, so the file moved into place is
    // complete.
    using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
    // File.Replace needs an existing destination and keeps the prior file as
    // settings.previous.json; Move is used only for the first save.
    if(File.Exists(SettingsPath)) File.Replace(temp,SettingsPath,Path.Combine(folder,"settings.previous.json")); else File.Move(temp,SettingsPath);
    Warning=null;
   } finally { if(File.Exists(temp)) File.Delete(temp); }
  }
 }
}
