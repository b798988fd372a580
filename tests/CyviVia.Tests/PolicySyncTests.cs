/*
 * Runs PolicySync.exe end to end, one switch per test, against a fresh share folder and agent
 * folder that the constructor builds and registers in the test registry, then checks exit codes,
 * standard output and the files each run leaves. Stat and StatusOf write and read a task's status
 * XML, CP.<id>.T.stat, and Policy writes a minimal policy whose LogoURL decides which image counts
 * as referenced. The log switches print a log's text, or a zip encoded as base64, on standard
 * output, and ZipEntries turns that into sorted entry names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace CyviVia.Tests
{
    /// <summary>
    /// PolicySync.exe run from its start under mono. Mono's all-users application data folder is
    /// /usr/share: each run gets its own mount namespace where an overlay puts the test's usr folder
    /// over /usr (TestEnv.RunOverlaid), so what the program reads and writes there stays in the test.
    /// </summary>
    public sealed class PolicySyncTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own TestEnv folder,
        /// which Dispose removes.
        /// </summary>
        readonly TestEnv env = new TestEnv();
        /// <summary>
        /// Files under this folder appear to the program under /usr/share, so Policies is
        /// /usr/share/CyviVia/Policies inside the run, the path that the queue entry in the first
        /// test names.
        /// </summary>
        string Share => Path.Combine(env.Dir, "usr", "share");
        string Agent => Path.Combine(env.Dir, "agent");
        string Policies => Path.Combine(Share, "CyviVia", "Policies");
        string Images => Path.Combine(Share, "CyviVia", "ManagementSuite", "Images");
        /// <summary>
        /// The program's own log file, read after a run; the /alllogs zip also packs it as
        /// PolicySync.exe.log.
        /// </summary>
        string LogText => File.ReadAllText(Path.Combine(Share, "CyviVia", "Log", "PolicySync.exe.log"));

        public PolicySyncTests()
        {
            // Creates the queue, image, agent data and log folders that the tests write into or
            // read from.
            foreach (string dir in new[] { Path.Combine(Policies, "RunNow"), Images, Path.Combine(Agent, "Data"), Path.Combine(Share, "CyviVia", "Log") })
                Directory.CreateDirectory(dir);
            // The log4net configuration goes into the agent folder, which the WinClient Path value
            // set next names.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientRollingLog.log4net"), Path.Combine(Agent, "ClientRollingLog.log4net"));
            env.SetMachineValue(@"SOFTWARE\CyviVia\ManagementSuite\WinClient", "Path", Agent);
            // This address comes back in every status report, as -coreandip=127.0.0.1.
            env.SetMachineValue(@"Software\Wow6432Node\Intel\CyviVia\LDWM", "CoreServer", "127.0.0.1");
        }

        (int ExitCode, string Output) Run(string args) => env.RunOverlaid(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PolicySync.exe"), args);

        /// <summary>
        /// Without a returnCode the file carries -1, which none of the exempt cases use.
        /// </summary>
        void Stat(int taskId, int status, int returnCode = -1) =>
            File.WriteAllText(Path.Combine(Policies, "CP." + taskId + ".T.stat"), "<PolicyStatusInfo><Status>" + status + "</Status><ReturnCode>" + returnCode + "</ReturnCode></PolicyStatusInfo>");

        /// <summary>
        /// Throws if the status file is missing or has no Status element.
        /// </summary>
        int StatusOf(int taskId) => (int)XDocument.Load(Path.Combine(Policies, "CP." + taskId + ".T.stat")).Root.Element("Status");

        /// <summary>
        /// The LogoURL path keeps its image: "images/Kept.PNG" keeps kept.png, so the match ignores
        /// the folder and case.
        /// </summary>
        void Policy(string name, string itemType, string logoUrl) =>
            File.WriteAllText(Path.Combine(Policies, name), "<ClientPolicy><PolicyInfo><PortalInfo><p><Name>LogoURL</Name><Val>" + logoUrl
                + "</Val></p></PortalInfo><ItemType>" + itemType + "</ItemType></PolicyInfo></ClientPolicy>");

        [Fact]
        public void EnforceRunsTheRunNowQueueAndScrubsNothing()
        {
            // Task 1 is left in status 2.
            Stat(1, 2);
            Policy("CP.7.App._a.xml", "SWD", "images/Kept.PNG");
            // The queue entry holds the policy's path as the program sees it inside the overlay.
            File.WriteAllText(Path.Combine(Policies, "RunNow", "2.CP.7.App.dat"), "/usr/share/CyviVia/Policies/CP.7.App._a.xml");

            Assert.Equal(0, Run("/enforce").ExitCode);

            // A task still working is not taken for a stuck one.
            Assert.Equal(2, StatusOf(1));
            // The queued policy was started (marked working) and left the queue.
            Assert.Empty(Directory.GetFiles(Path.Combine(Policies, "RunNow")));
            // The status file's name drops the "._a.xml" tail from the policy name, so
            // CP.7.App._a.xml becomes CP.7.App.stat.
            Assert.Contains("<Status>1</Status>", File.ReadAllText(Path.Combine(Policies, "CP.7.App.stat")));
        }

        [Fact]
        public void WithoutArgumentsScrubsStatuses1To3UnlessExemptAndDeletesInvalidPoliciesAndOrphanedImagesButRunsNoQueue()
        {
            // Tasks 5 and 6 have statuses inside 1 to 3 but carry return codes that exempt them.
            Stat(1, 1); Stat(2, 2); Stat(3, 3); Stat(4, 4); Stat(5, 3, 229392420); Stat(6, 2, 229638145);
            // Each status report the program sends becomes one line in sent.txt.
            TestEnv.WriteNotingSendTaskStatus(Agent, Path.Combine(env.Dir, "sent.txt"));
            Policy("CP.7.App._a.xml", "SWD", "images/Kept.PNG");
            File.WriteAllText(Path.Combine(Policies, "CP.8.Bad._b.xml"), "not a policy");
            File.WriteAllText(Path.Combine(Images, "kept.png"), "");
            File.WriteAllText(Path.Combine(Images, "orphan.png"), "");
            File.WriteAllText(Path.Combine(Policies, "RunNow", "2.CP.7.App.dat"), "x");

            Assert.Equal(0, Run("").ExitCode);

            // Tasks 1 to 3 become 5, task 4 stays 4, and the exempt tasks 5 and 6 keep 3 and 2.
            Assert.Equal(new[] { 5, 5, 5, 4, 3, 2 }, Enumerable.Range(1, 6).Select(StatusOf));
            // Only tasks 1 to 3 are reported, each with return code 16386; the lines are sorted
            // because the send order isn't fixed.
            Assert.Equal(new[] { 1, 2, 3 }.Select(id => "-coreandip=127.0.0.1 -taskid=" + id + " -retcode=16386 -complete"),
                File.ReadAllLines(Path.Combine(env.Dir, "sent.txt")).OrderBy(l => l));
            // A policy file that isn't XML is deleted.
            Assert.False(File.Exists(Path.Combine(Policies, "CP.8.Bad._b.xml")));
            // orphan.png is deleted because no policy's LogoURL names it.
            Assert.Equal(new[] { "kept.png" }, Directory.GetFiles(Images).Select(Path.GetFileName));
            // Without /enforce the queue entry stays put.
            Assert.True(File.Exists(Path.Combine(Policies, "RunNow", "2.CP.7.App.dat")));
        }

        [Fact]
        public void LogTypePrintsTheLogOfThatTypeAndNothingForAnUnknownType()
        {
            File.WriteAllText(Path.Combine(Agent, "Data", "sdclient_task42.log"), "task 42 log");
            File.WriteAllText(Path.Combine(Agent, "Data", "sdclient.log"), "shared log");
            File.WriteAllText(Path.Combine(Share, "CyviVia", "Log", "localsch.log"), "scheduler log");

            // Task 42 has its own sdclient_task42.log; task 7 has none and falls back to the
            // shared sdclient.log.
            Assert.Equal((0, "task 42 log"), Run("/logtype=sdclient /taskid=42"));
            Assert.Equal((0, "shared log"), Run("/logtype=sdclient /taskid=7"));
            Assert.Equal((0, "scheduler log"), Run("/logtype=localscheduler"));
            // An unknown type gives exit code 1 and no output, and is noted in the program's log.
            Assert.Equal((1, ""), Run("/logtype=nosuchtype"));
            Assert.Contains("no log found for [/logtype=nosuchtype]", LogText);
        }

        [Fact]
        public void LogFilePrintsAFileOfTheSearchedFoldersButNotOneClimbingOut()
        {
            File.WriteAllText(Path.Combine(Agent, "Data", "agent.log"), "agent log");
            File.WriteAllText(Path.Combine(env.Dir, "outside.log"), "outside");

            Assert.Equal((0, "agent log"), Run("/logfile=agent.log"));
            // A name climbing out with ".." is refused even though the file exists.
            Assert.Equal((1, ""), Run("/logfile=../outside.log"));
            Assert.Equal((1, ""), Run("/logfile=missing.log"));
            Assert.Contains("log file 'missing.log' does not exist", LogText);
        }

        [Fact]
        public void AllLogsZipsOnlyLogFilesAndDebugLogsZipsEveryFile()
        {
            File.WriteAllText(Path.Combine(Agent, "Data", "sdclient.log"), "shared log");
            // A leftover in the copy folder is packed too, unless the extension filter drops it.
            Directory.CreateDirectory(Path.Combine(Agent, "Data", "TempLogsDir"));
            File.WriteAllText(Path.Combine(Agent, "Data", "TempLogsDir", "leftover.txt"), "x");
            Directory.CreateDirectory(Path.Combine(Share, "CyviVia", "DebugLog", "sub"));
            File.WriteAllText(Path.Combine(Share, "CyviVia", "DebugLog", "sub", "trace.txt"), "trace");

            // leftover.txt in the copy folder is dropped by the extension filter, so only .log
            // files are packed.
            Assert.Equal(new[] { "PolicySync.exe.log", "sdclient.log" }, ZipEntries(Run("/alllogs")));
            // Entries are stored by file name alone, without the sub folder.
            Assert.Equal(new[] { "trace.txt" }, ZipEntries(Run("/debuglogs")));
            // The zip is built without leaving a .zip file in the data folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(Agent, "Data")).Where(f => f.EndsWith(".zip")));
        }

        [Fact]
        public void AllLogsSkipsAnUnreadableFolderAndAFailedRunLeavesNoCopiesBehind()
        {
            File.WriteAllText(Path.Combine(Agent, "Data", "sdclient.log"), "shared log");
            // The locked folder makes the first run meet an unreadable folder; the held file makes
            // a later run meet an unreadable file.
            string locked = Path.Combine(Share, "Quamenia", "Log", "locked"), held = Path.Combine(Share, "vulscan", "held.log");
            Directory.CreateDirectory(locked);
            Unreadable(locked);
            // The unreadable folder is skipped and the zip still carries the other logs.
            Assert.Equal(new[] { "PolicySync.exe.log", "sdclient.log" }, ZipEntries(Run("/alllogs")));

            Directory.CreateDirectory(Path.GetDirectoryName(held));
            File.WriteAllText(held, "held");
            Unreadable(held);
            // An unreadable file fails the whole run: exit code 0 with empty output, and the
            // TempLogsDir copy folder is removed.
            Assert.Equal((0, ""), Run("/alllogs"));
            Assert.False(Directory.Exists(Path.Combine(Agent, "Data", "TempLogsDir")));
            // Mode 644 lets others read the file again, though its owner is still unmapped.
            Process.Start("chmod", "644 " + held).WaitForExit();
            Assert.Equal(new[] { "PolicySync.exe.log", "held.log", "sdclient.log" }, ZipEntries(Run("/alllogs")));
        }

        // Owned by a user that the run's namespace (unshare -r) does not map, so even its root may not read it.
        static void Unreadable(string path) => Process.Start("sh", "-c \"chown 65534 '" + path + "' && chmod 000 '" + path + "'\"").WaitForExit();

        /// <summary>
        /// Asserts a zero exit code first, since a failed run has no base64 to decode.
        /// </summary>
        static string[] ZipEntries((int ExitCode, string Output) run)
        {
            Assert.Equal(0, run.ExitCode);
            using (var zip = new ZipFile(new MemoryStream(Convert.FromBase64String(run.Output))))
                return zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public void Dispose() => env.Dispose();
    }
}
