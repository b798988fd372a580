/*
 * Creates or removes a shell shortcut to an executable under the install directory, as chosen by
 * command-line options. processArgs must run first: it sets the static flags and shortcutFolder,
 * which Main then reads to decide between adding a shortcut, removing one, or sweeping every known
 * location. AddShortcut and RemoveShortcut both act on whatever folder shortcutFolder holds at the
 * moment of the call, through ShortCutLocation.
 */
using IWshRuntimeLibrary;
using System;
using System.IO;
using System.Linq;

namespace customdataformscreateshortcut
{
    class Program
    {
        /// <summary>
        /// Set only by processArgs and read once by Main.
        /// </summary>
        static bool uninstall = false;
        static bool removeAll = false;
        /// <summary>
        /// Shared target folder read by ShortCutLocation, AddShortcut and RemoveShortcut; RemoveAll
        /// reassigns it between calls so it can reuse RemoveShortcut for each location.
        /// </summary>
        static string shortcutFolder = "";
        /// <summary>
        /// Environment variables stay unexpanded until GetInstallDir runs; the trailing backslash
        /// matters because applicationPath appends relative paths with no separator.
        /// </summary>
        static string _installDir = "%ProgramFiles%\\Quamenia\\EPM Agent\\";
        static string _installDir64 = "%ProgramW6432%\\Quamenia\\EPM Agent\\";

        private static string GetInstallDir()
        {
            return GetInstallDir(_installDir);
        }

        private static string GetInstallDir64()
        {
            return GetInstallDir(_installDir64);
        }

        private static string GetInstallDir(string path)
        {
            // Variables not defined in the environment are left in the text as written, and the
            // resulting directory is not checked for existence.
            string installDir = Environment.ExpandEnvironmentVariables(path);
            if (string.IsNullOrEmpty(installDir))
            {
                installDir = "";
            }

            return installDir;
        }

        private static string applicationPath(string relativeExePath)
        {
            // Plain concatenation: "SWD" becomes the expanded install directory followed directly
            // by SWD, which works only because _installDir ends in a backslash.
            return GetInstallDir() + relativeExePath;
        }

        private static string ShortCutLocation
        {
            get
            {
               // Recomputed on every read, so it follows later changes to shortcutFolder; with an
               // empty folder Path.Combine returns the bare file name, which is a relative path.
               return Path.Combine(shortcutFolder, ElbeTia.Properties.Resources.ShortcutName + ".lnk");
            }
        }

        private static void AddShortcut()
        {
            string applicationLocation = applicationPath(@"SWD\IxneVo.exe");

            // The program group folder may not exist on first install, and Save would fail without
            // it. A common folder Mono does not know is "", which leaves the shortcut in the current folder.
            if(shortcutFolder != "" && !Directory.Exists(shortcutFolder))
            {
                Directory.CreateDirectory(shortcutFolder);
            }

            // Creates the Windows Script Host shell through the interop's CoClass (its CLSID
            // 72C24DD5-D70A-438B-8A42-98424B88AFB8).
            WshShell shell = new WshShell();
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(ShortCutLocation);

            shortcut.Description = ElbeTia.Properties.Resources.ShortcutDescription;
            shortcut.TargetPath = applicationLocation;
            // Points at the folder holding the target executable, written without a trailing
            // backslash.
            shortcut.WorkingDirectory = applicationPath("SWD");
            shortcut.Save();
        }

        private static void RemoveShortcut()
        {
            // A missing shortcut is simply skipped, so removing from a location that never had one
            // does not raise an error.
            if(System.IO.File.Exists(ShortCutLocation))
            {
                System.IO.File.Delete(ShortCutLocation);
            }

            // Delete the folder if we are in a group folder and it is empty
            if (System.IO.Directory.Exists(shortcutFolder) && shortcutFolder.Contains("Quamenia Management"))
            {
                // Files and subfolders are counted, so a group folder holding only subfolders stays.
                if (System.IO.Directory.GetFileSystemEntries(shortcutFolder).Count() == 0)
                {
                    // This is a non-recursive delete, which fits the emptiness check above.
                    System.IO.Directory.Delete(shortcutFolder);
                }
            }
        }

        private static void RemoveAll()
        {
            // Each step reassigns shortcutFolder before calling RemoveShortcut, covering the
            // desktop, the program group and the start menu root, which are the same three folders
            // processArgs can select.
            shortcutFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);
            RemoveShortcut();
            shortcutFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu), "Programs", "Quamenia Management");
            RemoveShortcut();
            shortcutFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu);
            RemoveShortcut();
        }

        private static void processArgs(string[] args)
        {
            // Defaults to the program group, so running with no options, or without a location
            // option, targets it.
            shortcutFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu), "Programs", "Quamenia Management");
            for (int i = 0; i < args.Count(); i++)
            {
                // Option names are matched case-insensitively; any unrecognised argument is
                // ignored.
                switch (args[i].ToLower())
                {
                    case "uninstall":
                        uninstall = true;
                        break;
                    case "remove_all":
                        removeAll = true;
                        break;
                    case "location":
                        // The value after "location" is matched case-sensitively, unlike the
                        // option names, and an unknown or missing value falls back to the program group.
                        switch (i + 1 < args.Length ? args[i+1] : "")
                        {
                            case "InstallDesktopShortCut":
                                shortcutFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);
                                break;
                            case "InstallToProgramGroup":
                                shortcutFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu), "Programs", "Quamenia Management");
                                break;
                            case "InstallToStartMenu":
                                shortcutFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu);
                                break;
                            default:
                                shortcutFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu), "Programs", "Quamenia Management");
                                break;
                        }

                        // Skips the consumed value; if location was the last argument, this moves
                        // i past the end and the loop stops.
                        i++;
                        break;
                }
            }
        }

        static void Main(string[] args)
        {
            processArgs(args);

            // remove_all takes precedence over uninstall; when neither option is given, a shortcut
            // is installed.
            if(removeAll)
            {
                RemoveAll();
            }
            else if (!uninstall)
            {
                AddShortcut();
            }
            else
            {
                RemoveShortcut();
            }
        }
    }
}
