using System;
using System.Linq;
using System.Threading;
using CyviVia.ClientRollingLog;
using CyviVia.ManagementSuite.Data;
using PolicyData;

namespace PolicySync
{
    class Program
    {
        /// <summary>
        /// /enforce: run the run-now and recurring queue (no scrub: PolicyAPI.RunPolicy has just marked
        /// its policy working). /logtype=TYPE [/taskid=N], /logfile=NAME: print that log. /alllogs,
        /// /debuglogs: print a Base64 zip of the logs. No argument: holding the sync mutex, scrub
        /// (PolicyAPI.RefreshTasksFromCore waits for 0).
        /// </summary>
        static int Main(string[] args)
        {
            CRunInfo runInfo = new CRunInfo();
            runInfo.FromCommandline(string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)));
            RollingLog.Log("PolicySync started with [{0}]", string.Join(" ", args));

            LogFile logFile = LogFile.GetInstance();
            if (runInfo.ContainsSetting("logtype") || runInfo.ContainsSetting("logfile"))
            {
                bool found = runInfo.ContainsSetting("logtype")
                    ? logFile.SetPathByType(runInfo.GetSetting("logtype"), runInfo.GetSettingInt("taskid"))
                    : logFile.SetPathByFileName(runInfo.GetSetting("logfile"));
                if (!found)
                {
                    RollingLog.Log("PolicySync: no log found for [{0}]", string.Join(" ", args));
                    return 1;
                }
                try
                {
                    Console.Write(logFile.ReadContent());
                    return 0;
                }
                catch (Exception ex)
                {
                    RollingLog.Log("PolicySync: could not read log, exception was: [{0}]", ex.Message);
                    return 1;
                }
            }
            if (runInfo.ContainsSetting("alllogs"))
            {
                logFile.GetAndZipAllClientLogs();
                return 0;
            }
            if (runInfo.ContainsSetting("debuglogs"))
            {
                logFile.GetAndZipAllDebugLogs();
                return 0;
            }

            if (runInfo.ContainsSetting("enforce"))
            {
                new PolicyAPI().EnforceRunablePolicies();
            }
            else
            {
                // The sync run holds the sync mutex that PolicyAPI's ...Ex calls look for (null if it could not be had).
                Mutex syncMutex = PolicyAPI.GetNamedMutex(PolicyAPI.PolicySyncMutexName);
                try
                {
                    PolicyScrubber.Instance().ScrubPolicies();
                }
                finally
                {
                    if (syncMutex != null)
                    {
                        syncMutex.ReleaseMutex();
                        syncMutex.Dispose();
                    }
                }
            }
            RollingLog.Log("PolicySync finished");
            return 0;
        }
    }
}
