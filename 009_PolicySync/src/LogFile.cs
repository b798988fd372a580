/*
 * Finds client log files and either reads one as text or bundles many into a zip that is written
 * to standard output as Base64. A caller first sets the shared _path with SetPathByType (a known
 * log name) or SetPathByFileName (a file searched across several folders), then calls ReadContent,
 * which opens whatever _path last held. The bulk methods gather .log files from several roots, or
 * every file from the DebugLog folder, and copy them flat into a temporary folder under the
 * install dir's Data folder. They then zip that folder with SharpZipLib's FastZip, stream the
 * Base64 text to stdout and delete both the folder and the zip. Failures are logged through
 * RollingLog rather than thrown, except in ReadContent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviVia.ClientRollingLog;
using ICSharpCode.SharpZipLib.Zip;

namespace PolicySync
{
    /// <summary>
    /// Instances come only from GetInstance, and each call gives a new object with its own empty
    /// _path.
    /// </summary>
    class LogFile
    {
        /// <summary>
        /// Holds the path chosen by the last SetPathBy call. An unknown type in SetPathByType
        /// leaves it unchanged, and a failed SetPathByFileName leaves the last candidate it tried
        /// in it.
        /// </summary>
        private string _path = string.Empty;

        public static LogFile GetInstance()
        {
            return new LogFile();
        }

        private LogFile()
        {
        }

        /// <summary>
        /// Cuts the install dir after its last backslash and appends "Shared Files", which gives a
        /// sibling folder: C:\A\B\Client becomes C:\A\B\Shared Files. With a trailing backslash,
        /// C:\A\B\Client\ becomes C:\A\B\Client\Shared Files. With no backslash at all, LastIndexOf
        /// gives -1 and the result is just the relative name "Shared Files".
        /// </summary>
        private string GetSharedFilesDir
        {
            get {
                string sharedFilesDir = PolicySync.SyncHandler.GetClientInstallDir;
                sharedFilesDir = sharedFilesDir.Substring(0, sharedFilesDir.LastIndexOf("\\") + 1) + "Shared Files";
                return sharedFilesDir;
            }
        }

        /// <summary>
        /// Prefers the per-task log, for example Data\sdclient_task42.log for task 42. It falls
        /// back to Data\sdclient.log without checking that the fallback exists.
        /// </summary>
        private string GetSDClientLogPath(int taskId)
        {
            string sdclientPath = System.IO.Path.Combine(SyncHandler.GetClientInstallDir, string.Format("Data\\sdclient_task{0}.log", taskId));
            if (File.Exists(sdclientPath))
                return sdclientPath;
            else
                return System.IO.Path.Combine(SyncHandler.GetClientInstallDir, "Data\\sdclient.log");
        }

        /// <summary>
        /// Maps a fixed, case-sensitive type name to a full path in _path and returns true. An
        /// unrecognized name returns false and leaves _path as it was. taskId is used only by
        /// "sdclient". Any exception while building the path, for example from a null install dir,
        /// is logged and gives false.
        /// </summary>
        public bool SetPathByType(string logType, int taskId)
        {

            try
            {
                switch (logType)
                {
                    case "currentdownloads":
                        _path = SyncHandler.GetClientInstallDir;
                        // The match is on the lower-cased install dir and must start past index 0.
                        // When it matches, "\.." puts the log in the install dir's parent folder
                        // rather than in the install dir itself.
                        if (_path.ToLower().IndexOf("quamenia\\epm agent") > 0)
                        {
                            _path += "\\..";
                        }
                        _path += "\\CurrentDownloads.log";
                        break;
                    case "inventory":
                        // The inventory, localscheduler and policysync types resolve under a Log
                        // folder in CommonApplicationData, and vulscan resolves under its own
                        // folder there. None of these cases checks that the file exists.
                        _path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyviVia\\Log\\ldiscn32.log";
                        break;
                    case "localscheduler":
                        _path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyviVia\\Log\\localsch.log";
                        break;
                    case "policysync":
                        _path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyviVia\\Log\\policysync.exe.log";
                        break;
                    case "sdclient":
                        _path = GetSDClientLogPath(taskId);
                        break;
                    case "vulscan":
                        _path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\vulscan\\vulscan.log";
                        break;
                    case "servicehost":
                        // The servicehost and proxyhost logs are looked for in the Shared Files
                        // folder beside the install dir.
                        _path = Path.Combine(this.GetSharedFilesDir, "servicehost.log");
                        break;
                    case "proxyhost":
                        _path = Path.Combine(this.GetSharedFilesDir, "proxyhost.log");
                        break;
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("SetPathByType: exception - {0}", ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when path exists as a file and its full, normalized form starts with baseDir's
        /// full form plus one separator. Normalizing resolves ".." segments, so a fileName like
        /// "..\x.log" that climbs out of baseDir fails the prefix test. The comparison ignores
        /// case, an empty base means the current directory, and any exception from invalid
        /// characters or path length gives false.
        /// </summary>
        private static bool IsExistingFileUnder(string baseDir, string path)
        {
            try
            {
                // Trimming and then re-adding one separator turns both "C:\Log" and "C:\Log\" into
                // "C:\Log\". This also stops C:\Log from matching C:\Logs\a.log.
                string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase) && File.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries candidate folders in a fixed order and stops at the first one that holds fileName
        /// as an existing file inside it; on success _path holds that match. Order decides which
        /// file wins when a name exists in several places: the two Log folders, then vulscan, then
        /// the install dir's parent (agent layout only), the install dir, its Data folder,
        /// Inventory\Data (agent layout only) and finally Shared Files.
        /// </summary>
        public bool SetPathByFileName(string fileName)
        {
            string baseDir;

            // try Quamenia logs folder
            baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Quamenia\\Log\\";
            _path = baseDir + fileName;
            if (IsExistingFileUnder(baseDir, _path))
                return true;

            // try CyviVia logs folder
            baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyviVia\\Log\\";
            _path = baseDir + fileName;
            if (IsExistingFileUnder(baseDir, _path))
                return true;

            // try vulscan folder
            baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\vulscan\\";
            _path = baseDir + fileName;
            if (IsExistingFileUnder(baseDir, _path))
                return true;

            // check if its in the Quamenia client directory
            _path = SyncHandler.GetClientInstallDir;
            if (_path.ToLower().IndexOf("quamenia\\epm agent") > 0)
            {
                _path += "\\..";
            }
            // baseDir keeps the raw "\.." form, but IsExistingFileUnder normalizes both sides, so
            // the parent folder becomes the allowed root.
            baseDir = _path;
            _path = _path + "\\" + fileName;
            if (IsExistingFileUnder(baseDir, _path))
                return true;

            // check if its in the CyviVia client directory
            baseDir = SyncHandler.GetClientInstallDir;
            _path = Path.Combine(baseDir, fileName);
            if (IsExistingFileUnder(baseDir, _path))
                return true;

            // check if its in the data folder
            baseDir = SyncHandler.GetClientInstallDir + "\\Data\\";
            _path = Path.Combine(baseDir, fileName);
            if (IsExistingFileUnder(baseDir, _path))
                return true;

            // check if its in the inventory folder
            _path = SyncHandler.GetClientInstallDir;
            // Inventory\Data is tried only for the agent layout. Otherwise _path is left as the
            // bare install dir until the next step overwrites it.
            if (_path.ToLower().IndexOf("quamenia\\epm agent") > 0)
            {
                baseDir = _path + "\\..\\Inventory\\Data\\";
                _path = Path.Combine(baseDir, fileName);
                if (IsExistingFileUnder(baseDir, _path))
                    return true;
            }

            // check if its in shared files folder
            baseDir = this.GetSharedFilesDir;
            _path = Path.Combine(baseDir, fileName);
            if (IsExistingFileUnder(baseDir, _path))
                return true;

            // otherwise its not here
            RollingLog.Log("SetPathByFileName: log file '{0}' does not exist", fileName);
            return false;
        }

        /// <summary>
        /// Reads the whole file at _path as text. Unlike the other public members it catches
        /// nothing, so a missing file or an empty _path throws to the caller.
        /// </summary>
        public string ReadContent()
        {
            using (TextReader reader = File.OpenText(_path))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Matches only *.log files, in dir and in all of its subfolders.
        /// </summary>
        private IEnumerable<string> GetLogFilesRecursive(string dir)
        {
            return GetFilesRecursive(dir, "*.log");
        }

        private IEnumerable<string> GetAllFilesRecursive(string dir)
        {
            return GetFilesRecursive(dir, "*.*");
        }

        /// <summary>
        /// The list is read here, so an exception raised by the enumeration, also in a subfolder, is
        /// logged and gives an empty list, so one bad folder does not stop collection from the others.
        /// </summary>
        private IEnumerable<string> GetFilesRecursive(string dir, string searchPattern)
        {
            try
            {
                RollingLog.Log("Getting files recursively under '{0}'", Path.Combine(dir, searchPattern));
                return Directory.EnumerateFiles(dir, searchPattern, SearchOption.AllDirectories).ToList();
            }
            catch (Exception ex)
            {
                RollingLog.Log("GetFilesRecursive: exception trying to enumerate files in directory '{0}': [{1}]", Path.Combine(dir, searchPattern), ex.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// Collects .log files from Shared Files, both Log folders, the whole install dir tree and
        /// the vulscan folder, in that order, then zips and emits them in one call.
        /// </summary>
        public void GetAndZipAllClientLogs()
        {
            try
            {
                RollingLog.Log("Getting all client logs...");
                List<string> logFilesToCopy = new List<string>();
                // A missing or unreadable root adds nothing, because GetFilesRecursive turns its
                // exception into an empty list.
                Action<string> addFilesRecursiveIfExists = (dir) => { logFilesToCopy.AddRange(GetLogFilesRecursive(dir)); };
                addFilesRecursiveIfExists(this.GetSharedFilesDir);
                addFilesRecursiveIfExists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Quamenia\\Log\\");
                addFilesRecursiveIfExists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyviVia\\Log\\");
                addFilesRecursiveIfExists(PolicySync.SyncHandler.GetClientInstallDir);
                addFilesRecursiveIfExists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\vulscan\\");

                GetAndZipAllClientLogsInternal(logFilesToCopy);
            }
            catch (Exception ex)
            {
                RollingLog.Log("GetAndZipAllClientLogs: Got an exception trying to get all client logs, exception was: [{0}]", ex.Message);
            }
        }

        /// <summary>
        /// Copies every listed file flat into Data\TempLogsDir, zips that folder without recursion
        /// into a GUID-named zip in Data, and writes the zip as one Base64 string to stdout.
        /// extensionFilter becomes a FastZip file-name regex: "log" gives .*\.(log)$. A null or
        /// empty filter gives no regex, so every file in the folder is zipped.
        /// </summary>
        internal void GetAndZipAllClientLogsInternal(List<string> logFilesToCopy, string extensionFilter = "log")
        {
            string tempLogDir = null;
            string dataFileName = null;
            try
            {
                //copy log files to temporary directory
                tempLogDir = Path.Combine(SyncHandler.GetClientInstallDir, "Data\\TempLogsDir");
                // A folder left over from an earlier run is reused, and any files still in it go
                // into the zip too.
                if (!Directory.Exists(tempLogDir))
                    Directory.CreateDirectory(tempLogDir);

                logFilesToCopy.ForEach(log => {
                    // Only the file name is kept, so same-named logs from different folders land
                    // on one target. Because overwrite is true, the copy made last wins.
                    File.Copy(log, Path.Combine(tempLogDir, Path.GetFileName(log)), true);
                });

                //zip up temporary folder and write to stdout
                dataFileName = Path.Combine(Path.Combine(SyncHandler.GetClientInstallDir, "Data"), Guid.NewGuid().ToString() + ".zip");
                // The filter is lower-cased and inserted as is, so "log|txt" would give
                // .*\.(log|txt)$.
                string fileExtensionRegEx = string.IsNullOrEmpty(extensionFilter) ? null : string.Format(".*\\.({0})$", extensionFilter.ToLower());
                RollingLog.Log("Creating a zip file with file filter '{0}'...", string.IsNullOrEmpty(fileExtensionRegEx) ? "" : fileExtensionRegEx);

                FastZip fz = new FastZip();
                fz.CreateZip(dataFileName, tempLogDir, false, fileExtensionRegEx);

                //send to stdout
                using (StreamWriter writer = new StreamWriter(Console.OpenStandardOutput()))
                {
                    // The whole zip is read into memory and encoded at once. AutoFlush and Close
                    // push all the text out before the finally block deletes the zip, and closing
                    // the writer also closes the standard output stream it wraps.
                    byte[] b = File.ReadAllBytes(dataFileName);
                    writer.AutoFlush = true;
                    writer.Write(Convert.ToBase64String(b));
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("GetAndZipAllClientLogsInternal: Got an exception trying to get all logs, exception was: [{0}]", ex.Message);
            }
            finally
            {
                // Also after a failed copy, zip or write, so no copies are left for the next run.
                if (Directory.Exists(tempLogDir))
                    Directory.Delete(tempLogDir, true);

                //cleanup zip
                if (File.Exists(dataFileName))
                    File.Delete(dataFileName);
            }
        }

        /// <summary>
        /// Gathers every file of any extension under DebugLog, recursively, and passes a null
        /// filter so the zip keeps all of them. The copy step flattens the subfolder structure.
        /// </summary>
        public void GetAndZipAllDebugLogs()
        {
            try
            {
                string debugLogDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyviVia\\DebugLog\\";
                RollingLog.Log("Getting all debug logs from '{0}'...", debugLogDirectory);
                List<string> logFilesToCopy = new List<string>();
                Action<string> addFilesRecursiveIfExists = (dir) => { logFilesToCopy.AddRange(GetAllFilesRecursive(dir)); };
                addFilesRecursiveIfExists(debugLogDirectory);

                GetAndZipAllClientLogsInternal(logFilesToCopy, null);
            }
            catch (Exception ex)
            {
                RollingLog.Log("GetAndZipAllDebugLogs: Got an exception trying to get all debug logs, exception was: [{0}]", ex.Message);
            }
        }
    }
}
