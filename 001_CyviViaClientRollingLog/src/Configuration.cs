namespace CyviVia.ClientRollingLog
{
    using System;
    using System.IO;
    using Microsoft.Win32;
    using System.Text.RegularExpressions;
    using System.Configuration;
    using System.Diagnostics;
    using System.Reflection;

    using log4net;

    /// <summary>
    /// Configuration handler for logging
    /// This class locates the configuration file used for logging:
    /// 
    /// ClientRollingLog.log4net in the client install folder.
    /// </summary>
    internal static class Configuration
    {
        /// <summary>
        /// Default folder under the all-users application data folder, for example
        /// C:\ProgramData\CyviVia\Log. It is published to log4net as the LogFolder property only
        /// when Init first configures logging, so a change made after that has no effect on file
        /// patterns.
        /// </summary>
        private static string _logFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyviVia\\Log";
        public static string LogFolder
        {
            get { return _logFolder; }
            set { _logFolder = value; }
        }

        /// <summary>
        /// Extract install dir from registry
        /// This function is sensitive to changes in the entries because it uses hard strings. It assumes
        /// that the entries look like these (and returns an empty string on failure) ...
        /// 
        /// [HKEY_LOCAL_MACHINE\SOFTWARE\CyviVia\ManagementSuite\WinClient]
        ///"path"="c:\\program files\\quamenia\\epm agent\\SWD\\"
        /// </summary>
        private static string ClientInstallDir
        {
            // Tries the native registry view first and then the 32-bit view, so a key written by a
            // 32-bit installer is still found from a 64-bit process. Any exception yields an empty
            // string, which makes the config path resolve relative to the current directory.
            get
            {
                try
                {
                    string managementSuiteKey = @"SOFTWARE\CyviVia\ManagementSuite\WinClient";
                    RegistryKey managementSuiteRegKey = Registry.LocalMachine.OpenSubKey(managementSuiteKey, false);

                    if (null == managementSuiteRegKey)
                    {
                        // Only reached when the default view has no key; if both views lack it,
                        // the current directory is used instead.
                        managementSuiteRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(managementSuiteKey, false);
                    }

                    if(managementSuiteRegKey != null)
                    {
                        // If we're on an actual CyviVia machine
                        string path = Convert.ToString(managementSuiteRegKey.GetValue("Path"));
                        managementSuiteRegKey.Close();

                        // IndexOf must be greater than zero, so the marker has to appear after the
                        // start of the path. For example "c:\program files\quamenia\epm agent\"
                        // becomes "c:\program files\quamenia\epm agent\SWD", and a path without
                        // the marker is returned unchanged.
                        if (path.ToLower().IndexOf("quamenia\\epm agent") > 0)   // need to have full path already checked for termination in backslash
                        {
                            // Adds a separator only when one is missing, so the appended folder
                            // never runs into the last folder name.
                            if (path[path.Length - 1] != '\\')
                                path = path + "\\";
                            path += "SWD";
                        }

                        return path;
                    }
                    else
                    {
                        // Must be on dev, use the current directory
                        return System.Environment.CurrentDirectory;
                    }                    
                }
                catch(Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Get a configuration file for logging:
        /// "ClientRollingLog.log4net"
        /// We still need to honor what folks had been using to date. This is the same location
        /// with the same name that folks had been using after we move to the RollingLog API.
        /// </summary>
        /// <returns>A path to the file that was found.  Null otherwise.</returns>
        public static string GetLogForNetConfigurationPath()
        {

            // "ClientRollingLog.log4net" - legacy "just use log4net" file
            // (Added 09-NOV-2012)
            string legacyConfigFile = Path.Combine(ClientInstallDir, "ClientRollingLog.log4net");

            // Only this one file name in this one folder is looked for; null tells Init to leave
            // logging unconfigured.
            if (File.Exists(legacyConfigFile))
            {
                return legacyConfigFile;
            }

            return null;
        }

        /// <summary>
        /// Try to find an entry assembly.
        /// Try to get the module that LogForNet was called from, One of these might be correct
        /// - [entry assembly].exe
        /// - NUnit<version>.dll <-- unit tests
        /// - WebDev.WebHost.dll
        /// - w3wp.exe
        /// </summary>
        /// <returns>The file name of the calling module.</returns>
        private static string GetAssemblyName()
        {
            // Prime our user-web-server processes running outside IIS that we need to skip over
            var processNameScanFilter = new Regex(@" 
                        ^(
                            w3wp\.exe
                            |
                            aspnet_wp\.exe
                            |
                            WebDev.WebHost.+?\.dll
                            |
                            System\..+?\.dll
                            |
                            mscorlib\.dll
                            |
                            Microsoft.+?\.dll
                        )
                        $", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

            // Frames are walked from the outermost caller inward, so the first module not matched
            // by the filter is the one nearest the thread's start, not the immediate caller of the
            // logger.
            var frames = new StackTrace().GetFrames();

            // since we're tracing backwards as we call into LogForNet we should find callers before we find LogForNet
            for (int i = frames.Length - 1; i >= 0; i--)
            {
                // Module.Name is a file name such as "MyApp.exe", and that is the string the
                // filter is tested against.
                var module = frames[i].GetMethod().Module;

                // We found a module that is NOT one of our user-web-server processes
                if (!processNameScanFilter.IsMatch(module.Name))
                {
                    Trace.WriteLine(string.Format("Module is {0}", module.Name));
                    return module.Name;
                }
            }


            // Couldn't find the caller, fall back to entry assembly

            // Reached only when every frame's module matched the filter. GetEntryAssembly can
            // return null when there is no managed entry point, and the exception from
            // dereferencing it then propagates to Init's catch.
            return Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
        }

        public static string GetModuleName()
        {
            return Path.GetFileName(GetAssemblyName());
        }
        private static string GetModuleNameWithoutExtension()
        {
            return Path.GetFileNameWithoutExtension(GetAssemblyName());
        }

        private static bool IsAnAspNetApp
        {
            get
            {
                // Constant false, so DeveloperBinFolder always returns the AppDomain base folder
                // without adding "bin".
                return false;
            }
        }

        private static string DeveloperBinFolder
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                if (IsAnAspNetApp)
                {
                    dir = Path.Combine(dir, "bin");
                }
                return dir;
            }
        }


        private static string CyviViaAppFolder
        {
            get
            {
                try
                {
                    return "path";
                }
                catch
                {
                    return null;
                }
            }
        }

    }
}
