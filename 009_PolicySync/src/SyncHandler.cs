using System;
using Microsoft.Win32;

namespace PolicySync
{
    public class SyncHandler
    {
        /// <summary>
        /// The agent's install folder, as PolicyAPI's ClientInstallDir finds it: the registry WinClient
        /// Path (with \SWD for the Quamenia\EPM Agent layout), else the current directory.
        /// </summary>
        public static string GetClientInstallDir
        {
            get
            {
                try
                {
                    RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\WinClient", false);
                    if (myKey == null)
                        return System.Environment.CurrentDirectory;
                    string path = Convert.ToString(myKey.GetValue("Path"));
                    myKey.Close();
                    if (path.IndexOf("Quamenia\\EPM Agent") > 0)
                    {
                        path = path.TrimEnd(new char[] { '\\' });
                        path += @"\SWD";
                    }
                    return path;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }
    }
}
