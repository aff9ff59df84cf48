using System.IO;
using System.Web.Script.Serialization;

namespace DorteLor
{
    // A plain stand-in for the Windows Script Host shell (WScript.Shell), built where the build
    // is not for Windows. A shortcut is saved as a small JSON file at the shortcut's path;
    // creating a shortcut for an existing file reads its saved values back.
    internal sealed class WshShell
    {
        public WshShortcut CreateShortcut(string path)
        {
            WshShortcut link = File.Exists(path) ? new JavaScriptSerializer().Deserialize<WshShortcut>(File.ReadAllText(path)) : new WshShortcut();
            link.FullName = path;
            return link;
        }
    }

    public sealed class WshShortcut
    {
        internal string FullName;
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public int WindowStyle { get; set; }

        public void Save() { File.WriteAllText(FullName, new JavaScriptSerializer().Serialize(this)); }
    }
}
