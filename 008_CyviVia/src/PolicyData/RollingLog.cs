using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace PolicyData
{
	/// <summary>
	/// This class takes the place of calling directly into the ClientRollingLog.dll.  Loading the dll dynamically in this fashion
	/// allows the application to start even if it can't load all of the dlls.
    /// 
    /// The behavior is that if an exception locating the DLL or Class is handled by doing nothing
	/// </summary>
	internal class RollingLog {
		private Type myType;

		public RollingLog () {
			Assembly myAssembly = null;
			// The DLL is looked up beside the process executable, not beside this assembly.
			string entryDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			try {
				myAssembly = Assembly.LoadFrom(Path.Combine(entryDir,"ClientRollingLog.dll"));
			} catch {
				this.myType = null;
			}
			if (myAssembly == null) {
                // do nothing no logged errors
				return;
			}
			// GetType returns null when the class is absent, which silently disables logging.
			this.myType = myAssembly.GetType("CyviVia.ClientRollingLog.RollingLog");
		}

		public void Log(string logData, params object [] args) {
			if (this.myType == null) {
                // do nothing no exception
				return;
			}
			// Log is called as a static method with the format string and the argument array;
			// exceptions from the logger are not caught here.
			this.myType.InvokeMember("Log", BindingFlags.InvokeMethod, null, this.myType, new object [] {logData, args});
		}
	}
}
