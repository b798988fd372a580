// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary, the COM interop of
// wshom.ocx): only the members 007 (customdataformscreateshortcut) calls. The shell creates a
// shortcut object for a path; Save writes the shortcut file there in plain text form
// (a "[Shortcut]" section of Name=value lines), not the binary Windows .lnk layout.
using System.IO;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    // As in the interop assembly: "new WshShell()" creates the class named by CoClass.
    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), CoClass(typeof(WshShellClass))]
    public interface WshShell
    {
        object CreateShortcut(string PathLink);
    }

    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    [Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"), ClassInterface(ClassInterfaceType.None)]
    public class WshShellClass : WshShell
    {
        public virtual object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    public class WshShortcut : IWshShortcut
    {
        readonly string fullName;

        public WshShortcut(string fullName)
        {
            this.fullName = fullName;
        }

        public string Description { get; set; } = "";
        public string TargetPath { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";

        /// <summary>Writes the shortcut file; like the host's, fails when its folder does not exist.</summary>
        public void Save()
        {
            File.WriteAllText(fullName, "[Shortcut]\r\nTargetPath=" + TargetPath + "\r\nWorkingDirectory=" + WorkingDirectory + "\r\nDescription=" + Description + "\r\n");
        }
    }
}
