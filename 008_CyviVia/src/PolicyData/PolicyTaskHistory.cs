/*
 * Records the last run of each policy task with its package result and stores it as XML under a
 * TaskHistory root with Tasks/Task elements. AddEntry keeps one entry per task ID and package name
 * pair, while LoadHistory and SaveHistory move the whole record to and from a file and swallow any
 * failure.
 */
using System;
using System.Linq;
using System.Text;
using CyviVia.ManagementSuite.Data;
using System.Xml.Serialization;

namespace PolicyData
{
    /// <summary>
    /// Entry for the task history
    /// </summary>
    public class PolicyTaskHistoryEntry
    {
        public string TaskName { get; set; }                        //     string	    TaskName
        public int TaskId { get; set; }                             //     int	    TaskID
        public int TaskStatus { get; set; }                         //     int	    TaskStatus
        public long TaskLastRunTime { get; set; }                   //     long    TaskLastRunTime TimeT
        /// <summary>
        /// Converted from TaskLastRunTime on each read and kept out of the XML, so only the long
        /// value is stored.
        /// </summary>
        [XmlIgnore]
        public DateTime TaskLastRunTimeAsDateTime
        {
            get { return PolicyAPI.TimeTToDateTime(this.TaskLastRunTime); }
        }
        public string PackageName { get; set; }                     //     string  PackageName
        public int PackageReturnCode { get; set; }                  //     int     PackageReturnCode to the policy
        public int PackageId { get; set; }                          //     int     PackageId to the policy
        public int PackageType { get; set; }                        //     int     PackageType (status change, execute, etc.)
    }

    [XmlRoot("TaskHistory")]
    public class PolicyTaskHistory
    {
        [XmlArray("Tasks")]
        [XmlArrayItem("Task", typeof(PolicyTaskHistoryEntry))]
        public PolicyTaskHistoryEntry[] TaskHistory;

        public void AddEntry(PolicyTaskHistoryEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            if (this.TaskHistory == null)
            {
                this.TaskHistory = new PolicyTaskHistoryEntry[0];
            }

            // Drops any entry matching both TaskId and PackageName, then appends the new one; with
            // (5,"A") and (5,"B") stored, adding (5,"A") gives (5,"B"),(5,"A").
            var list = this.TaskHistory.Where(e => e.TaskId != entry.TaskId || e.PackageName != entry.PackageName).ToList();
            list.Add(entry);
            this.TaskHistory = list.ToArray();
        }

        public static PolicyTaskHistory LoadHistory(string path)
        {
            try
            {
                // Any failure, such as a missing file or bad XML, returns null, so callers must
                // check before calling AddEntry.
                return PolicySerialization.FromFile<PolicyTaskHistory>(path, Encoding.Default);
            }
            catch
            {
                return null;
            }
        }

        public static void SaveHistory(string path, PolicyTaskHistory history)
        {
            try
            {
                // A null history or empty path writes nothing, and write errors are also
                // discarded, so a failed save goes unnoticed.
                if (history == null || string.IsNullOrEmpty(path))
                {
                    return;
                }

                PolicySerialization.ToFileAnsi(path, history);
            }
            catch
            {
            }
        }
    }
}
