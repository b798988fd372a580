/*
 * Helpers that check for running processes by name fragment and find the folder where 32-bit
 * programs are installed.
 */
using System;
using System.Linq;
using System.Diagnostics;

namespace PolicyData
{
    public class Utilities
    {
        #region Public Methods

        public static bool IsAnyProcessRunningInList(params string[] list)
        {
            try
            {
                var runningProcesses = Process.GetProcesses();
                // Each entry is a substring test against the lowercased process name, so "note"
                // matches "Notepad", while an entry holding capitals finds nothing. An empty list
                // gives false.
                var items = list.Where(ldp => runningProcesses.Any(p => p.ProcessName.ToLowerInvariant().Contains(ldp)));
                return items.Count() > 0;
            }
            catch (Exception e)
            {
                new RollingLog().Log("Utilities.IsAnyProcessRunningInList: Got an error trying to determine if processes are running, error was: [" + e.ToString() + "]");
                return false; // Not sure if anything is running
            }
        }

        #endregion Public Methods

        #region Public Properties

        public static string ProgramFilesX86Directory
        {
            get
            {
                // On a 64-bit OS the x86 folder holds 32-bit programs; on a 32-bit OS that role
                // falls to the plain Program Files folder.
                if (Environment.Is64BitOperatingSystem)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                }
                else
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                }
            }
        }

        #endregion Public Properties
    }
}
