using CyviVia.ManagementSuite.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32;
using System.Text;
using System.Diagnostics;

namespace PolicyData
{
    /// <summary>
    /// Client-side entry point for listing, running, cancelling and enforcing policies. Methods
    /// ending in Ex return -1 while PolicySync holds its mutex, and otherwise the code left in
    /// _errorCode. The other methods report failure through empty results or _errorCode.
    /// </summary>
    public class PolicyAPI
    {

        #region "Class Variables"
        /// <summary>
        /// Static so that DoesNamedMutexExist calls from every instance in the process run one at a
        /// time.
        /// </summary>
        static object myLock = new object();
        private static object _listLock = new object();
        private RollingLog logger = new RollingLog();
        /// <summary>
        /// Most methods set this only on failure. The Ex wrappers reset it to 0 before the call and
        /// return it after, so it reflects only the last call on this instance.
        /// </summary>
        private int _errorCode;
        /// <summary>
        /// Returned by every Ex method, without doing any work, while the PolicySync mutex is held.
        /// </summary>
        private const int PolicySyncRunningCode = -1;
        private List<ClientPolicy> _availablePolicies = null;
        #endregion

        #region "External Calls"
        /// <summary>
        /// Starts the command line elevated and returns without waiting.
        /// </summary>
        [DllImport("Lclxclnt.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        static extern void ExecuteWithElevatedRightNoWait(string cmdLine);

        /// <summary>
        /// Callers treat the returned int as the exit code of the launched command.
        /// </summary>
        [DllImport("Lclxclnt.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        static extern int ExecuteWithElevatedRight(string cmdLine);

        /// <summary>
        /// Fills ldapInfo with up to len characters; false means no directory was obtained.
        /// </summary>
        [DllImport("Lclxclnt.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        static extern bool LoggedOnUserLocalAppDataDir(System.Text.StringBuilder ldapInfo, int len);
        #endregion

        #region "Private Properties"
        Func<string, string> GetStringOrEmpty = s => s ?? "";
        /// <summary>
        /// Goes by presence only: any non-empty value, even "false" or "0", gives "true".
        /// </summary>
        Func<string, string> GetStringBoolean = s => string.IsNullOrEmpty(s) ? "false" : "true";

        /// <summary>
        /// Overwrites the stored status unless it is INPROGRESS or NOT_APPLICABLE, so a run in
        /// progress or a not-applicable result is never replaced. A missing or unreadable status
        /// file makes this a no-op, and LastRunTime is left alone.
        /// </summary>
        Action<PolicyStatusInfo.InstStatus, string> UpdateStatus = (newStatus, policyFilePath) =>
        {
            var s = PolicyStatusInfo.LoadFromFile(policyFilePath);
            if (s != null && s.Status != (int)PolicyStatusInfo.InstStatus.INPROGRESS
                && s.Status != (int)PolicyStatusInfo.InstStatus.NOT_APPLICABLE)
            {
                s.Status = (int)newStatus;
                s.ToStatusFile(policyFilePath);
            }
        };

        /// <summary>
        /// Unlike UpdateStatus, sets the status whatever its current value and stamps LastRunTime
        /// with the current time.
        /// </summary>
        Action<PolicyStatusInfo.InstStatus, string> UpdateStatusWithTime = (newStatus, policyFilePath) =>
        {
            var s = PolicyStatusInfo.LoadFromFile(policyFilePath);
            if (s != null)
            {
                s.Status = (int)newStatus;
                s.LastRunTime = DateTimeToTimeT(DateTime.Now);
                s.ToStatusFile(policyFilePath);
            }
        };

        /// <summary>
        /// Copies Status, Result, ReturnCode and DownloadPercentage onto the file's own record,
        /// keeps its other fields, and stamps LastRunTime. Nothing is written if the file cannot be
        /// loaded.
        /// </summary>
        Action<PolicyStatusInfo, string> UpdateStatusFileWithTime = (newStatus, policyFilePath) =>
        {
            var s = PolicyStatusInfo.LoadFromFile(policyFilePath);
            if (s != null)
            {
                s.Status = newStatus.Status;
                s.Result = newStatus.Result;
                s.ReturnCode = newStatus.ReturnCode;
                s.DownloadPercentage = newStatus.DownloadPercentage;
                s.LastRunTime = DateTimeToTimeT(DateTime.Now);
                s.ToStatusFile(policyFilePath);
            }
        };

        /// <summary>
        /// Decides whether a policy should be offered to the user in the portal
        /// </summary>
        Func<ClientPolicy, bool> FilterPolicy = policy =>
        {
            if (policy == null)
                return false;
            var status = PolicyStatusInfo.LoadFromFile(policy.AssociatedPolicyFile);
            string packageType = policy.PolicyInfo.PortalInfo.GetSetting("TYPE");
            string[] excludedTypes = { "ios", "android", "linux", "macintosh", "mac_vpp", "ios_vpp", "tvos" };
            // The type comparison ignores case. These platforms are never offered, even with
            // LeaveInPortal set, because this check runs first.
            if (!string.IsNullOrEmpty(packageType) && excludedTypes.Contains(packageType.ToLowerInvariant()))
                return false;
            // Required policies are enforced rather than offered, so they are hidden before
            // LeaveInPortal is considered.
            if (policy.PolicyInfo.Mode == PolicyOperationMode.Required)
                return false;
            if (policy.PolicyInfo.LeaveInPortal)
                return true;
            if (policy.PolicyInfo.Mode == PolicyOperationMode.Recommended || policy.PolicyInfo.Mode == PolicyOperationMode.Optional)
            {
                if (policy.PolicyInfo.Interval == PolicyPeriodicInterval.Once)
                    return true;
                // Recurring policies other than OnBoot are offered only once IntervalHours have
                // passed since the last run, and stay hidden with no status file. Example:
                // IntervalHours 24 with the last run 25 hours ago gives true; 23 hours ago gives
                // false.
                if (policy.PolicyInfo.Interval != PolicyPeriodicInterval.OnBoot)
                {
                    if (status == null)
                        return false;
                    int hours = policy.PolicyInfo.IntervalHours;
                    DateTime lastRun = TimeTToDateTime(status.LastRunTime);
                    return DateTime.Now - lastRun > new TimeSpan(hours, 0, 0);
                }
            }
            // Modes other than Required, Recommended and Optional, and OnBoot intervals, are
            // always offered.
            return true;
        };

        private string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI. Unescaping turns sequences such as "%20" back into real
                // path characters before the directory is taken.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// Gets the directory of a client component from the install path in the registry.
        /// </summary>
        /// <param name="componentSubdir"> SubDirectory under InstallDirectory </param>
        /// <returns> The component directory </returns>
        private string GetComponentDir(string componentSubdir)
        {
            try
            {
                RegistryKey myKey = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\CyviVia\ManagementSuite\WinClient", false);
                // With no registry key, this falls back to the process's current directory, while
                // any exception gives an empty string; callers can get either.
                if (myKey == null)
                    return System.Environment.CurrentDirectory;
                // A missing Path value converts to an empty string, which is returned as is.
                string path = Convert.ToString(myKey.GetValue("Path"));
                myKey.Close();
                // Previous to QuameniaWinClient 9.6, the root path is under f:\program files\cyvivia\managementsuite and we need wrap it to match with 9.6
                if (path.IndexOf("Quamenia\\EPM Agent") > 0)
                {
                    // Only stored paths that contain the folder name tested above, past their
                    // first character, get the subdirectory appended. Trailing backslashes are
                    // trimmed first, so such a path ending in "\" plus "\SWD" ends in exactly one
                    // "\SWD".
                    path = path.TrimEnd(new char[] { '\\' });
                    path += componentSubdir;
                }
                return path;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get Quamenia install dir from the registry.  If it isn't there use the 
        /// current directory as the install dir.
        /// </summary>
        /// <value></value>
        /// <returns> InstallDirectory</returns>
        public string ClientInstallDir
        {
            get
            {
                return GetComponentDir(@"\SWD");
            }
        }

        /// <summary>
        /// Get the directory where Vulscan.exe and Vulscan.exe.config are stored. 
        /// </summary>
        private string PatchManagementDir
        {
            get
            {
                return GetComponentDir(@"\Patch Management");
            }
        }
        #endregion

        /// <summary>
        /// Converts Unix seconds to local time. The epoch DateTime has Kind Unspecified, which
        /// ToLocalTime treats as UTC; one second is 10,000,000 ticks. Example: 86400 is 1970-01-02
        /// 00:00 UTC, shown in local time.
        /// </summary>
        public static DateTime TimeTToDateTime(long timeT)
        {
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            dt = dt + new TimeSpan(timeT * 10000000);
            dt = dt.ToLocalTime();
            return dt;
        }

        /// <summary>
        /// Converts to UTC first so the result does not depend on the time zone; an Unspecified
        /// kind is taken as local. Integer division drops fractions of a second, and times before
        /// 1970 give negative values. Example: 2001-09-09 01:46:40 UTC gives 1000000000.
        /// </summary>
        public static long DateTimeToTimeT(DateTime time)
        {
            time = time.ToUniversalTime();
            return (time.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000;
        }

        #region "Public API"
        /// <summary>
        /// Get Policy details for client based on path to policy file
        /// </summary>
        /// <param name="policyFile">Path to policy file</param>
        /// <returns></returns>
        public Dictionary<string, string> GetPolicyDetails(string policyFile)
        {
            try
            {
                var policy = ClientPolicy.FromFile(policyFile);
                policy.AssociatedPolicyFile = policyFile;
                PolicyPackageSummaryEx summary = PackageSummary(policy);
                // Screenshot flags and images are filled here because PackageSummary always leaves
                // ScreenShot_0 to ScreenShot_2 empty.
                summary.bScreenShotsExists = GetStringBoolean(policy.PolicyInfo.PortalInfo.GetSetting("ScreenShot_0"));
                summary.bRebootRequiredExists = GetStringBoolean(policy.PolicyInfo.PortalInfo.GetSetting("RebootExpected"));
                summary.bEstInstallTimeExists = GetStringBoolean(policy.PolicyInfo.PortalInfo.GetSetting("EstInstallTime"));
                summary.Description = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("Description"));
                summary.ScreenShot_0 = DecompressAndBase64Encode(policy.PolicyInfo.PortalInfo.GetSetting("ScreenShot_0"));
                summary.ScreenShot_1 = DecompressAndBase64Encode(policy.PolicyInfo.PortalInfo.GetSetting("ScreenShot_1"));
                summary.ScreenShot_2 = DecompressAndBase64Encode(policy.PolicyInfo.PortalInfo.GetSetting("ScreenShot_2"));
                summary.EstInstallTime = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("EstInstallTime"));
                summary.RebootExpected = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("RebootExpected"));
                summary.PolicyFile = policyFile;
                // Every public property becomes an entry via ToString, so a null property value
                // throws, and the call returns an empty dictionary with the generic code.
                return summary.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .ToDictionary(prop => prop.Name, prop => prop.GetValue(summary, null).ToString());
            }
            catch (Win32Exception e)
            {
                _errorCode = e.ErrorCode;
                return new Dictionary<string, string>();
            }
            catch (Exception)
            {
                _errorCode = unchecked((int)0x80070663);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// This method fills in the Policy Details and returns an Error Code. Checks to see if the PolicySync command is
        /// currently syncing policy. Returns -1 if policy is currently syncing.
        /// </summary>
        /// <param name="policyPath"> The path to the policy file. </param>
        /// <param name="details"> A C# Dictionary containing the policy details. </param>
        /// <returns> An error code.</returns>
        public int GetPolicyDetailsEx(string policyPath, ref Dictionary<string, string> details)
        {
            // While sync is running, details is left untouched and -1 is returned after the wait
            // inside DoesNamedMutexExist.
            if (DoesNamedMutexExist(PolicySyncMutexName))
            {
                return PolicySyncRunningCode;
            }
            // Reset here because GetPolicyDetails sets _errorCode only on failure. Without this, a
            // code left by an earlier call would be returned.
            _errorCode = 0;
            details = GetPolicyDetails(policyPath);
            return _errorCode;
        }

        /// <summary>
        /// Trys to decompress and base64 encode the data, if unusuccessful returns an empty string.
        /// </summary>
        /// <param name="imgData"> The data to be decompressed and base64 encoded </param>
        /// <returns> The decompressed and base64 encoded in string or an empty string. </returns>
        private string DecompressAndBase64Encode(string imgData)
        {
            try
            {
                // Null or empty input and any decode failure both give an empty string, so a
                // missing screenshot and a corrupt one look the same.
                if (string.IsNullOrEmpty(imgData))
                    return string.Empty;
                var data = DataCompression.DecodeAndDecompress(imgData);
                return Convert.ToBase64String(data);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets information about the ClientPolicy as a Dictionary
        /// </summary>
        /// <param name="policy">ClientPolicy to check</param>
        /// <returns></returns>
        public Dictionary<string, string> PackageSummaryDictionary(ClientPolicy policy)
        {
            if (policy == null)
                return new Dictionary<string, string>();
            PolicyPackageSummary summary = PackageSummary(policy);
            // Same reflection as GetPolicyDetails, but with no catch here, so a null property
            // value throws out of this method.
            return summary.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .ToDictionary(prop => prop.Name, prop => prop.GetValue(summary, null).ToString());
        }

        public string AllLocalTaskHistory()
        {
            try
            {
                // The history file is read from the Data folder next to this assembly. A missing
                // history gives an empty string, not an error.
                var pth = PolicyTaskHistory.LoadHistory(Path.Combine(AssemblyDirectory, @"Data\TaskHistory.xml"));
                if (pth == null)
                    return string.Empty;
                return pth.ToJSON();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public string LocalTaskHistoryByTaskID(int iTaskID)
        {
            try
            {
                var pth = PolicyTaskHistory.LoadHistory(Path.Combine(AssemblyDirectory, @"Data\TaskHistory.xml"));
                // A null history throws here and lands in the catch, so every failure returns an
                // empty string. Only the first entry with the given TaskId is returned.
                PolicyTaskHistoryEntry ph = pth.TaskHistory.FirstOrDefault(h => h.TaskId.Equals(iTaskID));
                if (ph == null)
                    return string.Empty;
                return ph.ToJSON();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public bool IsLocalDevice(string deviceName)
        {
            if (deviceName.IsNullOrEmpty())
                return false;
            return Environment.MachineName.ContainsIgnoreCase(deviceName);
        }

        public PolicyPackageSummaryEx PackageSummary(ClientPolicy policy)
        {
            if (policy == null)
                return new PolicyPackageSummaryEx();
            // For some reason, we get lock issues once in a while that seem to clear themselves up
            // automatically in time. Until we learn more about it, this should do for now. Fail safe
            // being if it doesn't work out after 2 seconds, just use a default exe policy that doesn't
            // have a status file associated (primarily would be MAC and Quamenia HEAT packages)
            PolicyStatusInfo status = null;
            // Status files are looked up only for .xml policy files. Other paths go straight to
            // the UNKNOWN fallback below.
            if (Path.GetExtension(policy.AssociatedPolicyFile).ToLower() == ".xml")
            {
                // Up to 10 attempts 200 ms apart, about 2 seconds. Wait() blocks the caller the
                // whole time.
                Task.Factory.StartNew(() =>
                {
                    // Manually count wait for 2 seconds and check for the mutex
                    for (int i = 0; i < 10; i++)
                    {
                        // Attempt to get the status, this will attempt to create a mutex lock
                        status = PolicyStatusInfo.LoadFromFile(policy.AssociatedPolicyFile);
                        if (status != null) break; // if we got it, lets get out of here
                        Thread.Sleep(200);
                    }
                }).Wait(); // wait for status to complete
            }

            // If we failed to get the status
            if (status == null)
            {
                // Get the default status for exe (which has no policy file associated)
                status = PolicyStatusInfo.GetInstance();
                // set its status to UNKNOWN
                status.Status = (int)PolicyStatusInfo.InstStatus.UNKNOWN;
                // Override DownloadPercentage to -1 so it doesn't ever show a progress bar
                status.DownloadPercentage = -1;
            }

            // Create a delegate for base64 encoding paths
            Func<string, string> GetBase64EncodedPathOrRemote = data =>
                    (data != null && !data.StartsWith("http://") && !Path.IsPathRooted(data)) ? DecompressAndBase64Encode(data) : data;
            PolicyPackageSummaryEx packageSummary = new PolicyPackageSummaryEx
            {
                Title = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("Title")),
                Description = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("Description")),
                Category = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("Category")),
                CategoryImage = GetStringOrEmpty(GetBase64EncodedPathOrRemote(policy.PolicyInfo.PortalInfo.GetSetting("CategoryImage"))),
                PublishedDate = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("PublishedDate")),
                Tags = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("Tags")),
                DocumentFileType = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("PrimaryDocumentFilePath")),
                ScreenShot_0 = "", ScreenShot_1 = "", ScreenShot_2 = "",
                Logo = GetStringOrEmpty(GetBase64EncodedPathOrRemote(policy.PolicyInfo.PortalInfo.GetSetting("Logo"))),
                Type = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("Type")),
                Size = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("Size")),
                ID = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("ID")),
                ApplicationVendor = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("ApplicationVendor")),
                EstDownloadTime = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("EstDownloadTime")),
                EstInstallTime = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("EstInstallTime")),
                RebootExpected = GetStringOrEmpty(policy.PolicyInfo.PortalInfo.GetSetting("RebootExpected")),
                PolicyFile = policy.AssociatedPolicyFile
            };
            packageSummary.Status = status.Status.ToString();
            packageSummary.DownloadPercentage = string.IsNullOrEmpty(status.DownloadPercentage.ToString()) ? "-1" : status.DownloadPercentage.ToString();
            packageSummary.LeaveInPortal = policy.PolicyInfo.LeaveInPortal ? "true" : "false";
            // Anything not Recommended, including Required, is reported as "Optional".
            packageSummary.Mode = policy.PolicyInfo.Mode == PolicyOperationMode.Recommended ? "Recommended" : "Optional"; // And Required
            packageSummary.bScreenShotsExists = GetStringBoolean(policy.PolicyInfo.PortalInfo.GetSetting("ScreenShot_0"));
            packageSummary.bRebootRequiredExists = GetStringBoolean(policy.PolicyInfo.PortalInfo.GetSetting("RebootExpected"));
            packageSummary.bEstInstallTimeExists = GetStringBoolean(policy.PolicyInfo.PortalInfo.GetSetting("EstInstallTime"));
            {
                // Keeps only the text after the last dot of PrimaryDocumentFilePath. Example:
                // "C:\Docs\guide.pdf" gives "pdf"; a value with no dot gives "".
                var i = packageSummary.DocumentFileType.LastIndexOf('.');
                if (i < 0)
                    packageSummary.DocumentFileType = "";
                else
                    packageSummary.DocumentFileType = packageSummary.DocumentFileType.Substring(i + 1);
            }
            return packageSummary;
        }

        /// <summary>
        /// Gets the ClientPolicy Category for a folder path
        /// </summary>
        /// <param name="path"> A Policy File path</param>
        /// <returns> The Category based on the last folder in the path</returns>
        private string GetCategory(string path)
        {
            string dir = Path.GetDirectoryName(path);
            int index = dir.IndexOf("LaunchPad");
            int lastSlash = path.LastIndexOf('\\');
            // "LaunchPad" is 9 characters, so index + 10 skips it and the separator after it.
            // Example: "C:\Data\LaunchPad\Tools\x.lnk" gives "Tools"; a file directly in LaunchPad
            // gives "".
            if (index + 10 < lastSlash)
                return dir.Substring(index + 10);
            return string.Empty;
        }

        private ClientPolicy PolicyObjectFromFile(string policyFile, Action<ClientPolicy> add)
        {
            ClientPolicy policy = null;
            try
            {
                var pol = ClientPolicy.FromFile(policyFile);
                // LINK policies are not returned as policies. They are tagged with their own path
                // in the AssociatedPolicyFile setting and handed to add, to be matched with link
                // files by title later. The comparison is exact and case-sensitive.
                if (pol.PolicyInfo.PortalInfo.GetSetting("TYPE") != "LINK")
                {
                    pol.AssociatedPolicyFile = policyFile;
                    policy = pol;
                }
                else                     // We dont want to add link polices here, we'll merge when this all gets returned
                {
                    pol.PolicyInfo.PortalInfo.AddSetting("AssociatedPolicyFile", policyFile);
                    add(pol);
                    policy = null;
                }
            }
            catch (Exception e)
            {
                // An unreadable file is logged and skipped, so one bad file does not empty the
                // whole list.
                logger.Log($"PolicyObjectFromFile: problem with policyFile: [{policyFile}], exception was: [{e.Message}]");
                policy = null;
            }
            return policy;
        }

        private int TaskIdFromPath(string policyPath)
        {
            try
            {
                // Takes the number after the first "CP." in the path, in any case. Example:
                // "...\Policies\CP.1067.177984b5bc7.xml" gives 1067. No "CP." or a non-numeric
                // segment gives -1.
                int taskIDIndex = policyPath.IndexOf("CP.", StringComparison.OrdinalIgnoreCase);
                if (taskIDIndex < 0)
                    return -1;

                return Convert.ToInt32(policyPath.Substring(taskIDIndex).Split('.')[1]);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private void DeleteFilesByTaskID(int iTaskID)
        {
            try
            {
                // Negative IDs, such as the -1 from TaskIdFromPath, delete nothing.
                if (iTaskID < 0)
                {
                    return;
                }
                var commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var localAppDataDir = LoginUserLocalAppDataDir;
                var dir = Path.Combine(commonAppDataDir, _policyFolder);
                var pfiles = Directory.EnumerateFiles(dir,
                    string.Format("CP.{0}.*.xml", iTaskID)).ToList();

                // Without a user directory, dir still points at the common folder, so the same
                // files are listed twice. File.Delete does not throw for a file that is already
                // gone.
                if (localAppDataDir.Length > 0)
                {
                    dir = Path.Combine(localAppDataDir, _policyFolder);
                }
                pfiles.AddRange(Directory.EnumerateFiles(dir,
                    string.Format("CP.{0}.*.xml", iTaskID)).ToList()
                );
                // A missing folder makes EnumerateFiles throw before any delete, and a failed
                // delete stops the rest. Both cases are only logged.
                pfiles.ForEach(f => File.Delete(f));
            }
            catch (Exception e)
            {
                logger.Log($"Got an exception trying to delete policy/stat files, exception was: [{e.Message}]");
            }
        }

        private bool GetLinkInfo(string policyFile, Action<ClientPolicy> add)
        {
            try
            {
                var policy = ClientPolicy.FromFile(policyFile);
                if (policy == null)
                {
                    logger.Log($"GetLinkInfo: File: [{policyFile}] appears to be invalid, and will be deleted on the next PolicySync /enforce");
                    return false;
                }
                // Only LINK policies are collected; any readable policy still returns true.
                if (policy.PolicyInfo.PortalInfo.GetSetting("TYPE") == "LINK")
                {
                    policy.PolicyInfo.PortalInfo.AddSetting("AssociatedPolicyFile", policyFile);
                    add(policy);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Log($"Got an exception try to get link information, exception was: [{e.Message}]");
            }
            return false;
        }

        private ClientPolicy PolicyObjectFromLink(string linkPath, List<ClientPolicy> linkInfo)
        {
            ClientPolicy cp = new ClientPolicy();
            string title = System.IO.Path.GetFileNameWithoutExtension(linkPath);
            // The link file name without its extension must equal a LINK policy's Title exactly,
            // and the first match wins. A link file with no matching policy yields null and is
            // dropped by the caller.
            ClientPolicy found = linkInfo.FirstOrDefault(li => li.PolicyInfo.PortalInfo.GetSetting("Title") == title);
            if (found != null)
            {
                // Copy the portal info to the new ClientPolicy
                cp.PolicyInfo.PortalInfo = found.PolicyInfo.PortalInfo;
                // Associate the policy we're constricting
                cp.AssociatedPolicyFile = linkPath;
                return cp;
            }
            return null;
        }

        private void ScanFolderForLink(string linkFolder, List<ClientPolicy> linkInfo, List<string> policies, List<ClientPolicy> links)
        {
            if (System.IO.Directory.Exists(linkFolder))
            {
                // Searches all subfolders, and the extension test is case-sensitive. The policies
                // and links parameters are only reassigned locally, so the caller's lists do not
                // change.
                policies = (from p in System.IO.Directory.EnumerateFiles(linkFolder, "*.*", SearchOption.AllDirectories)
                            where ((p.EndsWith(".lnk")) || (p.EndsWith(".url")))
                            select p).ToList();

                if ((policies != null) && (policies.Count() > 0))
                {
                    links = (from p in policies select PolicyObjectFromLink(p, linkInfo) into p where p != null select p).ToList();
                    // Results go straight into _availablePolicies, so this must run after that
                    // list has been built.
                    _availablePolicies.AddRange(links);
                }
            }
        }

        /// <summary>
        /// Gets all policies available to the client regardless of requirement
        /// </summary>
        private List<ClientPolicy> AvailablePolicies
        {
            get
            {
                // Built once and reused until set to null. Every public getter below clears it
                // first, so each call rescans the folders.
                if (_availablePolicies == null)
                {
                    try
                    {
                        // Get the files
                        var fileName = "CP.*.xml";
                        var commonAppDataDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                        var localAppDataDir = LoginUserLocalAppDataDir;
                        var dir = Path.Combine(commonAppDataDir, _policyFolder);
                        var linkInfo = new List<ClientPolicy>();
                        List<string> policies = new List<string>();
                        _availablePolicies = new List<ClientPolicy>();

                        // Common application data is scanned first, then the logged-on user's
                        // folder, so common policies come first.
                        if (System.IO.Directory.Exists(dir))
                        {
                            policies.AddRange((from p in System.IO.Directory.EnumerateFiles(dir, fileName) select p).ToList());
                        }

                        if (localAppDataDir.Length > 0)
                        {
                            dir = Path.Combine(localAppDataDir, _policyFolder);
                            if (System.IO.Directory.Exists(dir))
                            {
                                policies.AddRange((from p in System.IO.Directory.EnumerateFiles(dir, fileName) select p).ToList());
                            }
                        }

                        // Turn each of the file paths into ClientPolicies
                        _availablePolicies = (from p in policies.Where(p => !p.Contains("RunNow"))
                                              select PolicyObjectFromFile(p, (pol) => linkInfo.Add(pol))
                                              into p where p != null select p).ToList();

                        // Paths containing "RunNow" are never turned into policies, only mined for
                        // LINK data. This has to finish before the LaunchPad scan that uses it.
                        policies.Where(p => p.Contains("RunNow")).ForEach(p => GetLinkInfo(p, (pol) => linkInfo.Add(pol)));

                        // Scan the LaunchPad folder for Links
                        List<ClientPolicy> links = new List<ClientPolicy>();
                        string scanPath = Path.Combine(commonAppDataDir, @"CyviVia\ManagementSuite\LaunchPad");
                        // Link files in both the common and the user LaunchPad folder are matched
                        // against every LINK policy collected above.
                        ScanFolderForLink(scanPath, linkInfo, policies, links);
                        scanPath = Path.Combine(localAppDataDir, @"CyviVia\ManagementSuite\LaunchPad");
                        ScanFolderForLink(scanPath, linkInfo, policies, links);
                    }
                    catch (Win32Exception e)
                    {
                        _errorCode = e.ErrorCode;
                        return new List<ClientPolicy>();
                    }
                    catch (Exception)
                    {
                        _errorCode = unchecked((int)0x80070663);
                        return new List<ClientPolicy>();
                    }
                }
                return _availablePolicies;
            }
            set { _availablePolicies = value; }
        }

        /// <summary>
        /// 	Returns the contents of a ClientPolicy file in dictionary format
        /// </summary>
        /// <returns></returns>
        private List<Dictionary<string, string>> ToDictionaryList(List<ClientPolicy> policies = null)
        {
            try
            {
                // A null argument means all non-required policies, rescanned from disk.
                return (from p in policies ?? GetNonRequiredPolicyObjects() select PackageSummaryDictionary(p)).ToList();
            }
            catch (Win32Exception e)
            {
                _errorCode = e.ErrorCode;
                return new List<Dictionary<string, string>>();
            }
            catch (Exception)
            {
                _errorCode = unchecked((int)0x80070663);
                return new List<Dictionary<string, string>>();
            }
        }

        #endregion

        /// <summary>
        /// Constructor, clears the error code
        /// </summary>
        public PolicyAPI()
        {
            _errorCode = 0;
        }

        #region "Public API Available to Client"

        /// <summary>
        /// Gets packages by type as list of PSGL support ClientPolicy
        /// </summary>
        /// <returns>
        /// C# List<Dictionary<string,string>>,
        /// VBScript Scripting.Dictionary>, or
        /// Javascript Array accessible object
        /// </returns>
        public List<Dictionary<string, string>> GetPoliciesAsDictionaryList()
        {
            // The cache is cleared outside the lock; the static lock then serializes building the
            // dictionaries across instances.
            AvailablePolicies = null;
            List<Dictionary<string, string>> ret = null;
            lock (_listLock)
            {
                ret = ToDictionaryList();
            }
            return ret;
        }

        /// <summary>
        /// This method fills in the policy list and returns an error code.  If PolicySync is running when this function is called
        /// then a value of -1 will be returned.  If the call was successful, 0 will be returned.  Otherwise, and error code that corresponds
        /// to a Windows error will be returned.
        /// </summary>
        /// <param name="policies"> C# List of dictionaries of string, string.</param>
        /// <returns> An error code.</returns>
        public int GetPoliciesAsDictionaryListEx(ref List<Dictionary<string, string>> policies)
        {
            if (DoesNamedMutexExist(PolicySyncMutexName))
            {
                return PolicySyncRunningCode;
            }
            _errorCode = 0;
            policies = GetPoliciesAsDictionaryList();
            return _errorCode;
        }

        /// <summary>
        /// This returns the time of the most recent policy sync.
        /// </summary>
        /// <returns> A DateTime object containing the time stamp of the most recent policy sync.</returns>
        public System.DateTime GetPolicyLastSyncDateTime()
        {
            RegistryKey myKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\CyviVia\ManagementSuite\WinClient\SoftwareDistribution", false);
            if (myKey != null)
            {
                object regValue = myKey.GetValue("LastPolicySync");
                // The registry value is Unix seconds and must fit in an Int32. A missing key or
                // value returns default(DateTime), 0001-01-01, meaning no recorded sync.
                return regValue != null ? TimeTToDateTime(Convert.ToInt32(regValue)) : new DateTime();
            }
            return new DateTime();
        }

        /// <summary>
        /// A method for determining if PolicySync is currently running. 
        /// </summary>
        /// <returns> -1 if PolicySync is running, 0 otherwise</returns>
        public int GetPolicySyncStatus()
        {
            if (DoesNamedMutexExist(PolicySyncMutexName))
                return PolicySyncRunningCode;
            return 0;
        }

        /// <summary>
        /// Gets the non-required ClientPolicy files available to the user. This will force the client
        /// to requery for policies (by clearing out the _availablePolicies cache)
        /// </summary>
        /// <returns> A list of client policies</returns>
        public List<ClientPolicy> GetNonRequiredPolicyObjects()
        {
            AvailablePolicies = null;
            // Clearing the cache forces a rescan; FilterPolicy then keeps only what the portal
            // should show.
            return (from p in AvailablePolicies where FilterPolicy(p) select p).ToList();
        }

        /// <summary>
        /// Gets all the policies available in the policies folders
        /// </summary>
        /// <returns> A list of policies</returns>
        public List<ClientPolicy> GetAllPolicyObjects()
        {
            AvailablePolicies = null;
            return AvailablePolicies;
        }

        /// <summary>
        /// Gets all the policies available in the policies folder in dictionary form
        /// </summary>
        /// <returns> A dictionary map of policies</returns>
        public Dictionary<string, string> GetAllPolicyObjectsAsDictionary()
        {
            AvailablePolicies = null;
            // The reflection runs over List<ClientPolicy> itself, excluding the indexer, so the
            // entries are the list's own properties, Capacity and Count, not the policies.
            return AvailablePolicies.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(prop => prop.GetIndexParameters().Length == 0).ToDictionary(prop => prop.Name, prop => prop.GetValue(AvailablePolicies, null).ToString());
        }

        /// <summary>
        /// 	Get non-required policy objects as a list by type
        /// </summary>
        /// <param name="type">The policy type (ex. PolicyItemType.SWD)</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetPoliciesByTypeAsDictionaryList(PolicyItemType type)
        {
            AvailablePolicies = null;
            return ToDictionaryList(GetNonRequiredPoliciesObjectsByType(type));
        }

        /// <summary> This method fills in the list of policies by type and returns an error code.  If PolicySync is currently running then a value of -1 will be
        /// returned otherwise the call will typically return a value of 0.
        /// </summary>
        /// <param name="type"> A PolicyItemType. Options are SWD, Patch, AV, Reboot, ChangeSettings, OnDemand, Installer, ActiveDirectory, LinkType, GenericEPMComponent, CE, Macintosh, Unknown.</param>
        /// <param name="policies"> C# List of dictionaries of string, string.</param>
        /// <returns> An error code.</returns>
        public int GetPoliciesByTypeAsDictionaryListEx(PolicyItemType type, ref List<Dictionary<string, string>> policies)
        {
            if (DoesNamedMutexExist(PolicySyncMutexName))
            {
                return PolicySyncRunningCode;
            }
            _errorCode = 0;
            AvailablePolicies = null;
            policies = ToDictionaryList(GetNonRequiredPoliciesObjectsByType(type));
            return _errorCode;
        }

        /// <summary>
        /// Gets non-required policy objects as a list by type
        /// </summary>
        /// <param name="type">The policy type (ex. PolicyItemType.SWD)</param>
        /// <returns></returns>
        public List<ClientPolicy> GetNonRequiredPoliciesObjectsByType(PolicyItemType type)
        {
            try
            {
                AvailablePolicies = null;
                // Filters by item type before FilterPolicy. Any exception gives an empty list and
                // sets _errorCode.
                return (from p in AvailablePolicies where (p.PolicyInfo.ItemType == type && FilterPolicy(p)) select p).ToList();
            }
            catch (Win32Exception e)
            {
                _errorCode = e.ErrorCode;
                return new List<ClientPolicy>();
            }
            catch (Exception)
            {
                _errorCode = unchecked((int)0x80070663);
                return new List<ClientPolicy>();
            }
        }

        /// <summary>
        /// 	Get policy status as a Dictionary from the local system
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public Dictionary<string, string> PolicyStatusToDictionary(string path)
        {
            // A missing status file gives a synthetic WAITING status rather than an error.
            var status = PolicyStatusLoadFromFile(path);
            if (status == null)
            {
                // Generate a status for this new policy
                status = PolicyStatusInfo.GetInstance();
                status.Status = (int)PolicyStatusInfo.InstStatus.WAITING;
                // Override DownloadPercentage to -1 so it doesn't ever show a progress bar
                status.DownloadPercentage = -1;
            }
            return status.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .ToDictionary(prop => prop.Name, prop => prop.GetValue(status, null).ToString());

        }

        /// <summary>
        /// This method fills in the policy status datastructure and returns an error code. 
        /// </summary>
        /// <param name="path"> A string containing the path of the policy file to load. </param>
        /// <param name="statusMap"> A Dictionary of Items containing the Status details for a policy </param>
        /// <returns> An error code</returns>
        public int PolicyStatusToDictionaryEx(string path, ref Dictionary<string, string> statusMap)
        {
            if (DoesNamedMutexExist(PolicySyncMutexName))
            {
                return PolicySyncRunningCode;
            }
            _errorCode = 0;
            try
            {
                statusMap = PolicyStatusToDictionary(path);
            }
            catch (Win32Exception e)
            {
                _errorCode = e.ErrorCode;
            }
            catch (Exception)
            {
                _errorCode = unchecked((int)0x80070663);
            }
            return _errorCode;
        }

        /// <summary>
        /// Loads the status file as object
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public PolicyStatusInfo PolicyStatusLoadFromFile(string path)
        {
            return PolicyStatusInfo.LoadFromFile(path);
        }

        /// <summary>
        /// 	Cancels a policy download based on a status file
        /// </summary>
        /// <param name="path">The path to the stat file</param>
        public void CancelPolicyDownload(string path)
        {
            // Any failure to open the file exclusively, including a missing file, counts as in
            // use.
            Func<string, bool> StatusFileInUse = statusFile =>
            {
                FileInfo file = new FileInfo(statusFile);
                FileStream stream = null;
                try
                {
                    stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch (Exception) // File is in use
                {
                    return true;
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
                return false;
            };
            // Polls once a second for up to 10 seconds. Only a status already at CANCELING is
            // moved to CANCELED; otherwise the file is left as is. A status that cannot be loaded
            // throws inside the task, surfaces from Wait, and ends in the generic catch.
            try
            {
                // We need to check the status file to make sure it's actually in a cancel state
                Task.Factory.StartNew(() =>
                {
                    // Get just the path to the status file, so we're not loading the file up to try and read from it
                    string statusFile = PolicyStatusInfo.GetStatusPath(path);
                    // Manually count wait for 10 seconds and check to see if the file is accessible
                    //  This is because some policies actually run in the background and this file never does quite exist,
                    //  Firefox being the best example.
                    for (int i = 0; i < 10; i++)
                    {
                        // Check to see if the file is in use, if it isn't lets load it up to get its state
                        if (!StatusFileInUse(statusFile) && PolicyStatusLoadFromFile(path).Status == (int)PolicyStatusInfo.InstStatus.CANCELING)
                        {
                            UpdateStatus(PolicyStatusInfo.InstStatus.CANCELED, path);
                            break;
                        }

                        // Wait before trying again
                        Thread.Sleep(1000);
                    }

                }).Wait();
            }
            catch (Win32Exception e)
            {
                _errorCode = e.ErrorCode;
            }
            catch (Exception)
            {
                _errorCode = unchecked((int)0x80060663);
            }
        }

        /// <summary>
        /// Cancels the download of a policy. Does nothing if PolicySync is running.
        /// </summary>
        /// <param name="path"> A string containing the full path to a status file.</param>
        /// <returns></returns>
        public int CancelPolicyDownloadEx(string path)
        {
            if (DoesNamedMutexExist(PolicySyncMutexName))
            {
                return PolicySyncRunningCode;
            }
            _errorCode = 0;
            CancelPolicyDownload(path);
            return _errorCode;
        }

        /// <summary>
        /// Attempts to return the best filename from runNow queue path that is ordered by task name according the following rules:
        /// 1. Numbers are listed ahead of alphabetic characters.
        /// 2. Numbers are listed in increasing magnitude.
        /// 3. If the first n letters of two strings are the same, the shorter of the two is listed first in decreasing order. Example we would get:
        /// abc, abcd, abcdefghi, abcdefghijkl. We would get the opposite if we were sorting for decreasing space.
        /// 
        /// There is no guarantee that a file will actually be return in the string path that is returned as it depends on the policy sync having been run.
        /// This is to allow the utility booting user interface to easily autolaunch tasks while interrogating task progress.
        /// 
        /// RunNow files whose policy cannot be loaded are deleted. 
        /// </summary>
        /// <param name="dir">String that points to where the RunNow queue is located.</param>
        /// <returns>String path to the file to run that is located in the RunNow queue or a null string there is no file to run.</returns>
        private string GetRunNowPathBasedOnTaskNameOrder(string dir)
        {
            Func<string, NamePathPair> GetNamePathPair = runNowPath =>
            {
                // The .dat file holds the path of a policy, so its text, not the .dat path, is
                // what gets loaded.
                var taskInfo = ClientPolicy.FromFile(File.ReadAllText(runNowPath));
                if (taskInfo == null)
                {
                    if (File.Exists(runNowPath))
                    {
                        File.Delete(runNowPath);
                    }
                    return new NamePathPair() { taskName = string.Empty, runNowFilePath = string.Empty };
                }
                else
                {
                    return new NamePathPair() { taskName = taskInfo.PolicyInfo.TaskName, runNowFilePath = runNowPath };
                }
            };

            // Only priority-1 entries take part in the task name ordering. An entry whose policy
            // cannot be loaded is deleted and given an empty task name, which sorts first, so the
            // result can be an empty path instead of null. The caller treats that as a failed run,
            // and the deleted file no longer blocks the queue.
            var filteredList = Directory.EnumerateFiles(dir, @"1.*.dat", SearchOption.TopDirectoryOnly).ToList();
            if (filteredList != null && filteredList.Count > 0)
            {
                var orderedList = (from fpath in filteredList select GetNamePathPair(fpath))
                    .OrderBy(np => np.taskName).ToList();
                if (orderedList != null && orderedList.Count > 0)
                {
                    return orderedList[0].runNowFilePath;
                }
            }
            return null;
        }

        /// <summary>
        /// Attempts to return the best filename from the RunNow queue a file is not guaranteed to be returned from this method if the policy sync
        /// has not yet been run. This allows the utility boot launcher to monitor results of policy running but maintaining some form of feedback
        /// to the user during installation. The length 1 files, i.e. those named 0.*.dat are task items to be run in the form that the 0 denotes the
        /// an idempotent operation and 1 is a scheduled managed resource (scheduled or otherwise) and the 2 is for checks on the managed resoruce. The
        /// 1 execution must be run in an ordered fashion as per the rules in the method of GetRunNowPathBasedOnTaskNameOrder.
        /// </summary>
        /// <returns></returns>
        private string GetNextRunNowPolicy()
        {
            try
            {
                var runnowPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                        + @"\CyviVia\Policies\RunNow\";
                // The default string order on full paths puts the priority digit first, so 0.*
                // files come before 1.* and 2.*. An empty or missing folder makes EnumerateFiles
                // or First() throw, and the catch turns that into null, which ends the caller's
                // loop.
                string firstRunNowFile = Directory.EnumerateFiles(runnowPath, "*.dat", SearchOption.TopDirectoryOnly)
                        .OrderBy(f => f).First();
                if (firstRunNowFile != null && firstRunNowFile.Length > 0)
                {
                    string fname = Path.GetFileName(firstRunNowFile);
                    // Priority 0 and any priority other than 1 take the first file by name. Only
                    // priority 1 is reordered by task name.
                    if (fname[0] == '0')
                    { // Nothing to do here
                        return firstRunNowFile;
                    }
                    else if (fname[0] == '1')
                    {  // This one is marked managed therefore we need to do a sort order by task name
                        return GetRunNowPathBasedOnTaskNameOrder(runnowPath);
                    }
                    else
                    {
                        return firstRunNowFile;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Gets the next policy to be removed in a processing operation.
        /// There are no rules for the order of operations or the files being located here, therefore, the first file located
        /// will be executed.
        /// </summary>
        /// <returns></returns>
        private string GetNextRemovedPolicy()
        {
            try
            {
                // Uses the same ordering and empty-folder handling as GetNextRunNowPolicy; null
                // ends the caller's loop.
                var removed = Directory.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                    @"\CyviVia\Policies\Removed\", "*.xml", SearchOption.TopDirectoryOnly).OrderBy(f => f).First();
                if (removed != null && removed.Length > 0)
                {
                    return removed;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Executes a managed resource operatioN. That is a resource that is scheduled or otherwise needs to check upon later.
        /// The RunNow file holds the path of the policy to run.
        /// </summary>
        /// <param name="runFilePath">String that points to a file to op on.</param>
        /// <param name="exitCode">ref integer that is set to the exit code of the operation.</param>
        /// <returns>True if the policy was run, false otherwise.</returns>
        private bool RunPolicyForRunNow(string runFilePath, ref int exitCode)
        {
            try
            {
                // The RunNow file's text is the policy path that is run. An empty path, an
                // unreadable file or any exception returns false, so the caller removes the entry.
                if (string.IsNullOrEmpty(runFilePath))
                {
                    return false;
                }
                string policyContent = System.IO.File.ReadAllText(runFilePath);
                return RunPolicyWait(policyContent, ref exitCode);
            }
            catch { return false; }
        }

        /// <summary>
        /// Determines whether or not this file in the removed policies queue should be executed.
        /// </summary>
        /// <param name="removedPath">String that identifies the file in the removed policies queue.</param>
        /// <returns>True if for proper policies and false otherwise.</returns>
        private bool ShouldProcessRemoved(string removedPath)
        {
            try
            {
                var policy = ClientPolicy.FromFile(removedPath);
                // Only SWD policies qualify: either a link, or one with an UninstallPackageID
                // above zero. A missing Type or a non-numeric ID throws, and that counts as false.
                if (policy.PolicyInfo.ItemType == PolicyItemType.SWD)
                {
                    string policyType = policy.PolicyInfo.PortalInfo.GetSetting("Type").ToLower();
                    if (policyType == "link")
                    {
                        return true;
                    }
                    policyType = policy.PolicyInfo.PortalInfo.GetSetting("UninstallPackageID");
                    if ((policyType != null) && (policyType.Length > 0) && (Convert.ToInt32(policyType) > 0))
                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Executes a removed policy operation. Some but not all removed policies cause actually software
        /// to be removed the the system.
        /// </summary>
        /// <param name="removedPath">String that points to a file to op on.</param>
        /// <param name="exitCode">ref integer that is set to the exit code of the operation.</param>
        /// <returns>True if the removed policy was handled, false otherwise.</returns>
        private bool RunPolicyForRemove(string removedPath, ref int exitCode)
        {
            if (ShouldProcessRemoved(removedPath))
            {
                return DoRunPolicy(removedPath, true, true, ref exitCode);
            }
            // Removed policies that need no action are reported as handled with exit code 0, so
            // the caller deletes them from the queue.
            exitCode = 0;
            return true;
        }

        /// <summary>
        /// Execute the actual operation represented by the .xml file the extensions map the file to task execution.
        /// For example the sdclient.exe handles installation/uninstallation of software.  The vulscan.exe handles update
        /// and compliance checks.
        /// </summary>
        /// <param name="policyFilePath">String that points to the path of the file to map to execute.</param>
        /// <param name="bWait">True if the operation should block. Sometimes like with a reboot were blocking causes
        /// the operation not complete until non-sensical time and we must not block for this case.</param>
        /// <param name="bRemove">True if we are to execute a removed policy item.</param>
        /// <returns>True if the policy was started, false if the file is missing or the type is not supported.</returns>
        private bool DoRunPolicy(string policyFilePath, bool bWait, bool bRemove, ref int exitCode)
        {
            exitCode = 0;
            // A missing policy file returns false with exitCode 0.
            if (!File.Exists(policyFilePath))
                return false;
            // The status path is built from the policy name with a .stat extension and then mapped
            // by GetStatusPath. A default status is written when none exists, so UpdateStatus
            // below has a file to change.
            string PolicyStatusFile = Path.GetDirectoryName(policyFilePath) + @"\" +
                Path.GetFileNameWithoutExtension(policyFilePath) + ".stat";
            PolicyStatusFile = PolicyStatusInfo.GetStatusPath(PolicyStatusFile);
            if (!File.Exists(PolicyStatusFile))
            {
                PolicyStatusInfo.GetInstance().ToStatusFile(PolicyStatusFile);
            }
            string arguments;
            string LocalAssemblyDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            var policy = ClientPolicy.FromFile(policyFilePath);
            // Removed policies are passed with /removedpolicy and all others with /policyfile; the
            // path is always quoted.
            if (bRemove)
            {
                arguments = string.Format("/removedpolicy=\"{0}\"", policyFilePath);
            }
            else
            {
                arguments = string.Format("/policyfile=\"{0}\"", policyFilePath);
            }

            if (policy.PolicyInfo.ItemType == PolicyItemType.SWD)
            {
                // Optional and Recommended SWD policies get the two skip switches; Required ones
                // do not.
                if (policy.PolicyInfo.Mode == PolicyOperationMode.Optional ||
                    policy.PolicyInfo.Mode == PolicyOperationMode.Recommended)
                {
                    arguments += " /skipmaintenancewindow /skipdonotdisturb";
                }
                arguments = string.Format(@"""{0}\{1}"" {2}", LocalAssemblyDirectory, "sdclient.exe", arguments);
                
            }
            else if (policy.PolicyInfo.ItemType == PolicyItemType.Patch || 
                    policy.PolicyInfo.ItemType == PolicyItemType.ChangeSettings ||
                    policy.PolicyInfo.ItemType == PolicyItemType.Reboot || 
                    policy.PolicyInfo.ItemType == PolicyItemType.Installer)
            {
                // These types always run blocking, whatever bWait was, so that their exit code can
                // be recorded below.
                arguments = string.Format(@"""{0}\{1}"" {2}", PatchManagementDir, "vulscan.exe", arguments);
                // Hard coded since the vulscan must be true for cancel race conditions and vulscan will hurt the return code if it blocks for vulscan to complete process
                bWait = true;
            }
            else if (policy.PolicyInfo.ItemType == PolicyItemType.AV)
            {
                LocalAssemblyDirectory = Path.Combine(LocalAssemblyDirectory, "antivirus");
                arguments = string.Format(@"""{0}\{1}"" {2}", LocalAssemblyDirectory, "ldav.exe", arguments);
                // Hard coded since the vulscan must be true for cancel race conditions and vulscan will hurt the return code if it blocks for vulscan to complete process
                bWait = true;
            }
            else
            {
                // Any other item type is not run, and its status is left unchanged.
                return false;
            }
            // Status goes to WORKING before launch, unless it is INPROGRESS or NOT_APPLICABLE.
            UpdateStatus(PolicyStatusInfo.InstStatus.WORKING, policyFilePath);
            if (bWait)
            {
                exitCode = ExecuteWithElevatedRight(arguments);
                // Results are written to the status file and task history only for non-SWD
                // policies, and only when the run was waited for.
                if (policy.PolicyInfo.ItemType != PolicyItemType.SWD && policy.PolicyInfo.ItemType != PolicyItemType.Unknown)
                {
                    // The low 16 bits become ReturnCode and the sign decides the state. Example:
                    // 0x00010005 gives COMPLETED with ReturnCode 5; a negative code such as
                    // 0x80070005 gives FAILED with ReturnCode 5.
                    var retval = exitCode & 0xffff;
                    var status = PolicyStatusInfo.GetInstance();
                    status.Status = (exitCode >= 0) ? (int)PolicyStatusInfo.InstStatus.COMPLETED : (int)PolicyStatusInfo.InstStatus.FAILED;
                    status.ReturnCode = retval;
                    UpdateStatusFileWithTime(status, policyFilePath);
                    AddPolicyTaskHistoryEntry(policy, status);
                }
            }
            else
            {
                // Non-blocking runs leave exitCode at 0 and record no result here.
                ExecuteWithElevatedRightNoWait(arguments);
            }
            return true;
        }

        /// <summary>
        /// Adds a policy entry for history, it is likely this file will being deceased.
        /// </summary>
        /// <param name="pol">Identifies the policy.</param>
        /// <param name="status">Identifieis the status of operation that took place.</param>
        private void AddPolicyTaskHistoryEntry(ClientPolicy pol, PolicyStatusInfo status)
        {
            try
            {
                // On any failure the entry is dropped silently, including a policy with no TaskIdn
                // value.
                string histHome = Path.Combine(ClientInstallDir, "Data") + @"\TaskHistory.xml";
                var hist = PolicyTaskHistory.LoadHistory(histHome);
                PolicyTaskHistoryEntry ptle = new PolicyTaskHistoryEntry
                {
                    TaskName = pol.PolicyInfo.TaskName,
                    TaskId = pol.PolicyInfo.TaskIdn.Value,
                    TaskStatus = status.Status,
                    TaskLastRunTime = DateTimeToTimeT(DateTime.Now),
                    PackageName = (string.IsNullOrEmpty(pol.PolicyInfo.PortalInfo.GetSetting("title")) ? string.Empty : pol.PolicyInfo.PortalInfo.GetSetting("title")),
                    PackageId = -1, // Not have it yet
                    PackageReturnCode = status.ReturnCode,
                    PackageType = -1 // Unkown type
                };
                hist.AddEntry(ptle);
                PolicyTaskHistory.SaveHistory(histHome, hist);
            }
            catch { }
        }

        /// <summary>
        /// Execute the link type, just a link with no other arguments or command line.
        /// </summary>
        private void RunLink(string targetPath)
        {
            try
            {
                // Uses shell execute with the "open" verb, so the handler registered for the file
                // type runs. Failures are rethrown to the caller.
                new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = targetPath,
                        UseShellExecute = true,
                        Verb = "open"
                    }
                }.Start();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Return true if the policy type is a link, this maps to the checking for LINK for the Type portal
        /// information in the policy. This is idempotent and read-only so no harm should occur.
        /// </summary>
        /// <param name="p">a PolicyData structure to check.</param>
        /// <returns>true if the policy type is LINK and false otherwise.</returns>
        private bool IsLink(ClientPolicy p)
        {
            try
            {
                // Type must be exactly "LINK". A null policy or any exception counts as not a
                // link.
                if (p == null || p.PolicyInfo.PortalInfo.GetSetting("Type") != "LINK")
                {
                    return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Determines the type of the policy and maps to the link type based on criteria. It is routine to return
        /// true if the policyFilePath if it is not XML based. Otherwise we will map to the actual operations in this
        /// file.
        /// </summary>
        /// <param name="policyFilePath">Path to the policy on file systems.</param>
        /// <param name="targetPath">String containing the target of a link type.</param>
        /// <returns>True for link types and false for a non-link type.</returns>
        private bool IsLink(string policyFilePath, ref string targetPath)
        {
            // POLICY38: Links are not treated as policies.  The Type attribute in the policy file determines whether 
            //    it's a link and, if it is, it contains a target attribute that tells where to send the user's web browser
            // A link could have a path like this:
            //    "C:\ProgramData\CyviVia\Policies\RunNow\0.CP.1067.177984b5bc7.dat" with contents like this:
            //    "C:\Windows\TEMP\{862-17274209-397}\CP.1067.177984b5bc7.xml" 
            // Or it could have a path like this:
            //    "C:\ProgramData\CyviVia\Policies\CP.1068.17bea3751e4.xml" 
            // If it's a link, Type="LINK", we treat it as a file system link

            if (System.IO.Path.GetExtension(policyFilePath).ToLower() != ".xml")
            {
                // Any non-.xml path, such as a .lnk or .url file, is opened directly as its own
                // target.
                targetPath = policyFilePath;
                return true;
            }
            else
            {
                try
                {
                    var p = ClientPolicy.FromFile(policyFilePath);
                    // A policy that cannot be read is also reported as a link, so RunPolicy hands
                    // it to RunLink instead of queueing it. In that case, and on exceptions,
                    // targetPath keeps its incoming value.
                    if (p == null)
                    {
                        return true;
                    }
                    if (IsLink(p))
                    {
                        // For a LINK policy, the target is the policy file path itself.
                        targetPath = policyFilePath;
                        return true;
                    }
                    return false;
                }
                catch (Exception) { return true; }
            }
        }

        /// <summary>
        /// Runs the given policy file. Links are opened directly; other policies are queued in the RunNow folder
        /// and PolicySync /enforce is started if policies are not already being enforced.
        /// </summary>
        /// <param name="policyFilePath">Path to the policy.</param>
        public bool RunPolicy(string policyFilePath)
        {
            string targetPath = String.Empty;
            // Link-like paths are opened directly and never reach the RunNow queue or the status
            // file.
            if (IsLink(policyFilePath, ref targetPath))
            {
                RunLink(targetPath);
            }
            else
            {
                // The policy is queued first, then marked WORKING. An enforcer is launched only
                // when none holds the enforce mutex; a running enforcer picks the new file up
                // because EnforceRunablePolicies loops until RunNow is empty.
                CreateRunNow(policyFilePath);
                UpdateStatus(PolicyStatusInfo.InstStatus.WORKING, policyFilePath);
                if (ShouldEnforceRunablePolicies())
                {
                    // We need help for now to worry about cancel.
                    ExecuteWithElevatedRightNoWait("\"" + ClientInstallDir + "\\PolicySync.exe\" /enforce");
                }
            }
            // Always true; failures surface only as exceptions.
            return true;
        }

        /// <summary>
        /// Runs the policy unless PolicySync is currently running.
        /// </summary>
        /// <param name="policyPath">Path to the policy.</param>
        /// <returns>-1 if PolicySync is running, otherwise an error code.</returns>
        public int RunPolicyEx(string policyPath)
        {
            if (DoesNamedMutexExist(PolicySyncMutexName))
            {
                return PolicySyncRunningCode;
            }
            _errorCode = 0;
            try
            {
                RunPolicy(policyPath);
            }
            catch (Win32Exception e)
            {
                _errorCode = e.ErrorCode;
            }
            catch (Exception)
            {
                _errorCode = unchecked((int)0x80070663);
            }
            return _errorCode;
        }

        /// <summary>
        /// Synchronizes policies rounds tripping back with the core server refreshing the policies.
        /// This method must be run elevated.
        /// </summary>
        public bool RefreshTasksFromCore()
        {
            try
            {
                // Runs PolicySync elevated and waits for it. Its exit code becomes _errorCode, and
                // 0 means success.
                _errorCode = ExecuteWithElevatedRight("\"" + ClientInstallDir + "\\PolicySync.exe\"");
                return _errorCode == 0;
            }
            catch (Win32Exception e)
            {
                _errorCode = e.ErrorCode;
            }
            catch (Exception)
            {
                _errorCode = unchecked((int)0x80070663);
            }
            return false;
        }

        /// <summary>
        /// This method synchronizes policies, refreshes the cache of ClientPolicies that may be available to this client. This method
        /// can return the error code of -1 if PolicySync is already running. If the method returns -1, then just wait. Otherwise it
        /// returns the error code of the PolicySync run.
        /// </summary>
        /// <returns> An error code.</returns>
        public int RefreshTasksFromCoreEx()
        {
            if (DoesNamedMutexExist(PolicySyncMutexName))
            {
                return PolicySyncRunningCode;
            }
            _errorCode = 0;
            RefreshTasksFromCore();
            return _errorCode;
        }

        /// <summary>
        /// This is actually a driver method that will be executed with the policy is not already in the documented state.
        /// </summary>
        /// <param name="policyPath">The policy to check the status for</param>
        public void UpdateNewDocStatus(string policyPath)
        {
            // Quotes are removed so the path cannot end the quoted argument early and add switches
            // of its own.
            string safePath = (policyPath ?? string.Empty).Replace("\"", string.Empty);
            string arguments = "/policyfile=\"" + safePath + "\" /updatetaskstatus";
            var proc = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = ClientInstallDir + "\\" + "sdclient.exe",
                    Arguments = arguments,
                    Verb = "open"
                }
            };
            // Started without waiting for it to finish.
            proc.Start();
        }

        /// <summary>
        /// 	Synchronously runs a policy
        /// </summary>
        /// <param name="policyFilePath">Path to the policy file</param>
        /// <returns></returns>
        public bool RunPolicyWait(String policyFilePath, ref int exitCode)
        {
            return DoRunPolicy(policyFilePath, true, false, ref exitCode);
        }

        private bool IsLinkPolicyAndFileSystemLinkDoesntExist(ClientPolicy p)
        {
            try
            {
                if (p == null || (!IsLink(p)))
                {
                    // is not a link type policy
                    return false;
                }
                // Looks for files named after the Title with a .lnk or .url extension, searching
                // subfolders too.
                string[] extensions = { ".lnk", ".url" };
                var commonAppDataDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                var localAppDataDir = LoginUserLocalAppDataDir;
                string linkName = p.PolicyInfo.PortalInfo.GetSetting("Title");
                string linkFolder = p.PolicyInfo.PortalInfo.GetSetting("LinkFolder", string.Empty);
                
                Func<string, bool> LinkExistsIn = (path) => {
                        // A missing folder simply counts as not containing the link.
                        if (!System.IO.Directory.Exists(path))
                        {
                            return false;
                        }
                        return (
                                    from f in Directory.EnumerateFiles(path, linkName + ".*", SearchOption.AllDirectories)
                                    where (extensions.Any(ext => ext.ContainsIgnoreCase(Path.GetExtension(f))))
                                    select f
                               ).Count() > 0;
                };

                string launchPadDir = Path.Combine(commonAppDataDir, @"CyviVia\ManagementSuite\LaunchPad");
                string userLaunchPadDir = Path.Combine(localAppDataDir, @"CyviVia\ManagementSuite\LaunchPad");
                string desktopDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);
                // An empty LinkFolder leaves the common programs folder itself to be searched.
                string menuLaunchPadDir = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms) + "\\" + linkFolder;
                var l = LinkExistsIn(launchPadDir);  // common launch pad dir links
                var u = LinkExistsIn(userLaunchPadDir); // user launch pad dir links
                var d = LinkExistsIn(desktopDir); // desktop links
                var c = LinkExistsIn(menuLaunchPadDir); // common menu links
                // The policy is forced to run again only when none of the four places has the
                // link, so a deleted shortcut gets recreated.
                if (!(l || u || d || c))
                {
                    logger.Log($"IsLinkPolicyAndFileSystemLinkDoesntExist: The link for policy: [{linkName}] was not found, making sure link gets installed...");
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                logger.Log($"IsLinkPolicyAndFileSystemLinkDoesntExist: Failed trying to find file system link, error was: {e.ToString()}");
                // Errors count as link present, so a failed lookup never triggers a rerun.
                return false;
            }
        }

        /// <summary>
        /// Checks to see if the policy is ready to run based on a recurring schedule
        /// </summary>
        /// <param name="policyPath">Path to the policy file</param>
        /// <returns></returns>
        private bool ShouldRecurring(string policyPath)
        {
            try
            {
                var p = ClientPolicy.FromFile(policyPath);
                string title = p.PolicyInfo.PortalInfo.GetSetting("Title");

                // Can be null when no status file exists. The push branch then throws, and the
                // catch returns false.
                var s = PolicyStatusInfo.LoadFromFile(policyPath);

                // Push tasks run whenever their status is PENDING or QUEUED, regardless of mode or
                // interval.
                if (p.PolicyInfo.PushTask)
                {
                    if (s.Status == ((int)PolicyStatusInfo.InstStatus.PENDING) ||
                        s.Status == ((int)PolicyStatusInfo.InstStatus.QUEUED))
                    {
                        logger.Log("ShouldRecurring: Push for " + title);
                        // Need an opportunity to push it from the stat files.
                        return true;
                    }
                }
                // Required, non-push, run-once policies are rerun when never executed or when
                // their link is missing. Failures are retried after a timeout.
                if ((p.PolicyInfo.Mode == PolicyOperationMode.Required) && (p.PolicyInfo.PushTask == false) &&
                    (p.PolicyInfo.Interval == PolicyPeriodicInterval.Once))
                {
                    if (s == null)
                    {
                        return false;
                    }
                    if (s.Status == ((int)PolicyStatusInfo.InstStatus.WAITING) || IsLinkPolicyAndFileSystemLinkDoesntExist(p))
                    {//This won't usually happen any more, because the first thing sd/policysync does is set stat file to -1
                        logger.Log($"ShouldRecurring: Policy [{title}] has not been executed, setting up to be executed...");
                        return true;
                    }
                    else if (s.Status == ((int)PolicyStatusInfo.InstStatus.FAILED))
                    {
                        // This return code is retried on every pass without waiting for the
                        // timeout.
                        if(s.ReturnCode == -1918091201)
                            return true;

                        // RequiredPolicyRetryTimeoutHours comes from AgentBehavior; a missing,
                        // zero or negative value means 24 hours. Example: failed at 08:00 with no
                        // setting, eligible again from 08:00 the next day.
                        var threshold = new AgentBehaviorPairs(p.RunInfo.GetSetting("AgentBehavior")).GetPairIntegerValue("RequiredPolicyRetryTimeoutHours", -1);
                        DateTime? lastRun = TimeTToDateTime(s.LastRunTime);
                        if (DateTime.Now - lastRun >= new TimeSpan(((threshold > 0) ? threshold : 24), 0,  0))
                        {
                            logger.Log($"ShouldRecurring: Policy [{title}] was in a failed state and has passed the retry timeout setting, retrying policy...");
                            return true;
                        }
                        return false;
                    }
                }

                // All other run-once policies never recur, including required ones in any other
                // state such as COMPLETED.
                if (p.PolicyInfo.Interval == PolicyPeriodicInterval.Once)
                {
                    return false;
                }
                // OnBoot policies are not queued here and fall through to false.
                if ((p.PolicyInfo.Interval != PolicyPeriodicInterval.OnBoot))
                {
                    // Check for recurring
                    if (s == null)
                    {
                        return false;
                    }
                    // Recommended and Optional policies that have never run are not started here.
                    if ((p.PolicyInfo.Mode == PolicyOperationMode.Recommended || p.PolicyInfo.Mode == PolicyOperationMode.Optional) && s.LastRunTime <= 0)
                    {
                        //This condition will no longer arise, because the first thing sd/policysync does is set stat file to -1
                        return false;
                    }
                    /* Get the threshold */
                    int threshold = new AgentBehaviorPairs(p.RunInfo.GetSetting("AgentBehavior")).GetPairIntegerValue("EnforceThreshold", 0);

                    /* Get the hours interval */
                    int hours = p.PolicyInfo.IntervalHours;
                    /* Get last sync time */
                    DateTime? lastRun = TimeTToDateTime(s.LastRunTime).AddHours(hours);
                    // A policy is due when its last run plus IntervalHours is at or before now
                    // plus EnforceThreshold minutes, so the threshold lets it run slightly early.
                    // Example: last run 10:00, IntervalHours 4, threshold 30 gives due from 13:30.
                    DateTime? now = DateTime.Now.AddMinutes(threshold);
                    // NOT_APPLICABLE policies never recur, however overdue.
                    if ((lastRun <= now) && (s.Status != (int)PolicyStatusInfo.InstStatus.NOT_APPLICABLE))
                    {
                        logger.Log($"ShouldRecurring: Policy [{title}] is a recurring policy and is past the threshold, executing policy...");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Log an error
                logger.Log($"ShouldRecurring: Failed to process policy, error was: [{e.Message}]");
                return false;
            }
            return false;
        }

        protected void CreateRunNow(string policy)
        {
            // Queues a policy for the enforcer by writing a "{priority}.{name}.dat" file into the
            // RunNow folder under common application data; the folder is created on first use.
            var policyDir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), _policyFolder + @"\RunNow");
            if (!Directory.Exists(policyDir))
            {
                Directory.CreateDirectory(policyDir);
            }
            Func<string, string> RunNowFileName = polPath =>
            {
                // Strips everything from the last "._" so that variants of one policy share a
                // queue name. Example: "CP.1067.abc._2.xml" gives "CP.1067.abc", queued as
                // "2.CP.1067.abc.dat".
                var fn = Path.GetFileNameWithoutExtension(polPath);
                return fn.LastIndexOf("._") < 0 ? fn : fn.Substring(0, fn.LastIndexOf("._"));
            };
            Action<string, int> write = (policyPath, priority) =>
            {
                // The .dat file holds the policy path, which the enforcer reads back to run it.
                File.WriteAllText(string.Format("{0}\\{1}.{2}.dat", policyDir, priority, RunNowFileName(policyPath)), policyPath);
            };
            // Any priority prefix counts, so a policy already queued at 0, 1 or 2 is not queued
            // again.
            var queuedCount = Directory.EnumerateFiles(policyDir, "*." + RunNowFileName(policy) + ".dat", SearchOption.TopDirectoryOnly).Count();
            if (queuedCount <= 0)
            {
                // Always priority 2 here, so these entries run after any 0 and 1 entries.
                write(policy, 2);
            }
        }

        /// <summary>
        /// Copies all recurring policies in the folder to the run now folder for execution
        /// </summary>
        /// <param name="folder">The path to the sync folder</param>
        private void CheckFolderForRecurring(string folder)
        {
            if (!System.IO.Directory.Exists(folder))
                return;
            // ShouldRecurring is evaluated for every top-level .xml file; files it cannot read are
            // skipped.
            List<string> todo = (
                from p in Directory.EnumerateFiles(folder, "*.xml", SearchOption.TopDirectoryOnly)
                where ShouldRecurring(p)
                select p
            ).ToList();
            if (todo.Count() > 0)
            {
                // Queued in parallel. CreateRunNow skips a policy that already has a queue entry.
                todo.AsParallel().ForAll(f =>
                {
                    // Only queue up a policy in the RunNow folder if there is not a policy already in the queue...
                    //  ... on the theory that the old one will run prior to the new one.
                    CreateRunNow(f);
                });
            }
        }

        /// <summary>
        /// Copies all recurring policies from the sync folders to the RunNow folder
        /// Called from DoRunablePolicies after obtaining the mutex
        /// </summary>
        protected void PutRecurringInRunNowQueue()
        {
            string folder;
            string commonAppDataDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            folder = Path.Combine(commonAppDataDir, _policyFolder);
            // The common folder is checked first, then the logged-on user's folder when one is
            // known.
            CheckFolderForRecurring(folder);
            string localAppDataDir = LoginUserLocalAppDataDir;
            if (localAppDataDir.Length > 0)
            {
                folder = Path.Combine(localAppDataDir, _policyFolder);
                CheckFolderForRecurring(folder);
            }
        }
        #endregion

        private static string _policyFolder = @"CyviVia\Policies";
        /// <summary>
        /// Held by the enforcing process for the length of DoRunablePolicies. While it exists,
        /// RunPolicy does not launch another enforcer.
        /// </summary>
        private static string _enforcePolicyMutex = @"Global\LD_Enforce_Policy";

        public static string PolicySyncMutexName
        {
            get
            {
                // A Global\ name is visible across sessions, so a PolicySync running in another
                // session is detected too.
                return string.Format("Global\\{0}", "LD_Syncing_Policy_With_Core");
            }
        }

        /// <summary>
        /// Gets the mutex for guarding enforcing the policies
        /// </summary>
        /// <returns>the mutex handle</returns>
        protected System.Threading.Mutex GetMutexForEnforce()
        {
            return GetNamedMutex(_enforcePolicyMutex);
        }

        /// <summary>
        /// Check to see if we should enforce runnable policies
        /// </summary>
        /// <returns></returns>
        private bool ShouldEnforceRunablePolicies()
        {
            // True only when no process currently holds the enforce mutex.
            return (!this.DoesNamedMutexExist(_enforcePolicyMutex));
        }

        /// <summary>
        /// This is the main worker threads that execute the policies.
        /// </summary>
        /// <returns>True if the queues were processed, false if the enforce mutex could not be obtained</returns>
        private bool DoRunablePolicies()
        {
            int exitCode = 0;
            bool bReboot = false;
            string policyFilePath;
            // Null when the enforce mutex already exists, meaning another enforcer is running, or
            // when it could not be created. Either way nothing is processed.
            var mutx = GetMutexForEnforce();
            if (mutx == null)
            {
                logger.Log("Fail get mutex");
                return false;
            }
            // A mutex from GetNamedMutex is always new and already owned by this thread. Mutexes
            // are re-entrant, so this wait returns true at once.
            if (!mutx.WaitOne(100))
            {
                mutx.ReleaseMutex();
                mutx.Dispose();
                mutx = null;
                logger.Log("Fail mutex WaitOne");
                return false;
            }
            logger.Log("Got mutex");

            // Recurring policies are queued before the loop so they run in the same pass as the
            // entries already queued.
            PutRecurringInRunNowQueue();/* Copies all recuring policies from policies templates folders to the RunNow folder */
            // Process all RunNow files until there is not one file for execution
            while ((policyFilePath = GetNextRunNowPolicy()) != null)
            {
                logger.Log("EnforceRunablePolicies: from RunNow=" + policyFilePath);
                // Once a reboot code has been seen, the remaining RunNow entries are not run. They
                // fall to the else branch and are deleted.
                if (!bReboot && RunPolicyForRunNow(policyFilePath, ref exitCode))
                {
                    // This exit code leaves the RunNow file in place and waits 15 seconds. The
                    // next pass takes the queue head again, which may be the same file.
                    if (exitCode == 0x0DAC4035)
                    {
                        logger.Log("EnforceRunablePolicies: queue " + policyFilePath);
                        System.Threading.Thread.Sleep(((15) * 1000) /* 15s delay */);
                    }
                    else
                    {
                        // This exit code stops further runs in this pass, but the current file is
                        // still removed.
                        if (exitCode == 0x0DAC4024)
                        {
                            bReboot = true;
                            logger.Log("EnforceRunablePolicies: Stopped due to rebooting");
                        }
                        if (File.Exists(policyFilePath))
                        {
                            File.Delete(policyFilePath);
                            if (File.Exists(policyFilePath))
                            {
                                logger.Log(string.Format("EnforceRunablePolicies: RunPolicyForRunNow return {0} and failed remove {1}", exitCode, policyFilePath));
                            }
                            else
                            {
                                logger.Log(string.Format("EnforceRunablePolicies: RunPolicyForRunNow return {0} and removed {1}", exitCode, policyFilePath));
                            }
                        }
                    }
                }
                else
                {
                    // Failed or skipped entries are deleted so one bad entry cannot hold the
                    // queue. The log lines tell the reboot case apart.
                    if (File.Exists(policyFilePath))
                    {
                        File.Delete(policyFilePath);
                        if (File.Exists(policyFilePath))
                        {
                            if (!bReboot)
                            {
                                logger.Log(string.Format("EnforceRunablePolicies: RunPolicyForRunNow failed and from RunNow queue failed to remove {0}, exitcode={1}", policyFilePath,
                                exitCode));
                            }
                            else
                            {
                                logger.Log("EnforceRunablePolicies: In rebooting state but from RunNow queue failed to remove " + policyFilePath);
                            }
                        }
                        else
                        {
                            if (!bReboot)
                            {
                                logger.Log(string.Format("EnforceRunablePolicies: RunPolicyForRunNow failed, from RunNow queue remove {0}, exitcode={1}", policyFilePath,
                                exitCode));
                            }
                            else
                            {
                                logger.Log("EnforceRunablePolicies: In rebooting state, from RunNow queue remove " + policyFilePath);
                            }
                        }
                    }
                }
            }
            // Process the removed policies
            while ((policyFilePath = GetNextRemovedPolicy()) != null)
            {
                // The same retry code as the RunNow loop. Any other outcome, success or not,
                // deletes the policy and its .stat file.
                if (RunPolicyForRemove(policyFilePath, ref exitCode))
                {
                    if (exitCode == 0x0DAC4035)
                    {
                        System.Threading.Thread.Sleep(((15) * 1000) /* 15s delay */);
                    }
                    else
                    {
                        System.IO.File.Delete(policyFilePath);
                        // Drops the "xml" extension and adds "stat". Example:
                        // "...\Removed\CP.5.x.xml" gives "...\Removed\CP.5.x.stat". File.Delete
                        // does not throw for a missing file.
                        System.IO.File.Delete(policyFilePath.Substring(0, policyFilePath.Length - 3) + "stat");
                    }
                }
                else
                {
                    System.IO.File.Delete(policyFilePath);
                    System.IO.File.Delete(policyFilePath.Substring(0, policyFilePath.Length - 3) + "stat");
                }
            }

            // Released only after both queues have been drained for this pass.
            mutx.ReleaseMutex();
            mutx.Dispose();
            logger.Log("Released mutex");
            return true;
        }

        /// <summary>
        /// Main entry point for module.
        /// </summary>
        public void EnforceRunablePolicies()
        {
            Func<bool> EnoughRunning = () => {
                var runningDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                         @"\CyviVia\Policies\RunNow\";
                if (!System.IO.Directory.Exists(runningDir))
                {
                    return true;
                }
                // The loop continues while the RunNow folder still has entries, which picks up
                // files queued by RunPolicy during a pass. A missing folder ends it.
                return (!Directory.EnumerateFileSystemEntries(runningDir).Any());
            };
            do
            {
                // Stops at once when another enforcer owns the mutex.
                if (!DoRunablePolicies())
                {
                    break;
                }
                Thread.Sleep(3 * 1000);
            }
            while (!EnoughRunning());
        }

        #region "Windows Mutex Management"
        /// <summary>
        /// RETURNS A NAMED MUTEX THAT HAS FULL RIGHTS FOR EVERYONE.
        /// </summary>
        /// <param name="mutexName">string that contains the mutex name</param>
        /// <returns>the named mutex or null if an error occurred or the mutex already exists</returns>
        public static System.Threading.Mutex GetNamedMutex(string mutexName)
        {
            try
            {
                //-----------------------------------------
                // create a security object that grants 
                // full control to everyone.
                // ----------------------------------------
                // EVERYONE accounts name -- not the Win2k a localized groups, not the group name, and not the accounts name.
                SecurityIdentifier World = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                // Everyone gets full control so that processes in other accounts and sessions can
                // open the mutex, which DoesNamedMutexExist relies on.
                MutexSecurity mSec = new MutexSecurity();
                MutexAccessRule rule = new MutexAccessRule(World, MutexRights.FullControl, AccessControlType.Allow);
                mSec.AddAccessRule(rule);
                bool mutexWasCreated = false;
                // Created owned by the calling thread. If the name already existed, null is
                // returned, so only the creator ever gets a handle from here.
                Mutex m = new Mutex(true, mutexName, out mutexWasCreated, mSec);
                if (!mutexWasCreated)
                {
                    m = null;
                }
                return m;
            }
            catch (Exception exc)
            {
                // Errors, such as access denied on an existing mutex, are logged and give null.
                new RollingLog().Log($"GetNamedMutex: exception {exc.Message}");
            }
            return null;
        }
        #endregion
        #region "Windows Mutex Management"
        /// 
        /// Checks to see if a mutex by the given name exists. 
        /// In .NET - To check for the existence of a named mutex without creating it or entering it, 
        /// call the static OpenExisting method or call the constructor that takes a mutex name and a value that specifies whether the operating-system-wide mutex must be created. 
        ///  If the return value is false then the mutex does not exist. 
        ///  Once you have verified that the mutex exists, you could still raise a WaitHandleCannotBeOpenedException exception. 
        ///   See the known issues for more details.
        /// 
        /// 
        /// string that contains the name to check
        /// true if the mutex exists, false otherwise
        public bool DoesNamedMutexExist(string mutexName)
        {
            // We only check the side effect of the mutex method, for if this is an existing named mutex
            // If it is, then it is locked, because we don't plan on releasing it ever.
            // If it is not, we will throw an exception of type: System.Threading.WaitHandleCannotBeOpenedException
            lock (myLock)
            {
                // Opening the existing mutex and waiting 100 ms is how a holder is detected. If
                // this thread can take it, nobody holds it, so it is released at once and false is
                // returned. If it cannot, another owner has it. A name that was never created
                // throws WaitHandleCannotBeOpenedException and counts as absent.
                try
                {
                    var existing = Mutex.OpenExisting(mutexName);
                    if (existing != null)
                    {
                        if (existing.WaitOne(100))
                        {
                            existing.ReleaseMutex();
                            existing.Dispose();
                            existing = null;
                            return false;
                        }
                        else
                        {
                            existing.Dispose();
                            existing = null;
                            // Every "held" answer costs about 2.1 seconds: the 100 ms wait plus
                            // this sleep. Because myLock is static, concurrent checks in this
                            // process queue up behind it.
                            Thread.Sleep(2000);
                            return true;
                        }
                    }
                    return false;
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException)
                {
                    return false;
                }
                catch (System.UnauthorizedAccessException)
                {
                    // A mutex that exists but cannot be opened with the caller's rights is treated
                    // as held, so callers back off rather than proceed.
                    return true;
                }
            }
        }
        #endregion

        public static string LoginUserLocalAppDataDir
        {
            get
            {
                // Looked up once per process and kept in a static, with a failure kept as an empty
                // string, so later changes are not picked up until the process restarts.
                if (_userLocalAppDataDir == null)
                {
                    // Up to 2048 characters are accepted.
                    int len = 2048;
                    System.Text.StringBuilder ldadDir = new System.Text.StringBuilder(len);
                    if (LoggedOnUserLocalAppDataDir(ldadDir, len))
                    {
                        _userLocalAppDataDir = ldadDir.ToString();
                    }
                    else
                    {
                        _userLocalAppDataDir = string.Empty;
                    }
                }
                return _userLocalAppDataDir;
            }
        }

        static string _userLocalAppDataDir = null;

        private static string MachineImageDirectory
        {
            get
            {
                // Created on first access so SaveImage always has a folder to write to.
                var imageDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyviVia\ManagementSuite\Images\";
                if (!Directory.Exists(imageDir))
                {
                    Directory.CreateDirectory(imageDir);
                }
                return imageDir;
            }
        }

        /// <summary>
        /// Checks to see if the policy logo is embedded, removes the element and sets a path as URL
        /// </summary>
        /// <param name="policyPath"> A policy with a path to check.</param>
        /// <returns> True if any changes were made to file, false otherwise. </returns>
        public static bool CheckPolicyForEmbeddedLogoAndConvertToURL(string policyPath)
        {
            try
            {
                if (policyPath.IsNullOrEmpty())
                    return false;
                if (!File.Exists(policyPath))
                    return false;
                var policy = ClientPolicy.FromFile(policyPath);
                string logoUrl = policy.PolicyInfo.PortalInfo.GetSetting("LogoURL");
                // When LogoURL is already set, Logo is cleared on the loaded object only, and
                // returning false skips the save.
                if (!logoUrl.IsNullOrEmpty())
                {
                    // Already logo set, this is a new side loaded format
                    policy.PolicyInfo.PortalInfo.AddSetting("Logo", "");
                    return false;
                }
                var logo = policy.PolicyInfo.PortalInfo.GetSetting("Logo");
                if (!logo.IsNullOrEmpty())
                {
                    var title = policy.PolicyInfo.PortalInfo.GetSetting("Title");
                    var image = DataCompression.ImageFromCompressedBase64String(logo);
                    // Scaled to fit within 80 by 80 with the aspect ratio kept.
                    image = ImageTools.ResizeImageAndPreserveAspectRatio(image, new Size(80, 80));
                    // Named after the Title, e.g. "Editor-Logo." followed by the format name, in
                    // the shared image folder. A title with characters invalid in file names
                    // throws, and the method returns false.
                    title = string.Format("{0}-Logo.{1}", title, ImageTools.GetImageFormat(image).ToString());
                    ImageTools.SaveImage(Path.Combine(MachineImageDirectory, title), image);
                    policy.PolicyInfo.PortalInfo.AddSetting("Logo", "");
                    policy.PolicyInfo.PortalInfo.AddSetting("LogoURL", Path.Combine(MachineImageDirectory, title));
                }
                else
                {
                    return false;
                }
                // The rewritten policy replaces the original file; true is returned only when this
                // save happens.
                PolicySerialization.ToFile(policyPath, policy);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sort key and result for GetRunNowPathBasedOnTaskNameOrder. Empty fields mark a RunNow
        /// file whose policy could not be loaded.
        /// </summary>
        private struct NamePathPair
        {
            public string taskName;
            public string runNowFilePath;
        }
    }
}
