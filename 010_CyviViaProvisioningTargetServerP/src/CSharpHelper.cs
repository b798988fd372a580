using System;
using System.IO;
using System.Reflection;

using CyviVia.ClientRollingLog;

namespace CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary
{
    /// <summary>
    /// Helpers for PSE Provisioning actions
    /// </summary>
    public static class CSharpHelper
    {
        /// <summary>
        /// Rename the ProxyhostLibWrapper_x64.dll file if running on an 64-bit OS.  This is
        /// necessary because the ProxyhostLibWrapper.dll must match the bitness of the OS and there are
        /// several LD agent processes that all need to call the WAC function ld_messenger_send_proxy().
        /// </summary>
        /// <param name="sComponentName">Name of component for logging filtering</param>
        /// <returns>true if successfully renamed the ProxyhostLib, false if not or required</returns>
        public static bool RenameProxyhostLibWrapper(string sComponentName, out bool bRenamedX86File)
        {
            // The DLLs are looked up beside this assembly, not in the current working directory.
            string sLibPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            bRenamedX86File = false;

            bool bRenamedProxyhostLib = false;

            // On a 32-bit OS nothing is renamed, so both out values stay false and the caller has
            // nothing to restore.
            if (System.Environment.Is64BitOperatingSystem)
            {
                RollingLog.Log(String.Format("{0} detected x64 bit OS, so need to rename the ProxyhostLibWrapper_x64.dll", sComponentName));

                try
                {
                    // Without the _x64 file nothing is moved, so a second call after a successful
                    // swap returns false and leaves the swapped layout as it is.
                    if (File.Exists(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper_x64.dll")))
                    {
                        // The 32-bit wrapper is parked as _x86 first, because File.Move throws
                        // when the target name already exists.
                        if (File.Exists(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper.dll")))
                        {
                            File.Move(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper.dll"), System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper_x86.dll"));
                            // This is set before the x64 move, so if that move throws the caller
                            // still learns the x86 file was parked and can move it back.
                            bRenamedX86File = true;
                        }

                        // After this move the default name holds the 64-bit build, which is what
                        // processes loading ProxyhostLibWrapper.dll will get.
                        File.Move(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper_x64.dll"), System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper.dll"));
                        bRenamedProxyhostLib = true;
                    }
                }
                catch (Exception ex)
                {
                    RollingLog.Log(String.Format("{0}  had exception renaming the ProxyhostLibWrapper_x64.dll: {1} ", sComponentName, ex));
                }
            }
            else
            {
                RollingLog.Log(String.Format("{0} detected x86 bit OS, so skipping rename of the ProxyhostLibWrapper_x64.dll", sComponentName));
            }

            return bRenamedProxyhostLib;
        }

        /// <summary>
        /// Undo the rename of the ProxyhostLibWrapper*.dll files
        /// </summary>
        /// <param name="sComponentName">Name of component for logging filtering</param>
        public static void RestoreProxyhostLibWrapper(string sComponentName, bool bRestoreX86, bool bRestoreX64)
        {
            string sLibPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // The x64 restore runs first, because it frees the default name that the x86 restore
            // then fills again.
            if (bRestoreX64)
            {
                RollingLog.Log(String.Format("{0} restoring the ProxyhostLibWrapper_x64.dll", sComponentName));

                try
                {
                    // We're back from the task executor, restore the ProxyhostLibWrapper to original configuration for agent
                    if (File.Exists(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper.dll")))
                    {
                        RollingLog.Log(String.Format("{0} restoring ProxyhostLibWrapper.dll to ProxyhostLibWrapper_x64.dll", sComponentName));

                        // If there is a residual ProxyhostLibWrapper_x64.dll, delete it - we'll have created it when restoring the ProxyhostLibWrapper_x86.dll file
                        if (File.Exists(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper_x64.dll")))
                        {
                            RollingLog.Log(String.Format("{0} found residual ProxyhostLibWrapper_x64.dll file, so delete it", sComponentName));
                            File.Delete(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper_x64.dll"));
                        }

                        // This move happens only when the default name exists, so if no swap took
                        // place this branch does nothing.
                        File.Move(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper.dll"), System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper_x64.dll"));

                        if (!File.Exists(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper_x64.dll")))
                        {
                            RollingLog.Log(String.Format("{0} restore FAILED for ProxyhostLibWrapper_x64.dll", sComponentName));
                        }
                    }
                }
                catch (Exception ex)
                {
                    RollingLog.Log(String.Format("{0}  had exception restoring the ProxyhostLibWrapper_x64.dll: {1} ", sComponentName, ex));
                }
            }

            // This block runs even after the x64 block has failed, so the x86 file can still go
            // back under the default name.
            if (bRestoreX86)
            {
                RollingLog.Log(String.Format("{0} restoring the ProxyhostLibWrapper.dll", sComponentName));

                try
                {
                    // We're back from the task executor if it was used, restore the ProxyhostLibWrapper to original configuration for the x86-bit LD agent
                    if (File.Exists(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper_x86.dll")))
                    {
                        RollingLog.Log(String.Format("{0} restoring ProxyhostLibWrapper_x86.dll to ProxyhostLibWrapper.dll", sComponentName));

                        // If there is a residual ProxyhostLibWrapper.dll, delete it - we'll have created it when restoring the ProxyhostLibWrapper_x64.dll file
                        if (File.Exists(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper.dll")))
                        {
                            RollingLog.Log(String.Format("{0} found residual ProxyhostLibWrapper.dll file, so delete it", sComponentName));
                            File.Delete(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper.dll"));
                        }

                        File.Move(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper_x86.dll"), System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper.dll"));
                    }

                    // This check runs whether or not a move happened, so it also reports a missing
                    // default DLL when no _x86 file was parked.
                    if (!File.Exists(System.IO.Path.Combine(sLibPath, "ProxyhostLibWrapper.dll")))
                    {
                        RollingLog.Log(String.Format("{0} restore FAILED for ProxyhostLibWrapper.dll", sComponentName));
                    }
                }
                catch (Exception ex)
                {
                    RollingLog.Log(String.Format("{0}  had exception restoring the ProxyhostLibWrapper.dll: {1} ", sComponentName, ex));
                }
            }
        }
    }
}
