/*
 * Repairs leftover policy state on the client. Policy status files still marked installing,
 * working or downloading are set to failed and reported through sendtaskstatus.exe. Image files
 * that no policy references are then deleted, and policies with embedded logos are handed to
 * PolicyAPI for conversion to URLs. Policy and .stat files are read from the Policies folder under
 * both CommonApplicationData and the logged-in user's local app data. ScrubPolicies runs the
 * status pass and then ConvertEmbeddedPolicyLogosToURLs, which calls CheckForOrphanedImageFiles
 * before AreThereEmbeddedLogos. Both passes are skipped while sdclient or vulscan runs, and orphan
 * cleanup is also skipped while the process checked by IsPortalManagerRunning runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CyviVia.ClientRollingLog;
using CyviVia.ManagementSuite.Data;
using PolicyData;

namespace PolicySync
{
    public class PolicyScrubber
    {
        /// <summary>
        /// Checked twice: once before the status pass and again before the logo pass.
        /// </summary>
        private bool IsSDClientOrVulscanRunning()
        {
            return Utilities.IsAnyProcessRunningInList(new[] { "sdclient", "vulscan" });
        }
        /// <summary>
        /// A relative path that is combined with both app data roots. The trailing backslash
        /// carries into the combined folder path.
        /// </summary>
        private const string PolicyFolderSubPath = @"CyviVia\Policies\";
        /// <summary>
        /// Creates the Images folder on every read if it is missing, so callers can enumerate or
        /// delete in it without their own existence check.
        /// </summary>
        public static string MachineImageDirectory {
            get {
                string ret = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyviVia\ManagementSuite\Images\";
                if (!Directory.Exists(ret)) {
                    Directory.CreateDirectory(ret);
                }
                return ret;
            }
        }

        /// <summary>
        /// Runs sendtaskstatus.exe from the install dir with the core name, the task id and a fixed
        /// return code, marking the task complete. It waits up to 1000 * 60 * 5 = 300000 ms; a
        /// process still running after that is left running. Failures are logged with the task id
        /// and not rethrown.
        /// </summary>
        public static void SendStatusUpdate(int iTaskId)
        {
            try
            {
                string sendTaskStatusExe = Path.Combine(SyncHandler.GetClientInstallDir, "sendtaskstatus.exe");
                string sendTaskStatusArgs = string.Format("-coreandip={0} -taskid={1} -retcode={2} -complete", PolicyRequester.CoreName, iTaskId, 16386);
                using (Process p = Process.Start(sendTaskStatusExe, sendTaskStatusArgs))
                    p.WaitForExit(/* 5 mins */1000 * 60 * 5);
            }
            catch (Exception ex)
            {
                RollingLog.Log("PolicyScrubber.SendStatusUpdate: Got an exception trying to send task status for scrubbed policies, exception was: [{0}], taskid was: [{1}]", ex.Message, iTaskId);
            }
        }

        private PolicyScrubber()
        {
        }

        public static PolicyScrubber Instance()
        {
            return new PolicyScrubber();
        }

        /// <summary>
        /// Passes the top-level files that match the pattern to colAction, and does nothing when
        /// the folder is missing. The sequence is lazy, so the file listing actually happens inside
        /// colAction's AddRange.
        /// </summary>
        private void AddFiles(string directory, string fileTypes, Action<IEnumerable<string>> colAction) {
            if (Directory.Exists(directory)) {
                colAction(Directory.EnumerateFiles(directory, fileTypes, SearchOption.TopDirectoryOnly));
            }
        }

        /// <summary>
        /// Each scrubbed file is saved as failed before its status is sent. SendStatusUpdate
        /// swallows its own errors, so a failed send still leaves the file marked failed and the
        /// loop goes on.
        /// </summary>
        public void ScrubPolicies()
        {
            try
            {
                if (IsSDClientOrVulscanRunning())
                {
                    RollingLog.Log("PolicyScrubber.ScrubPolicies: sdclient or vulscan is currently running, skipping policy scrub.");
                    return;
                }
                RollingLog.Log("PolicyScrubber.ScrubPolicies: Starting to scrub policies...");
                int iScrubbedPoliciesCount = 0;
                List<string> statFiles = new List<string>();
                // Takes the second dot-separated part of the file name as the task id, so
                // "policy.42.stat" gives 42. A name with no second part, or a non-number there,
                // throws. That ends the whole pass in the catch below, skipping the remaining
                // files and the logo pass.
                Func<string, int> TaskIdFromStatFileName = (statFile) => Convert.ToInt32(Path.GetFileName(statFile).Split('.')[1]);

                string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                AddFiles(Path.Combine(commonAppDataPath, PolicyFolderSubPath), "*.stat", col => statFiles.AddRange(col));
                AddFiles(Path.Combine(PolicyAPI.LoginUserLocalAppDataDir, PolicyFolderSubPath), "*.stat", col => statFiles.AddRange(col));
                var workingStatus = new int[] { (int)PolicyStatusInfo.InstStatus.INSTALLING, (int)PolicyStatusInfo.InstStatus.WORKING, (int)PolicyStatusInfo.InstStatus.DOWNLOADING };
                statFiles.ForEach(s => {
                    PolicyStatusInfo status = PolicyStatusInfo.LoadFromFile(s);
                    // Only the three working states qualify, and a status carrying either of the
                    // two listed return codes is left untouched even then.
                    if (workingStatus.Contains(status.Status) && status.ReturnCode != 229392420 && status.ReturnCode != 229638145) {
                        RollingLog.Log("PolicyScrubber.ScrubPolicies: Policy [{0}] needs to be scrubbed, it's current status is [{1}], setting it to failed and sending task status to the core...", s, status.Status);
                        iScrubbedPoliciesCount++;
                        status.Status = (int)PolicyStatusInfo.InstStatus.FAILED;
                        status.ToStatusFile(s);
                        SendStatusUpdate(TaskIdFromStatFileName(s));
                    }
                });
                if (iScrubbedPoliciesCount == 1)
                    RollingLog.Log("PolicyScrubber.ScrubPolicies: Finished scrubbing policies, [{0}] policy needed scrubbing.", iScrubbedPoliciesCount);
                else
                    RollingLog.Log("PolicyScrubber.ScrubPolicies: Finished scrubbing policies, [{0}] policies needed scrubbing.", iScrubbedPoliciesCount);

                // Reached only when the status pass finishes without an exception.
                ConvertEmbeddedPolicyLogosToURLs();

            }
            catch (Exception ex)
            {
                RollingLog.Log("PolicyScrubber.ScrubPolicies: Got an exception trying to scrub existing policies, exception was: [{0}]", ex.Message);
            }
        }

        /// <summary>
        /// Returns true as soon as one policy has a non-empty Logo setting; the callback returns
        /// false to end the walk. A file that fails to parse is deleted and the walk goes on. An
        /// exception ends the walk with false, because bRet is still unset at that point. Each
        /// valid policy without a logo adds a 50 ms pause, so 20 such files take at least one
        /// second.
        /// </summary>
        private bool AreThereEmbeddedLogos(List<string> policyList)
        {
            //early exit
            if (policyList == null || policyList.Count <= 0)
                return false;

            bool bRet = false;
            policyList.ForEachStoppable(pol => {
                try
                {
                    ClientPolicy policy = ClientPolicy.FromFile(pol);
                    if (policy == null)
                    {
                        RollingLog.Log("PolicyScrubber.AreThereEmbeddedLogos: Policy file: [" + pol + "] appears to be invalid, skipping embedded logo check and deleting policy file...");
                        File.Delete(pol);
                        return true;
                    }

                    //if there is an embedded logo, set the bRet and exit early
                    if (!policy.PolicyInfo.PortalInfo.GetSetting("Logo").IsNullOrEmpty())
                    {
                        bRet = true;
                        return false;
                    }
                    Thread.Sleep(50);
                    return true;
                } catch (Exception e) {
                    RollingLog.Log("Got an exception checking for embedded logo, exception was: [" + e.Message + "]");
                    return false;
                }
            });
            return bRet;
        }

        /// <summary>
        /// Converts policies one file at a time within a 10-minute budget counted from the first
        /// loop check. Files not reached when the budget runs out are left for a later run.
        /// </summary>
        private void ConvertEmbeddedPolicyLogosToURLs()
        {
            if (IsSDClientOrVulscanRunning())
            {
                RollingLog.Log("PolicyScrubber.ConvertEmbeddedPolicyLogosToURLs: sdclient or vulscan is currently running, skipping the check for embedded policy images");
                return;
            }
            RollingLog.Log("PolicyScrubber.ConvertEmbeddedPolicyLogosToURLs: Checking for embedded policy images...");

            //get policies
            List<string> policyFiles = new List<string>();
            string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            AddFiles(Path.Combine(commonAppDataPath, PolicyFolderSubPath), "*.xml", col => policyFiles.AddRange(col));
            AddFiles(Path.Combine(PolicyAPI.LoginUserLocalAppDataDir, PolicyFolderSubPath), "*.xml", col => policyFiles.AddRange(col));

            //cleanout any orphaned image files while we're at it
            CheckForOrphanedImageFiles(policyFiles);

            //quick recursive lookup for any lingering embedded images
            if (!AreThereEmbeddedLogos(policyFiles))
            {
                RollingLog.Log("PolicyScrubber.ConvertEmbeddedPolicyLogosToURLs: No embedded logos to convert, skipping...");
                return;
            }

            //set a limit on how much time we can spend re-encoding policies
            DateTime startTime = DateTime.Now;
            TimeSpan maxReEncodingTime = new TimeSpan(0, 10, 0);

            //for each policy, check for embedded images and re-encode them
            int i = 0;
            // i counts files, not conversions. With 5 files the loop leaves through the i >= Count
            // branch after the fifth, unless 10 minutes pass first; each converted file adds a 1 s
            // pause.
            while (DateTime.Now - startTime < maxReEncodingTime)
            {
                if (i >= policyFiles.Count)
                {
                    RollingLog.Log("PolicyScrubber.ConvertEmbeddedPolicyLogosToURLs: Finished checking for embedded policy images");
                    return;
                }
                if (PolicyAPI.CheckPolicyForEmbeddedLogoAndConvertToURL(policyFiles[i]))
                {
                    RollingLog.Log("PolicyScrubber.ConvertEmbeddedPolicyLogosToURLs: Policy: [" + policyFiles[i] + "] had an embedded logo and was updated");
                    Thread.Sleep(1000); // avoid any race conditions
                }
                i++;
            }
            RollingLog.Log("PolicyScrubber.ConvertEmbeddedPolicyLogosToURLs: Finished checking for embedded policy images");
        }

        /// <summary>
        /// Deletes every file in the Images folder whose name, ignoring case, is not the last
        /// segment of some policy's LogoURL or ScreenShot_0 to ScreenShot_2 setting. Policies that
        /// fail to parse are deleted and contribute no names. With no policy files it returns
        /// before touching images, so an empty list never empties the folder. Any exception,
        /// including a failed delete, is logged and stops the remaining deletions.
        /// </summary>
        private void CheckForOrphanedImageFiles(List<string> policyFiles)
        {
            //basic error checking
            if (policyFiles == null || policyFiles.Count <= 0)
                return;

            try
            {
                RollingLog.Log("PolicyScrubber.CheckForOrphanedImageFiles: Checking for orphaned policy images...");

                //check to see if a portalmanager is running, since she could be updating the hashes at any time while this function is running
                if (IsPortalManagerRunning()) {
                    RollingLog.Log("PolicyScrubber.CheckForOrphanedImageFiles: Portal manager is running, skipping orphaned policy images check...");
                    return;
                }

                //setup a lambda expression to check for existing file(s) and call a passed in expression if the string is something other than the empty string
                Action<string, Action<string>> addIfExists = (image, a) => { if (!image.IsNullOrEmpty()) a(Path.GetFileName(image)); };

                HashSet<string> existingImageHashes = GetExistingImages();

                //loop through the existing policies and compile a list of images
                HashSet<string> policyImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                policyFiles.ForEach(pol => {
                    ClientPolicy policy = ClientPolicy.FromFile(pol);
                    if (policy == null)
                    {
                        RollingLog.Log("PolicyScrubber.CheckForOrphanedImageFiles: Policy file: [" + pol + "] appears to be invalid, skipping orphaned image check and deleting policy file...");
                        File.Delete(pol);
                        return;
                    }
                    addIfExists(policy.PolicyInfo.PortalInfo.GetSetting("LogoURL"), (hs) => policyImages.Add(hs));
                    addIfExists(policy.PolicyInfo.PortalInfo.GetSetting("ScreenShot_0"), (hs) => policyImages.Add(hs));
                    addIfExists(policy.PolicyInfo.PortalInfo.GetSetting("ScreenShot_1"), (hs) => policyImages.Add(hs));
                    addIfExists(policy.PolicyInfo.PortalInfo.GetSetting("ScreenShot_2"), (hs) => policyImages.Add(hs));
                });
                // After ExceptWith only unreferenced names remain. The set uses OrdinalIgnoreCase,
                // so a case difference does not get a referenced image deleted.
                existingImageHashes.ExceptWith(policyImages);
                existingImageHashes.ForEach(file => File.Delete(Path.Combine(MachineImageDirectory, file)));
            }
            catch (Exception e)
            {
                RollingLog.Log("PolicyScrubber.CheckForOrphanedImageFiles: Error checking for orphaned policy image files, error was: [" + e.ToString() + "]");
            }
        }

        private bool IsPortalManagerRunning() {
            return Utilities.IsAnyProcessRunningInList(new[] { "ixnevo" });
        }

        /// <summary>
        /// Returns bare file names from the top level of the Images folder in a case-insensitive
        /// set. The caller rebuilds full paths with MachineImageDirectory.
        /// </summary>
        private HashSet<string> GetExistingImages() {
            List<string> existingFiles = new List<string>();
            AddFiles(MachineImageDirectory, "*.*", col => existingFiles.AddRange(col));

            //make sure to convert to hashes using the ordinal-ignore comparer
            existingFiles = existingFiles.Select(file => Path.GetFileName(file)).ToList();
            return new HashSet<string>(existingFiles, StringComparer.OrdinalIgnoreCase);
        }
    }
}
