/*
 * Installs queued packages one at a time through PolicyAPI and mirrors each one's progress onto
 * its DeployPackage and Package for display. Start sets the index to 0, runs the first policy and
 * starts a one-second DispatcherTimer. Each tick stops the timer, reads the current package's
 * status file through UpdateInstallStatus, and restarts the timer only if that returns true. Once
 * the install phase begins, the timer is left stopped while a BackgroundWorker polls the file, and
 * its completion restarts the timer. FinishInstall moves to the next package; when the index
 * returns to -1, the next tick stops the timer and tells the main grid the run has finished.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using PolicyData;
using CyviVia.ClientRollingLog;
using CyviVia.ManagementSuite.Data;
using CymeVia.Resources;
using System.Collections.Generic;

namespace CymeVia
{
    public class DeployManager
    {
        /// <summary>
        /// Outcomes FinishInstall can record; each maps to a matching InstStatus and description.
        /// </summary>
        private enum FinalState { INST_SUCCESS, INST_FAILED, INST_CANCELED, INST_DEFERRED };

        private DispatcherTimer _updateTimer;
        /// <summary>
        /// Last phase seen for the current package. UpdateInstallStatus uses it to decide what a
        /// DOWNLOADING or INSTALLING read means.
        /// </summary>
        private PolicyStatusInfo.InstStatus _curInstStatus;
        private DeployCollection _deployPackages;
        /// <summary>
        /// -1 means no run is in progress; otherwise this is the DeployPackages index of the
        /// package being worked on.
        /// </summary>
        private int _curWorkingPackageIndex = -1;
        /// <summary>
        /// Only ever incremented, so each added package gets a distinct value in _listedPackages.
        /// The shown code reads only that table's keys.
        /// </summary>
        private int _managedPkgCount;
        /// <summary>
        /// Set each time a policy is started; FinishInstall measures how early a success or failure
        /// was reported against it.
        /// </summary>
        private DateTime _installOneStartTime = DateTime.Now;
        /// <summary>
        /// Package IDs currently queued, used to keep a package from being queued twice.
        /// </summary>
        private Hashtable _listedPackages;
        private PolicyAPI _policyApi;
        /// <summary>
        /// Polls the status file off the UI thread while a package is in its install phase; the
        /// timer is idle during that time.
        /// </summary>
        private readonly BackgroundWorker _installStatusPoller = new BackgroundWorker();

        /// <summary>
        /// Created on first access, so callers never see null.
        /// </summary>
        internal DeployCollection DeployPackages
        {
            get
            {
                if (_deployPackages == null)
                {
                    this._deployPackages = new DeployCollection();
                }
                return _deployPackages;
            }
        }

        /// <summary>
        /// Null when no run is going or the index is past the end, e.g. after the list has shrunk.
        /// </summary>
        private DeployPackage CurrentWorkingPackage
        {
            get
            {
                if (_curWorkingPackageIndex >= 0 && _curWorkingPackageIndex < DeployPackages.Count)
                {
                    return (DeployPackages.Get(_curWorkingPackageIndex));
                }
                return null;
            }
        }
       
        public DeployManager()
        {
            this._updateTimer = new DispatcherTimer();
            // The handlers are attached once here, so a second Start adds no second poll or tick.
            this._updateTimer.Tick += _updateTimer_Tick;
            this._installStatusPoller.DoWork += InstallStatusPoller_DoWork;
            this._installStatusPoller.RunWorkerCompleted += InstallStatusPoller_RunWorkerCompleted;
            this._listedPackages = new Hashtable();
            this._curWorkingPackageIndex = -1;
            this._managedPkgCount = 0;
            this._policyApi = new PolicyAPI();
        }

        /// <summary>
        /// Only items of type Package are considered. It returns true on the first one not yet
        /// queued and false for an empty list.
        /// </summary>
        internal bool HasUnaddedPackage(IList addedItems)
        {
            foreach (Package pkg in addedItems)
            {
                if (pkg.Type == Package.PackageType.Package && !_listedPackages.ContainsKey(pkg.ID))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An ID that is already queued is ignored. A new package goes to the end of the queue,
        /// where a running queue still reaches it because GoToNextInstall checks Count each time.
        /// </summary>
        internal void AddInstallPackage(Package pkg)
        {
            if(!_listedPackages.ContainsKey(pkg.ID))
            {
                DeployPackage depkg = new DeployPackage(pkg);
                pkg.ShowPendingBar = Visibility.Visible;
                DeployPackages.Add(depkg);
                _listedPackages[pkg.ID] = _managedPkgCount++;
            }
        }

        /// <summary>
        /// Asks for the download to be cancelled, then reads the status file up to 10 times at 500
        /// ms intervals. This blocks the caller for up to about five seconds and returns true as
        /// soon as CANCELED is seen.
        /// </summary>
        private bool StopInstallOne(DeployPackage pkg)
        {
            int i = 0;
            _policyApi.CancelPolicyDownload(pkg.Pkg.PolicyPath);
            for (; i < 10; i++)
            {
                Thread.Sleep(500);
                PolicyStatusInfo status = _policyApi.PolicyStatusLoadFromFile(pkg.Pkg.PolicyPath);
                if(status != null && status.Status == (int)PolicyStatusInfo.InstStatus.CANCELED)
                {
                    RollingLog.Log("StopInstallOne: stop OK for {0} ", pkg.Name);
                    return true;
                }
            }
            RollingLog.Log("StopInstallOne: stop failed for {0}", pkg.Name);
            return false;
        }

        /// <summary>
        /// Resets the phase to WORKING so the next status read is taken as the start of a download.
        /// It returns RunPolicy's result, or false when there is no current package; the callers
        /// shown ignore it.
        /// </summary>
        private bool InstallOne()
        {
            DeployPackage pkg = CurrentWorkingPackage; 
            if (pkg != null)
            {
                pkg.ShowProgressBar = Visibility.Visible;
                pkg.Pkg.ShowProgressBar = Visibility.Visible;
                RollingLog.Log("Start install: " + pkg.Name);
                this._curInstStatus = PolicyStatusInfo.InstStatus.WORKING;
                pkg.Pkg.Status = PolicyStatusInfo.InstStatus.WORKING;
                this._installOneStartTime = DateTime.Now;
                return _policyApi.RunPolicy(pkg.Pkg.PolicyPath);
            }
            return false;
        }

        /// <summary>
        /// Swaps the pending bar for the progress bar and moves the phase to DOWNLOADING, so later
        /// DOWNLOADING reads update the percentage.
        /// </summary>
        private void DownloadStarted(DeployPackage pkg)
        {
            pkg.ShowProgressBar = Visibility.Visible;
            pkg.Pkg.ShowProgressBar = Visibility.Visible;
            pkg.Pkg.ShowPendingBar = Visibility.Hidden;
            this._curInstStatus = PolicyStatusInfo.InstStatus.DOWNLOADING;
        }

        private void UpdateDownload(DeployPackage pkg, int curDownloadPercent)
        {
            // For example, 42 gives "42 %". The description then fills UIStrings.DownloadStatus
            // with the size reached so far, the total and the unit.
            pkg.Percentage = curDownloadPercent.ToString() + " %";
            pkg.CurPercent = curDownloadPercent;
            pkg.Description = string.Format(UIStrings.DownloadStatus, pkg.SizeForDisplay(curDownloadPercent), pkg.TotalSizeForDisplay, pkg.SizeUnit);
            pkg.Pkg.DownloadingPercentage = curDownloadPercent;
        }

        private void FinishDownload(DeployPackage pkg)
        {
            pkg.Percentage = "100";
            pkg.CurPercent = 100;
            pkg.Description = string.Format(UIStrings.DownloadStatus, pkg.SizeForDisplay(100), pkg.TotalSizeForDisplay, pkg.SizeUnit);
            pkg.Pkg.DownloadingPercentage = 100;
            // Moving to INSTALLING means the next INSTALLING read calls Installing instead of
            // FinishDownload.
            this._curInstStatus = PolicyStatusInfo.InstStatus.INSTALLING;
            RollingLog.Log(" Downloading Finished for {0}", pkg.Name);
        }

        private void Installing(DeployPackage pkg)
        {
            pkg.ShowProgressBar = Visibility.Hidden;
            pkg.Pkg.ShowPendingBar = Visibility.Hidden;
            pkg.ShowInstallingBar = Visibility.Visible;
            pkg.Pkg.ShowInstallingBar = Visibility.Visible;
            // The cancel button is hidden once the install phase starts.
            pkg.ShowCancelButton = Visibility.Hidden;
            pkg.Description = UIStrings.Installing;
            // Leaves the status at INSTALLING so the next INSTALLING read is not taken as a new
            // download.
            this._curInstStatus = PolicyStatusInfo.InstStatus.INSTALLING;
            RollingLog.Log(" Installing {0}", pkg.Name);
            // UpdateInstallStatus returns false on this path, so the timer stays stopped and only
            // one poller run is active; RunWorkerAsync would throw if the worker were still busy.
            this._installStatusPoller.RunWorkerAsync();
        }

        /// <summary>
        /// With 3 packages, index 2 becomes 3, which is not below 3, so it resets to -1 and the
        /// next tick reports the finish.
        /// </summary>
        private void GoToNextInstall()
        {
            _curWorkingPackageIndex++;
            if (_curWorkingPackageIndex < DeployPackages.Count)
            {
                InstallOne();
            }
            else
            {
                _curWorkingPackageIndex = -1;
            }
        }

        /// <summary>
        /// Success or failure reported less than 3 seconds after the policy started is ignored: the
        /// method returns without advancing. UpdateInstallStatus still returns true, so the timer
        /// keeps reading. For example, SUCCESS read at 1.2 s is skipped and applied on a read after
        /// 3 s. Cancel and defer are applied at once.
        /// </summary>
        private void FinishInstall(DeployPackage pkg, FinalState stat)
        {
            if (stat == FinalState.INST_SUCCESS
                || stat == FinalState.INST_FAILED)
            {
                TimeSpan timeSpan = DateTime.Now - _installOneStartTime;

                if (timeSpan.TotalSeconds < 3)
                {
                    return;
                }
            }

            // Clears every bar and the cancel button on both the deploy entry and its package
            // before the final description is set.
            pkg.ShowInstallingBar = Visibility.Hidden;
            pkg.ShowProgressBar = Visibility.Hidden;
            pkg.ShowPendingBar = Visibility.Hidden;
            pkg.ShowCancelButton = Visibility.Hidden;
            pkg.Pkg.ShowPendingBar = Visibility.Hidden;
            pkg.Pkg.ShowProgressBar = Visibility.Hidden;
            pkg.Pkg.ShowInstallingBar = Visibility.Hidden;
            switch (stat)
            {
                case FinalState.INST_SUCCESS:
                    pkg.Description = UIStrings.SuccessfullyInstalled;
                    pkg.Pkg.Status = PolicyStatusInfo.InstStatus.SUCCESS;
                    this._curInstStatus = PolicyStatusInfo.InstStatus.SUCCESS;
                    break;
                case FinalState.INST_FAILED:
                    pkg.Description = UIStrings.Failed;
                    pkg.Pkg.Status = PolicyStatusInfo.InstStatus.FAILED;
                    this._curInstStatus = PolicyStatusInfo.InstStatus.FAILED;
                    break;
                case FinalState.INST_CANCELED:
                    pkg.Description = UIStrings.Cancelled;
                    pkg.Pkg.Status = PolicyStatusInfo.InstStatus.CANCELED;
                    this._curInstStatus = PolicyStatusInfo.InstStatus.CANCELED;
                    break;
                case FinalState.INST_DEFERRED:
                    pkg.Description = UIStrings.Deferred;
                    pkg.Pkg.Status = PolicyStatusInfo.InstStatus.DEFERED;
                    this._curInstStatus = PolicyStatusInfo.InstStatus.DEFERED;
                    break;
                default:
                    break;
            }
            RollingLog.Log("{0}install {1}", pkg.Name, pkg.Description);
            // The next package is started immediately from inside the tick that saw the final
            // state.
            GoToNextInstall();
        }

        /// <summary>
        /// Returns whether the tick should restart the timer. It returns false with no current
        /// package, when the install phase is handed to the poller, or for an unknown status.
        /// </summary>
        private bool UpdateInstallStatus()
        {
            bool keepUpdateTimerGoing = true;
            bool changed = true;
            DeployPackage pkg = CurrentWorkingPackage; 
            if(pkg == null)
            {
                return false;
            }
            PolicyStatusInfo status = this._policyApi.PolicyStatusLoadFromFile(pkg.Pkg.PolicyPath);
            // A missing status file or a TaskIdn of 0 or less means the policy has no task yet, so
            // polling continues without any change.
            if (status == null 
                || status.TaskIdn <= 0)
            {
                return true;
            }
            switch ((PolicyStatusInfo.InstStatus)status.Status)
            {
                // The first DOWNLOADING read after WORKING only switches the bars. Later reads
                // update the total size and percentage, and a percentage of 0 or less is shown as
                // 0.
                case PolicyStatusInfo.InstStatus.DOWNLOADING:
                    if (this._curInstStatus == PolicyStatusInfo.InstStatus.WORKING)
                    {
                        this.DownloadStarted(pkg);
                    }
                    else
                    {
                        if(pkg.Pkg.TotalSize != status.TotalDownloadSize)
                        {
                            pkg.SetTotalSizeForDisplay(status.TotalDownloadSize);
                        }
                        if (status.DownloadPercentage > 0)
                        {
                            this.UpdateDownload(pkg, status.DownloadPercentage);
                        }
                        else
                        {
                            this.UpdateDownload(pkg, 0);
                        }
                    }
                    break;
                // INSTALLING is reported both after download and during install, so the step is
                // chosen by the status already seen: WORKING, then DOWNLOADING, then install.
                case PolicyStatusInfo.InstStatus.INSTALLING:
                    {
                        if (this._curInstStatus == PolicyStatusInfo.InstStatus.WORKING)
                        {
                            this.DownloadStarted(pkg);
                        }
                        else if (_curInstStatus == PolicyStatusInfo.InstStatus.DOWNLOADING)
                        {
                            this.FinishDownload(pkg);
                        }
                        else
                        {
                            this.Installing(pkg);
                            keepUpdateTimerGoing = false;
                        }
                    }
                    break;
                case PolicyStatusInfo.InstStatus.DEFERED:
                    this.FinishInstall(pkg, FinalState.INST_DEFERRED);
                    break;
                case PolicyStatusInfo.InstStatus.SUCCESS:
                case PolicyStatusInfo.InstStatus.COMPLETED:
                    this.FinishInstall(pkg, FinalState.INST_SUCCESS);
                    break;
                case PolicyStatusInfo.InstStatus.FAILED:
                    this.FinishInstall(pkg, FinalState.INST_FAILED);
                    break;
                case PolicyStatusInfo.InstStatus.CANCELED:
                    this.FinishInstall(pkg, FinalState.INST_CANCELED);
                    break;
                // The policy has not reported progress yet; keep polling.
                case PolicyStatusInfo.InstStatus.WORKING:
                    break;
                // Any other status shows a generic error and does not restart the timer, leaving
                // the index where it is.
                default:
                    pkg.Description = UIStrings.UnspecifiedError;
                    keepUpdateTimerGoing = false;
                    break;
            }
            if (changed)
            {
                DeployList.Refresh();
                LaunchpadList.Refresh();
            }

            return keepUpdateTimerGoing;
        }

        /// <summary>
        /// Stopping before the read and starting again afterwards makes the next read come a full
        /// interval after this one ends.
        /// </summary>
        private void _updateTimer_Tick(object sender, EventArgs e)
        {
            // -1 means the queue ran out, or its current package was the last and was removed, so
            // the timer stops and the main grid is notified.
            if (_curWorkingPackageIndex < 0)
            {
                this._updateTimer.Stop();
                MainGrid.MainGridInstance.OnInstallFinish();
                return;
            }
            this._updateTimer.Stop();
            if (UpdateInstallStatus())
            {
                _updateTimer.Start();
            }
        }

        /// <summary>
        /// Starts a run only when none is going. During a run it just refreshes, because packages
        /// added meanwhile are reached by GoToNextInstall.
        /// </summary>
        internal void Start()
        {
            if (_curWorkingPackageIndex < 0)
            {
                this._curWorkingPackageIndex = 0;
                InstallOne();
                this._updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
                this._updateTimer.Start();
            }

            LaunchpadList.Refresh();
        }

        /// <summary>
        /// Runs on a worker thread and reads the status file once a second. It stops after SUCCESS,
        /// COMPLETED, CANCELED or DEFERED has been seen on three reads (counted in total, not
        /// necessarily in a row) or after one FAILED read. For example, three SUCCESS reads end it
        /// after about 3 seconds.
        /// </summary>
        private void InstallStatusPoller_DoWork(object sender, DoWorkEventArgs e)
        {
            bool done = false;
            DeployPackage pkg = CurrentWorkingPackage;
            int sucessCount = 0;
                                                
            while(pkg != null && !done)
            {
                switch ((PolicyStatusInfo.InstStatus)this._policyApi.PolicyStatusLoadFromFile(pkg.Pkg.PolicyPath).Status)
                {
                    case PolicyStatusInfo.InstStatus.SUCCESS:
                    case PolicyStatusInfo.InstStatus.COMPLETED:
                    case PolicyStatusInfo.InstStatus.CANCELED:
                    case PolicyStatusInfo.InstStatus.DEFERED:
                        {
                            sucessCount++;
                            if (sucessCount >= 3)
                            {
                                done = true;
                            }
                        }
                        break;
                    case PolicyStatusInfo.InstStatus.FAILED:
                        done = true;
                        break;
                    default:
                        break;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Raised back on the UI thread. The next tick reads the final state and calls
        /// FinishInstall; if the file still reads INSTALLING, Installing runs again and starts
        /// another poll.
        /// </summary>
        private void InstallStatusPoller_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this._updateTimer.Start();
        }

        /// <summary>
        /// Empties the queue and the ID set together, so a cleared package can be queued again.
        /// </summary>
        internal void Clear()
        {
            DeployPackages.Clear();
            _listedPackages.Clear();
        }

        /// <summary>
        /// Called from the deploy list's cancel button. It removes the package, keeps the index
        /// pointing at the right package, and starts the next install when the current one was
        /// removed.
        /// </summary>
        internal void RemoveFromInstallList(DeployPackage pkg)
        {
            DeployPackage curPkg = CurrentWorkingPackage; 
            // Cancelling the package being worked on must stop its policy first; if that fails the
            // package stays queued. Any other package, or one with no run going, just leaves the
            // list.
            if (curPkg != null && curPkg.ID == pkg.ID)
            {
                if (!StopInstallOne(pkg))
                {
                    MessageBox.Show(string.Format(UIStrings.StopFailed, pkg.Name));
                    return;
                }
            }

            // The ID leaves _listedPackages first, so the same package can be queued again later.
            _listedPackages.Remove(pkg.ID);
            DeployPackages.Remove(pkg);
            pkg.Pkg.ShowProgressBar = Visibility.Hidden;
            pkg.Pkg.ShowPendingBar = Visibility.Hidden;
            pkg.Pkg.ShowInstallingBar = Visibility.Hidden;

            // A package removed from before the one being worked on moves that one down a place.
            if (curPkg != null && curPkg.ID != pkg.ID && CurrentWorkingPackage != curPkg)
            {
                // For example, with A, B, C queued and C at index 2, removing A leaves B, C; index
                // 2 no longer yields C, so it drops to 1.
                _curWorkingPackageIndex--;
            }
            // After the current package is removed, the same index holds the package that followed
            // it. For example, with A, B, C and B at 1, removing B leaves A, C, so index 1 starts
            // C without incrementing.
            if (curPkg != null && curPkg.ID == pkg.ID)
            {
                //install next one
                if (_curWorkingPackageIndex < DeployPackages.Count)
                {
                    InstallOne();
                }
                else
                {
                    // Removing the last package ends the run; the next tick stops the timer and
                    // reports the finish.
                    _curWorkingPackageIndex = -1;
                }
            }
            DeployList.Refresh();
            LaunchpadList.Refresh();
        }
    }

}
