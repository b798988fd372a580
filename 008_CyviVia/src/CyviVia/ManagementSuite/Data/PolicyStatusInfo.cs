/*
 * Records the progress and outcome of one policy task (download, install status, return code, run
 * time and deferrals) and stores it as XML in a ".stat" file beside the policy file. LoadFromFile
 * and ToStatusFile both go through GetStatusPath. That method derives the status file name from
 * the policy path and, when an older status file for the same task number still has "._" in its
 * name, renames it to the derived name. Equality compares every property, and IsEmpty compares
 * against the defaults set by the private constructor.
 */
using System;
using System.IO;
using System.Linq;

namespace CyviVia.ManagementSuite.Data
{
    public class PolicyStatusInfo : IEquatable<PolicyStatusInfo>
    {
        #region Enums

        public enum InstStatus
        {
            UNKNOWN = 0,
            WORKING = 1,
            DOWNLOADING = 2,
            INSTALLING = 3,
            SUCCESS = 4,
            FAILED = 5,
            CANCELED = 6,
            DEFERED = 7,
            FAILED_EXCEPTION = 8,
            IN_REBOOT = 9,
            // The states below have no number in any file; they are numbered from 10 so that they
            // collide neither with 0-9 above nor with the -1 the agent writes first.
            INPROGRESS = 10,
            NOT_APPLICABLE = 11,
            WAITING = 12,
            CANCELING = 13,
            COMPLETED = 14,
            PENDING = 15,
            QUEUED = 16
        }

        #endregion Enums

        #region Public Properties

        public int TaskIdn { get; set; }

        public int DownloadPercentage { get; set; }

        public Int64 TotalDownloadSize { get; set; }
        
        /// <summary>
        /// Holds an InstStatus value as a plain int, so values outside the enum can also be stored.
        /// </summary>
        public int Status { get; set; }

        public string Result { get; set; }

        public int ReturnCode { get; set; }

        public int CurrentInstallingPackage { get; set; }

        public Int64 LastRunTime { get; set; }

        public int Deferrals { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// The only way to get an instance from outside, since the constructor is private; every
        /// instance starts from the defaults set there.
        /// </summary>
        public static PolicyStatusInfo GetInstance()
        {
            return new PolicyStatusInfo();
        }

        public bool Equals(PolicyStatusInfo other)
        {
            if (other == null)
            {
                return false;
            }

            return TaskIdn == other.TaskIdn &&
                DownloadPercentage == other.DownloadPercentage &&
                TotalDownloadSize == other.TotalDownloadSize &&
                Status == other.Status &&
                Result == other.Result &&
                ReturnCode == other.ReturnCode &&
                CurrentInstallingPackage == other.CurrentInstallingPackage &&
                LastRunTime == other.LastRunTime &&
                Deferrals == other.Deferrals;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // The exact types must match, so an object of a derived type never equals a base
            // instance.
            if (this.GetType() != obj.GetType())
            {
                return false;
            }
            return Equals(obj as PolicyStatusInfo);
        }

        public override int GetHashCode()
        {
            // Built from fields that Equals compares, so equal objects give equal codes.
            return TaskIdn ^ (Status << 16) ^ LastRunTime.GetHashCode();
        }

        public bool IsEmpty()
        {
            // True only when every compared property still has its constructor default: TaskIdn,
            // ReturnCode and CurrentInstallingPackage are -1, Status is UNKNOWN, Result is empty
            // and the rest are 0.
            return this.Equals(GetInstance());
        }

        public static PolicyStatusInfo LoadFromFile(string path)
        {
            try
            {
                string statuspath = GetStatusPath(path);
                return PolicySerialization.FromFile<PolicyStatusInfo>(statuspath);
            }
            catch
            {
                // Any failure in finding, converting or parsing the file gives null, and a missing
                // file also gives null through FromFile.
                return null;
            }
        }
        public bool ToStatusFile(string path)
        {
            try
            {
                string statuspath = GetStatusPath(path);
                // If serialization fails this text is empty, and the file is still overwritten
                // with it.
                string text = ToString();
                using (StreamWriter w = new StreamWriter(statuspath, false)) // intentionally left UTF-8
                {
                    w.Write(text);
                    w.Flush();
                    w.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                return false;
            }
        }
        #endregion Public Methods

        #region Private Methods

        private PolicyStatusInfo()
        {
            TaskIdn = -1;
            DownloadPercentage = 0;
            TotalDownloadSize = 0;
            Status = (int)InstStatus.UNKNOWN;
            ReturnCode = -1;
            CurrentInstallingPackage = -1;
            Result = string.Empty;
            Deferrals = 0;
        }


        static string TaskId(string policy)
        {
            // For example, "CP.12.Name._ab" splits on '.' into CP, 12, Name and _ab, and "12"
            // parses, so "12" is returned. Text without "CP.", or with a non-numeric second part,
            // gives an empty string.
            if (!policy.Contains("CP."))
            {
                return string.Empty;
            }

            var parts = policy.Split(new char[] { '.' });
            int i;
            if (Int32.TryParse(parts[1], out i))
            {
                return parts[1];
            }

            return string.Empty;
        }

        /// <summary>
        /// Cuts the file name at its last "._" and adds ".stat", so "CP.12.Name._ab" gives
        /// "CP.12.Name.stat". Without "._" it puts ".stat" in place of the extension, as the run
        /// writes it ("CP.12.177984b5bc7.xml" gives "CP.12.177984b5bc7.stat"); a .stat path stays.
        /// </summary>
        public static string StatusPath(string path)
        {
            var directoryPath = Path.GetDirectoryName(path);
            var policyFilename = Path.GetFileName(path);
            var idx = policyFilename.LastIndexOf("._");
            if (idx < 0)
            {
                if (path.EndsWith(".stat"))
                    return path;
                else
                    return Path.ChangeExtension(path, ".stat");
            }

            var statFilename = policyFilename.Substring(0, idx);
            statFilename += ".stat";

            return Path.Combine(directoryPath, statFilename);
        }

        //requires to have . in front of task number in policy name .CP.##.blah.blah
        static public string GetStatusPath(string path)
        {
            var statusPath = StatusPath(path);
            var taskId = TaskId(path);

            // For task 12 the pattern is "CP.12.*.stat", matched only in the policy file's own
            // directory.
            var searchPattern = String.Format("CP.{0}.*.stat", taskId);

            var files = Directory.EnumerateFiles(Path.GetDirectoryName(path), searchPattern, SearchOption.TopDirectoryOnly).ToList();

            // Only the first match is examined. If its path holds "._", it is moved to the derived
            // path unless that path already exists, in which case the old file is left in place
            // and the derived path is returned anyway.
            if (files.Count > 0 && files[0].Contains("._"))
            {
                if (!File.Exists(statusPath))
                {
                    File.Move(files[0], statusPath);
                }

                return statusPath;
            }

            return statusPath;
        }

        private string ToString()
        {
            // Serializes through PolicySerialization, which gives an empty string on failure.
            return PolicySerialization.ToString<PolicyStatusInfo>(this);
        }

        #endregion Private Methods
    }
}
