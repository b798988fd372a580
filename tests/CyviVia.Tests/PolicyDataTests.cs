/*
 * Tests the policy libraries mainly through a small C# program. RunApi copies the client's
 * assemblies into the test folder, compiles Driver plus the test's statements with mcs into
 * driver.exe, and runs it with TestEnv.RunOverlaid. Whatever those statements print is the output
 * the asserts read. The same build is copied as vulscan.exe; under that name it only appends its
 * name and arguments to ran.txt and exits with the number in rc, so tests see which policies were
 * started and with what result. WritePolicy lays out the policy and .stat files the API reads, and
 * Ran waits for processes started detached to note their calls.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using PolicyData;
using Xunit;

namespace CyviVia.Tests
{
    /// <summary>
    /// The policy libraries (008). PolicyAPI runs in a child mono from a client folder the test lays
    /// out (PolicyData beside libLclxclnt.so and PolicySync.exe, WinClient Path pointing at it), with
    /// MONO_IOMAP=all for the code's backslashed paths, the user's folder under the test folder
    /// (XDG_DATA_HOME, which the Lclxclnt stand-in answers), and /usr overlaid by the test's "usr"
    /// folder in a private mount namespace (TestEnv.RunOverlaid).
    /// </summary>
    public class PolicyDataTests
    {
        /// <summary>
        /// The driver's source, left open just after the PolicyAPI is created. RunApi appends the
        /// test's statements and then return 0 and the closing braces. Because the program checks
        /// its own file name, one build serves both as driver.exe and as the vulscan.exe copy. The
        /// doubled quotes are verbatim-string escapes.
        /// </summary>
        const string Driver = @"using System; using System.IO; using System.Linq; using CyviVia.ManagementSuite.Data; using PolicyData;
class Driver { static int Main(string[] args) {
    string self = typeof(Driver).Assembly.Location, dir = Path.GetDirectoryName(self);
    if (Path.GetFileName(self) != ""driver.exe"") {
        // Copied as vulscan.exe: note the call, answer the code in rc.
        File.AppendAllText(Path.Combine(dir, ""ran.txt""), Path.GetFileName(self) + "" "" + string.Join("" "", args) + ""\n"");
        return File.Exists(Path.Combine(dir, ""rc"")) ? int.Parse(File.ReadAllText(Path.Combine(dir, ""rc""))) : 0;
    }
    var api = new PolicyAPI();
";

        /// <summary>
        /// Folder the tests write policies into, below the test folder's local directory, for the
        /// driver to list.
        /// </summary>
        static string PolicyDir(TestEnv env) => Path.Combine(env.Dir, "local", "CyviVia", "Policies");

        /// <summary>
        /// Returns the driver's console output; the test fails here if mcs or the driver exits
        /// non-zero.
        /// </summary>
        static string RunApi(TestEnv env, string statements)
        {
            // The client folder: PolicyData, and the PolicySync.exe that 009 builds (what RunPolicy and
            // RefreshTasksFromCore start) with what it loads.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Every file comes from the test run's own base directory and is copied, overwriting,
            // into the test folder, which WinClient Path then names as the client folder.
            foreach (string f in new[] { "PolicyData.dll", "CyviVia.ManagementSuite.Data.dll", "libLclxclnt.so", "PolicySync.exe", "PolicySync.exe.config",
                "ClientRollingLog.dll", "log4net.dll", "ICSharpCode.SharpZipLib.dll", "ProvisionHandlerLibrary.dll" })
                File.Copy(Path.Combine(bin, f), Path.Combine(env.Dir, f), true);
            env.SetMachineValue(@"SOFTWARE\CyviVia\ManagementSuite\WinClient", "Path", env.Dir);
            // This CoreServer value is the address that later appears in sendtaskstatus's
            // -coreandip argument.
            env.SetMachineValue(@"Software\Wow6432Node\Intel\CyviVia\LDWM", "CoreServer", "127.0.0.1");
            // What PolicySync's scrub runs to tell the core that a task failed: it notes the call.
            TestEnv.WriteNotingSendTaskStatus(env.Dir, Path.Combine(env.Dir, "ran.txt"), "sendtaskstatus.exe ");
            // A statement that throws ends the driver with a non-zero exit code, which the check
            // below reports together with the output.
            File.WriteAllText(Path.Combine(env.Dir, "driver.cs"), Driver + statements + "\nreturn 0; } }");
            // Compiled in the test folder against the two copied assemblies; the -out name makes
            // the program's own name check see driver.exe.
            Assert.Equal(0, env.Exec("mcs", "-nologo -out:driver.exe -r:PolicyData.dll -r:CyviVia.ManagementSuite.Data.dll driver.cs").ExitCode);
            // Copied after compiling, so vulscan.exe is the same program and takes the noting
            // branch because of its name.
            File.Copy(Path.Combine(env.Dir, "driver.exe"), Path.Combine(env.Dir, "vulscan.exe"), true);
            var (exitCode, output) = env.RunOverlaid(Path.Combine(env.Dir, "driver.exe"));
            Assert.True(exitCode == 0, "driver failed: " + output);
            return output;
        }

        /// <summary>Writes CP.id.title._x.xml, and its .stat file when a status is given.</summary>
        static string WritePolicy(string dir, int id, string title, PolicyItemType type, PolicyOperationMode mode, PolicyPeriodicInterval interval,
            PolicyStatusInfo.InstStatus? status = null, double hoursSinceRun = 0, params string[] portal)
        {
            // The folder is created first, so callers may pass a directory that does not exist
            // yet.
            Directory.CreateDirectory(dir);
            var policy = new ClientPolicy();
            policy.PolicyInfo.ItemType = type;
            policy.PolicyInfo.Mode = mode;
            policy.PolicyInfo.Interval = interval;
            policy.PolicyInfo.TaskIdn = id;
            policy.PolicyInfo.TaskName = title;
            policy.PolicyInfo.PortalInfo.AddSetting("Title", title);
            for (int i = 0; i < portal.Length; i += 2)
                policy.PolicyInfo.PortalInfo.AddSetting(portal[i], portal[i + 1]);
            // The name follows CP.id.title._x.xml; id 2 with title Scan gives CP.2.Scan._x.xml.
            // Title is always the first portal setting, ahead of any from portal, which is read as
            // name and value pairs.
            string path = Path.Combine(dir, string.Format("CP.{0}.{1}._x.xml", id, title));
            Assert.True(PolicySerialization.ToFile(path, policy));
            if (status != null)
            {
                // LastRunTime is set hoursSinceRun hours in the past, in time_t form: 30 gives a
                // run over a day old, and 0.1 one about six minutes old.
                var s = PolicyStatusInfo.GetInstance();
                s.Status = (int)status;
                s.LastRunTime = PolicyAPI.DateTimeToTimeT(DateTime.Now.AddHours(-hoursSinceRun));
                Assert.True(s.ToStatusFile(path));
            }
            return path;
        }

        /// <summary>What the stand-in programs noted, once they have noted that many calls (they may run detached).</summary>
        static string Ran(TestEnv env, int calls)
        {
            // Polls every 100 ms, up to 100 times (about ten seconds), until ran.txt has at least
            // calls lines. It then returns whatever is there, or an empty string if nothing ran.
            string ran = Path.Combine(env.Dir, "ran.txt");
            for (int i = 0; i < 100 && !(File.Exists(ran) && File.ReadAllLines(ran).Length >= calls); i++)
                System.Threading.Thread.Sleep(100);
            return File.Exists(ran) ? File.ReadAllText(ran) : "";
        }

        [Fact]
        public void ListsThePortalPoliciesWithTheirLinksAndDetails()
        {
            using (var env = new TestEnv())
            {
                string dir = PolicyDir(env);
                // Neither carries CategoryImage nor Logo: one such policy used to empty the whole list.
                WritePolicy(dir, 1, "Seven", PolicyItemType.SWD, PolicyOperationMode.Optional, PolicyPeriodicInterval.Once);
                // Scan has a SUCCESS status written an hour back, plus Description and
                // PrimaryDocumentFilePath settings; the .pdf ending of that path is what the list
                // gives as its DocumentFileType.
                string scan = WritePolicy(dir, 2, "Scan", PolicyItemType.Patch, PolicyOperationMode.Recommended, PolicyPeriodicInterval.Once,
                    PolicyStatusInfo.InstStatus.SUCCESS, 1, "Description", "Looks for patches", "PrimaryDocumentFilePath", @"C:\docs\scan.pdf");
                // Portal is a link policy (Type LINK). A .url file with the same title in the
                // LaunchPad Web folder is what the list reports as its PolicyFile.
                WritePolicy(dir, 3, "Portal", PolicyItemType.SWD, PolicyOperationMode.Optional, PolicyPeriodicInterval.Once, null, 0, "Type", "LINK");
                string launchPad = Path.Combine(env.Dir, "local", "CyviVia", "ManagementSuite", "LaunchPad", "Web");
                Directory.CreateDirectory(launchPad);
                File.WriteAllText(Path.Combine(launchPad, "Portal.url"), "[InternetShortcut]\nURL=http://127.0.0.1/\n");

                // Each statement prints its lines with its own prefix (list, patch, details,
                // count, file), so the asserts pick lines by prefix.
                string output = RunApi(env, @"
foreach (var d in api.GetPoliciesAsDictionaryList().OrderBy(d => d[""Title""]))
    Console.WriteLine(""list "" + d[""Title""] + "" "" + d[""Status""] + "" "" + d[""Mode""] + "" "" + d[""DocumentFileType""] + "" "" + Path.GetFileName(d[""PolicyFile""]));
foreach (var d in api.GetPoliciesByTypeAsDictionaryList(PolicyItemType.Patch))
    Console.WriteLine(""patch "" + d[""Title""]);
Console.WriteLine(""details "" + api.GetPolicyDetails(@""" + scan + @""")[""Description""]);
Console.WriteLine(""count "" + api.GetAllPolicyObjectsAsDictionary()[""Count""]);
foreach (var p in api.GetNonRequiredPolicyObjects())
    Console.WriteLine(""file "" + Path.GetFileName(p.AssociatedPolicyFile) + "" "" + Path.GetFileName(p.PolicyInfo.PortalInfo.GetSetting(""AssociatedPolicyFile"")));");

                // Policies with no document path list an empty DocumentFileType, hence the two
                // spaces before the file name.
                Assert.Contains("list Portal 0 Optional  Portal.url", output);
                Assert.Contains("list Scan 4 Recommended pdf CP.2.Scan._x.xml", output);
                Assert.Contains("list Seven 0 Optional  CP.1.Seven._x.xml", output);
                // Exactly three list lines, one for each policy written.
                Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("list ")));
                // Only Scan is a Patch policy, so filtering by that type gives a single line.
                Assert.Equal("patch Scan", output.Split('\n').Single(l => l.StartsWith("patch ")));
                Assert.Contains("details Looks for patches", output);
                Assert.Contains("count 3", output);
                // For the link policy the object's AssociatedPolicyFile is the .url file, while
                // its portal setting of that name keeps the policy's own xml file.
                Assert.Contains("file Portal.url CP.3.Portal._x.xml", output);
            }
        }

        [Fact]
        public void FilterPolicyOffersOnlyWhatThePortalMayRun()
        {
            using (var env = new TestEnv())
            {
                string dir = PolicyDir(env);
                // The expected list checks each case. Out: Required; Phone, with TYPE iOS;
                // NeverRun, daily with no run yet; NotDue, a daily run two hours ago. In: Once,
                // Boot, NoMode, and Due, whose last run is 30 hours old. Kept, otherwise like
                // NeverRun, stays only through LeaveInPortal.
                WritePolicy(dir, 1, "Required", PolicyItemType.SWD, PolicyOperationMode.Required, PolicyPeriodicInterval.Once);
                WritePolicy(dir, 2, "Phone", PolicyItemType.SWD, PolicyOperationMode.Optional, PolicyPeriodicInterval.Once, null, 0, "TYPE", "iOS");
                WritePolicy(dir, 3, "Kept", PolicyItemType.SWD, PolicyOperationMode.Optional, PolicyPeriodicInterval.Daily);
                WritePolicy(dir, 4, "Once", PolicyItemType.SWD, PolicyOperationMode.Optional, PolicyPeriodicInterval.Once);
                WritePolicy(dir, 5, "NeverRun", PolicyItemType.SWD, PolicyOperationMode.Optional, PolicyPeriodicInterval.Daily);
                WritePolicy(dir, 6, "Due", PolicyItemType.SWD, PolicyOperationMode.Recommended, PolicyPeriodicInterval.Daily, PolicyStatusInfo.InstStatus.SUCCESS, 30);
                WritePolicy(dir, 7, "NotDue", PolicyItemType.SWD, PolicyOperationMode.Recommended, PolicyPeriodicInterval.Daily, PolicyStatusInfo.InstStatus.SUCCESS, 2);
                WritePolicy(dir, 8, "Boot", PolicyItemType.SWD, PolicyOperationMode.Optional, PolicyPeriodicInterval.OnBoot);
                WritePolicy(dir, 9, "NoMode", PolicyItemType.SWD, PolicyOperationMode.Unknown, PolicyPeriodicInterval.Daily);
                string path = Path.Combine(dir, "CP.3.Kept._x.xml");
                // WritePolicy has no parameter for LeaveInPortal, so the written file is loaded,
                // changed and written back.
                var kept = ClientPolicy.FromFile(path);
                kept.PolicyInfo.LeaveInPortal = true;
                PolicySerialization.ToFile(path, kept);

                string output = RunApi(env, @"Console.WriteLine(string.Join("","", api.GetNonRequiredPolicyObjects().Select(p => p.PolicyInfo.TaskName).OrderBy(t => t)));");

                // The driver sorts the names, so the comparison does not depend on the order in
                // which files are listed.
                Assert.Equal("Boot,Due,Kept,NoMode,Once", output.Trim());
            }
        }

        [Fact]
        public void RunPolicyQueuesItAndPolicySyncRunsItToItsFinalStatusWithoutScrubbingIt()
        {
            using (var env = new TestEnv())
            {
                string dir = PolicyDir(env);
                string scan = WritePolicy(dir, 5, "Scan", PolicyItemType.Patch, PolicyOperationMode.Optional, PolicyPeriodicInterval.Once, PolicyStatusInfo.InstStatus.UNKNOWN);
                string held = WritePolicy(dir, 6, "Held", PolicyItemType.SWD, PolicyOperationMode.Optional, PolicyPeriodicInterval.Once, PolicyStatusInfo.InstStatus.NOT_APPLICABLE);
                // A policy file named without the "._" hash marker is queued as well.
                string plain = Path.Combine(dir, "CP.7.177984b5bc7.xml");
                // WritePolicy always names its file with ._x, so the file is moved to the plain
                // name afterwards.
                File.Move(WritePolicy(dir, 7, "Plain", PolicyItemType.SWD, PolicyOperationMode.Optional, PolicyPeriodicInterval.Once), plain);
                // The history is only added to, so the client's Data\TaskHistory.xml is there already.
                Directory.CreateDirectory(Path.Combine(env.Dir, "Data"));
                PolicyTaskHistory.SaveHistory(Path.Combine(env.Dir, "Data", "TaskHistory.xml"), new PolicyTaskHistory());
                // rc holds 3, the exit code the vulscan.exe copy returns; it comes back as the
                // status's ReturnCode and the history entry's PackageReturnCode.
                File.WriteAllText(Path.Combine(env.Dir, "rc"), "3");

                // PolicySync /enforce runs detached: each status of the policy is noted until the queue is empty.
                string output = RunApi(env, @"
Func<bool> queued = () => Directory.EnumerateFiles(""/usr/share/CyviVia/Policies/RunNow"").Any();
var seen = new System.Collections.Generic.List<int>();
api.RunPolicy(@""" + scan + @""");
for (int i = 0; i < 600 && (queued() || seen.Count == 0 || seen.Last() != (int)PolicyStatusInfo.InstStatus.COMPLETED); i++) {
    seen.Add(PolicyStatusInfo.LoadFromFile(@""" + scan + @""").Status); System.Threading.Thread.Sleep(50); }
Console.WriteLine(""seen "" + string.Join("","", seen.Distinct()));
api.RunPolicy(@""" + held + @""");
Console.WriteLine(""held "" + PolicyStatusInfo.LoadFromFile(@""" + held + @""").Status);
Console.WriteLine(""plain "" + api.RunPolicy(@""" + plain + @"""));
for (int i = 0; i < 600 && queued(); i++) System.Threading.Thread.Sleep(50);
Console.WriteLine(""plain status "" + (PolicyStatusInfo.LoadFromFile(@""" + plain + @""") != null));");

                // WORKING until vulscan's code comes back; never failed (5) by a scrub, nor reported so.
                string[] seen = output.Split('\n').Single(l => l.StartsWith("seen ")).Substring(5).Split(',');
                // The driver's loop read Scan's status every 50 ms, at most 600 times, while
                // RunNow in the overlaid /usr still held files or COMPLETED had not yet been read.
                // The distinct values keep the order in which they were first seen.
                Assert.DoesNotContain("5", seen);
                Assert.Equal(((int)PolicyStatusInfo.InstStatus.COMPLETED).ToString(), seen.Last());
                // ran.txt holds exactly one call, the Scan run, with its path passed as
                // /policyfile=.
                Assert.Equal("vulscan.exe /policyfile=" + scan + "\n", File.ReadAllText(Path.Combine(env.Dir, "ran.txt")));
                // A policy the agent found not applicable keeps its state.
                Assert.Contains("held 11", output);
                Assert.Contains("plain True", output);
                // Its status is read from the file the run wrote, CP.7.177984b5bc7.stat.
                Assert.Contains("plain status True", output);
                var status = PolicyStatusInfo.LoadFromFile(scan);
                // ReturnCode is the 3 from rc, and LastRunTime lies within two minutes of now.
                Assert.Equal(3, status.ReturnCode);
                Assert.True(Math.Abs(PolicyAPI.DateTimeToTimeT(DateTime.Now) - status.LastRunTime) < 120);
                // Seen from outside through the test's usr folder, the RunNow queue is empty after
                // the run.
                Assert.Empty(Directory.GetFiles(Path.Combine(env.Dir, "usr", "share", "CyviVia", "Policies", "RunNow")));
                // Exactly one history entry was added, for task 5 (Scan), with package return code
                // 3.
                var entry = PolicyTaskHistory.LoadHistory(Path.Combine(env.Dir, "Data", "TaskHistory.xml")).TaskHistory.Single();
                Assert.Equal(5, entry.TaskId);
                Assert.Equal(3, entry.PackageReturnCode);
            }
        }

        [Fact]
        public void EnforceQueuesTheRecurringPoliciesThatAreDue()
        {
            using (var env = new TestEnv())
            {
                string dir = PolicyDir(env);
                // The agent behavior gives required policies a one hour retry timeout instead of 24.
                string vulscan = Path.Combine(env.Dir, "usr", "share", "vulscan");
                Directory.CreateDirectory(vulscan);
                // defaults.txt names the behavior server, and AgentBehavior_server.xml sets
                // RequiredPolicyRetryTimeoutHours to 1 for policies whose run settings name
                // server.
                File.WriteAllText(Path.Combine(vulscan, "defaults.txt"), "agentbehavior = server\n");
                File.WriteAllText(Path.Combine(vulscan, "AgentBehavior_server.xml"),
                    "<AgentBehavior><pairs><pair><name>RequiredPolicyRetryTimeoutHours</name><value>1</value></pair></pairs></AgentBehavior>");
                var req = PolicyOperationMode.Required;
                var rec = PolicyOperationMode.Recommended;
                // Expected in the queue: Waiting; FailedLongAgo, two hours past a failure with a
                // one-hour retry; Daily, 30 hours after a success; and Push. Left out:
                // FailedJustNow at six minutes, NotApplicable, Hourly run twelve minutes ago, and
                // Boot.
                WritePolicy(dir, 1, "Waiting", PolicyItemType.Patch, req, PolicyPeriodicInterval.Once, PolicyStatusInfo.InstStatus.WAITING);
                WritePolicy(dir, 2, "FailedLongAgo", PolicyItemType.Patch, req, PolicyPeriodicInterval.Once, PolicyStatusInfo.InstStatus.FAILED, 2);
                WritePolicy(dir, 3, "FailedJustNow", PolicyItemType.Patch, req, PolicyPeriodicInterval.Once, PolicyStatusInfo.InstStatus.FAILED, 0.1);
                WritePolicy(dir, 4, "Daily", PolicyItemType.Patch, rec, PolicyPeriodicInterval.Daily, PolicyStatusInfo.InstStatus.SUCCESS, 30);
                WritePolicy(dir, 5, "NotApplicable", PolicyItemType.Patch, rec, PolicyPeriodicInterval.Daily, PolicyStatusInfo.InstStatus.NOT_APPLICABLE, 30);
                WritePolicy(dir, 6, "Hourly", PolicyItemType.Patch, rec, PolicyPeriodicInterval.Hourly, PolicyStatusInfo.InstStatus.SUCCESS, 0.2);
                WritePolicy(dir, 7, "Boot", PolicyItemType.Patch, rec, PolicyPeriodicInterval.OnBoot, PolicyStatusInfo.InstStatus.SUCCESS, 30);
                string push = WritePolicy(dir, 8, "Push", PolicyItemType.Patch, req, PolicyPeriodicInterval.Daily, PolicyStatusInfo.InstStatus.PENDING, 0.1);
                var p = ClientPolicy.FromFile(push);
                p.PolicyInfo.PushTask = true;
                PolicySerialization.ToFile(push, p);
                // Only the two failed required policies get the AgentBehavior setting, so the
                // one-hour retry is what separates their two ages.
                foreach (int id in new[] { 2, 3 })
                {
                    string path = Directory.GetFiles(dir, "CP." + id + ".*.xml").Single();
                    var policy = ClientPolicy.FromFile(path);
                    policy.RunInfo.AddSetting("AgentBehavior", "server");
                    PolicySerialization.ToFile(path, policy);
                }

                RunApi(env, "api.EnforceRunablePolicies();");

                // The queued policies run in detached processes, so Ran waits until four calls
                // have been noted.
                string ran = Ran(env, 4);
                // Each line reads vulscan.exe /policyfile= followed by a path. Its file name's
                // third dot-separated part is the title, so CP.4.Daily._x.xml gives Daily.
                var names = ran.Split('\n').Where(l => l.Length > 0).Select(l => Path.GetFileName(l).Split('.')[2]).OrderBy(n => n);
                Assert.Equal(new[] { "Daily", "FailedLongAgo", "Push", "Waiting" }, names);
            }
        }

        [Fact]
        public void RefreshTasksFromCoreRunsPolicySyncsScrubAndReportsItsExitCode()
        {
            using (var env = new TestEnv())
            {
                // Stuck is left in DOWNLOADING, and the scrub reports it to the core as task 9.
                WritePolicy(PolicyDir(env), 9, "Stuck", PolicyItemType.Patch, PolicyOperationMode.Optional, PolicyPeriodicInterval.Once, PolicyStatusInfo.InstStatus.DOWNLOADING);

                string output = RunApi(env, "Console.WriteLine(api.RefreshTasksFromCoreEx() + \" \" + api.RefreshTasksFromCore());");

                // RefreshTasksFromCoreEx gives PolicySync's exit code, 0, and RefreshTasksFromCore
                // gives True.
                Assert.Equal("0 True", output.Trim());
                // The single noted call carries task 9 and the core address from the LDWM registry
                // value that RunApi writes.
                Assert.Equal("sendtaskstatus.exe -coreandip=127.0.0.1 -taskid=9 -retcode=16386 -complete\n", File.ReadAllText(Path.Combine(env.Dir, "ran.txt")));
            }
        }

        [Fact]
        public void TaskHistoryIsGivenAsJsonKeepingOneEntryPerTaskAndPackage()
        {
            using (var env = new TestEnv())
            {
                Directory.CreateDirectory(Path.Combine(env.Dir, "Data"));
                var history = new PolicyTaskHistory();
                // Task 7 is added twice for package Seven; the later entry, with status 4 and
                // return code 9, is the one the history keeps.
                history.AddEntry(new PolicyTaskHistoryEntry { TaskId = 7, PackageName = "Seven", TaskStatus = 5 });
                history.AddEntry(new PolicyTaskHistoryEntry { TaskId = 8, PackageName = "Eight", TaskStatus = 4 });
                history.AddEntry(new PolicyTaskHistoryEntry { TaskId = 7, PackageName = "Seven", TaskStatus = 4, PackageReturnCode = 9 });
                PolicyTaskHistory.SaveHistory(Path.Combine(env.Dir, "Data", "TaskHistory.xml"), history);

                // The third answer is wrapped in brackets, so the empty reply for a task with no
                // history shows as [].
                string output = RunApi(env, "Console.WriteLine(api.AllLocalTaskHistory()); Console.WriteLine(api.LocalTaskHistoryByTaskID(7)); Console.WriteLine(\"[\" + api.LocalTaskHistoryByTaskID(1) + \"]\");");

                string[] lines = output.Trim().Split('\n');
                // The full history starts with task 8's entry, and task 7's JSON from the second
                // call appears inside it unchanged.
                Assert.StartsWith("{\"TaskHistory\":[{\"TaskName\":null,\"TaskId\":8,", lines[0]);
                Assert.Contains(lines[1], lines[0]);
                Assert.StartsWith("{\"TaskName\":null,\"TaskId\":7,\"TaskStatus\":4,", lines[1]);
                Assert.Contains("\"PackageName\":\"Seven\",\"PackageReturnCode\":9,", lines[1]);
                Assert.Equal("[]", lines[2]);
            }
        }

        [Fact]
        public void AnEmbeddedLogoBecomesAnImageFileNamedByTheLogoUrl()
        {
            using (var env = new TestEnv())
            {
                string logo;
                // A blank 100×50 PNG is compressed and encoded the way the data library stores
                // images, then set as the Logo setting.
                using (var bmp = new Bitmap(100, 50))
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    logo = DataCompression.CompressAndEncode(ms.ToArray());
                }
                string path = WritePolicy(PolicyDir(env), 1, "Seven", PolicyItemType.SWD, PolicyOperationMode.Optional, PolicyPeriodicInterval.Once, null, 0, "Logo", logo);

                // The same check runs twice: the first finds the embedded logo and converts it,
                // and the second finds no logo left and gives False.
                string output = RunApi(env, "Console.WriteLine(PolicyAPI.CheckPolicyForEmbeddedLogoAndConvertToURL(@\"" + path + "\") + \" \" + PolicyAPI.CheckPolicyForEmbeddedLogoAndConvertToURL(@\"" + path + "\"));");

                Assert.Equal("True False", output.Trim());
                var portal = ClientPolicy.FromFile(path).PolicyInfo.PortalInfo;
                Assert.Equal("", portal.GetSetting("Logo"));
                // LogoURL is built from the policy title plus -Logo.Png. The file written there is
                // the 100×50 logo scaled to 80×40, keeping its 2:1 shape.
                Assert.Equal(@"/usr/share\CyviVia\ManagementSuite\Images\Seven-Logo.Png", portal.GetSetting("LogoURL"));
                // libgdiplus takes the backslashed path as it is: a file in /usr of that name.
                using (var img = Image.FromFile(Path.Combine(env.Dir, "usr", @"share\CyviVia\ManagementSuite\Images\Seven-Logo.Png")))
                    Assert.Equal(new Size(80, 40), img.Size);
            }
        }

        [Fact]
        public void StatusFilesRoundTripAndCancelTurnsCancelingIntoCanceled()
        {
            using (var env = new TestEnv())
            {
                // The status path drops the ._ab part, so CP.12.Seven._ab.xml gets
                // CP.12.Seven.stat.
                string policy = Path.Combine(env.Dir, "CP.12.Seven._ab.xml");
                var status = PolicyStatusInfo.GetInstance();
                status.Status = (int)PolicyStatusInfo.InstStatus.CANCELING;
                status.DownloadPercentage = 40;
                status.Result = "half";
                Assert.True(status.ToStatusFile(policy));
                Assert.True(File.Exists(Path.Combine(env.Dir, "CP.12.Seven.stat")));
                Assert.Equal(status, PolicyStatusInfo.LoadFromFile(policy));

                var api = new PolicyAPI();
                Assert.Equal("40", api.PolicyStatusToDictionary(policy)["DownloadPercentage"]);
                // Cancelling a policy whose status is CANCELING writes CANCELED to its status
                // file.
                api.CancelPolicyDownload(policy);
                Assert.Equal((int)PolicyStatusInfo.InstStatus.CANCELED, PolicyStatusInfo.LoadFromFile(policy).Status);

                // A policy with no status yet shows as waiting, with no progress bar.
                var fresh = api.PolicyStatusToDictionary(Path.Combine(env.Dir, "CP.13.New._ab.xml"));
                // Derived values, not a file: no .stat exists for CP.13.New.
                Assert.Equal(((int)PolicyStatusInfo.InstStatus.WAITING).ToString(), fresh["Status"]);
                Assert.Equal("-1", fresh["DownloadPercentage"]);

                // A status file still named after the policy's hash is renamed to the plain name.
                File.Move(Path.Combine(env.Dir, "CP.12.Seven.stat"), Path.Combine(env.Dir, "CP.12.Seven._ab.stat"));
                // GetStatusPath renames the old hashed name and returns the plain path, and the
                // file is at that path afterwards.
                Assert.Equal(Path.Combine(env.Dir, "CP.12.Seven.stat"), PolicyStatusInfo.GetStatusPath(policy));
                Assert.True(File.Exists(Path.Combine(env.Dir, "CP.12.Seven.stat")));
            }
        }

        [Fact]
        public void ImagesCompressResizeAndConvertToIcons()
        {
            using (var env = new TestEnv())
            {
                // 3000 bytes in a repeating 0 to 6 pattern check the binary round trip. The string
                // round trip includes a non-ASCII character.
                byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)(i % 7)).ToArray();
                Assert.Equal(data, DataCompression.DecodeAndDecompress(DataCompression.CompressAndEncode(data)));
                Assert.Equal("policy text ü", DataCompression.Decompress(DataCompression.Compress("policy text ü")));

                string png = Path.Combine(env.Dir, "logo.png");
                using (var bmp = new Bitmap(200, 100))
                {
                    bmp.SetPixel(5, 5, Color.Red);
                    // The bitmap passes through Base64 and back before it is saved, and SaveImage
                    // must report success.
                    Assert.True(ImageTools.SaveImage(png, ImageTools.FromBase64String(ImageTools.ToBase64String(bmp))));
                }
                using (var loaded = ImageTools.LoadImage(png))
                {
                    Assert.Equal(ImageFormat.Png, ImageTools.GetImageFormat(loaded));
                    // Fitting 200×100 into 80×80 keeps the 2:1 ratio: the width is the limit,
                    // giving 80×40.
                    Assert.Equal(new Size(80, 40), ImageTools.ResizeImageAndPreserveAspectRatio(loaded, new Size(80, 80)).Size);
                    using (var back = DataCompression.ImageFromCompressedBase64String(DataCompression.ImageToCompressedBase64String(loaded)))
                        Assert.Equal(Color.Red.ToArgb(), ((Bitmap)back).GetPixel(5, 5).ToArgb());
                }

                // Overwriting a larger file leaves nothing of it behind.
                string ico = Path.Combine(env.Dir, "logo.ico");
                // A 100000-byte file of zeros is put in place first, so any stale tail would show
                // in the length checks.
                File.WriteAllBytes(ico, new byte[100000]);
                Assert.True(BitmapToIconConverter.Convert(png, ico, 32));
                byte[] icon = File.ReadAllBytes(ico);
                // ICO header and the first directory entry: reserved 0, type 1, one image, then
                // width and height 32.
                Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 32, 32 }, icon.Take(8));
                // Header and directory take 6 + 16 = 22 bytes, and the entry's image size sits at
                // offset 14. Their sum must equal the file length exactly.
                Assert.Equal(22 + BitConverter.ToInt32(icon, 14), icon.Length);
                File.WriteAllBytes(ico, new byte[100000]);
                Assert.True(BitmapToIconConverter.ConvertXPCompatible(png, ico));
                // For ConvertXPCompatible, only the shrunken length is checked.
                Assert.True(new FileInfo(ico).Length < 100000);
            }
        }

        [Fact]
        public void FailedImageSavesAndSerializationsGiveFalse()
        {
            using (var env = new TestEnv())
            {
                // What the serializer cannot write leaves the file as it was.
                string path = Path.Combine(env.Dir, "CP.4.Seven._x.xml");
                File.WriteAllText(path, "<ClientPolicy />");
                // A Hashtable is passed where a policy is expected; ToFile gives False, and the
                // xml already there must stay as it was.
                Assert.False(PolicySerialization.ToFile(path, new System.Collections.Hashtable()));
                Assert.Equal("<ClientPolicy />", File.ReadAllText(path));

                // A PNG and a JPEG saved into a missing folder, in a child mono for its registry: first
                // with no setup path for the fallback folder, then with one that lacks that folder.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyviVia.ManagementSuite.Data.dll"), Path.Combine(env.Dir, "CyviVia.ManagementSuite.Data.dll"));
                // The data assembly is copied into the test folder first so that mcs can reference
                // it and mono can load it from there.
                File.WriteAllText(Path.Combine(env.Dir, "save.cs"), @"using System; using System.Drawing; using System.Drawing.Imaging; using System.IO; using CyviVia.ManagementSuite.Data;
class Save { static void Main() {
    var bmp = new Bitmap(8, 8); var jpg = new MemoryStream(); bmp.Save(jpg, ImageFormat.Jpeg);
    Console.Write(ImageTools.SaveImage(Path.Combine(""none"", ""a.png""), bmp) + "" "" + ImageTools.SaveImage(Path.Combine(""none"", ""a.jpg""), Image.FromStream(jpg)));
} }");
                // With no -out, mcs names the program save.exe after the source file.
                Assert.Equal(0, env.Exec("mcs", "-nologo -r:System.Drawing.dll -r:CyviVia.ManagementSuite.Data.dll save.cs").ExitCode);
                Assert.Equal("False False", env.Exec("mono", "save.exe").Output);
                // LdmainPath is written between the two runs, so the same program is checked
                // without that setting and then with it.
                env.SetMachineValue(@"SOFTWARE\CyviVia\ManagementSuite\Setup", "LdmainPath", env.Dir);
                Assert.Equal("False False", env.Exec("mono", "save.exe").Output);
            }
        }

        [Fact]
        public void PolicyXmlRoundTripsWithItsSettings()
        {
            using (var env = new TestEnv())
            {
                // Description holds a CR LF pair, and Type LINK marks the policy as a link policy.
                string path = WritePolicy(env.Dir, 4, "Seven", PolicyItemType.SWD, PolicyOperationMode.Recommended, PolicyPeriodicInterval.Weekly, null, 0,
                    "Description", "two\r\nlines", "Type", "LINK");
                var policy = ClientPolicy.FromFile(path);
                // A quoted "/a=x y" becomes setting a with value x y, and a bare -q becomes a flag
                // that reads as true.
                policy.RunInfo.FromCommandline("\"/a=x y\" -q");
                Assert.True(PolicySerialization.ToFile(path, policy));

                var back = ClientPolicy.FromString(File.ReadAllText(path));
                // Weekly gives 168 interval hours (24 × 7).
                Assert.Equal(24 * 7, back.PolicyInfo.IntervalHours);
                Assert.True(back.PolicyInfo.IsLinkPolicy);
                // Settings are looked up without regard to case, so description finds Description,
                // and the CR LF survives the xml round trip.
                Assert.Equal("two\r\nlines", back.PolicyInfo.PortalInfo.GetSetting("description"));
                Assert.Equal("x y", back.RunInfo.GetSetting("a"));
                Assert.True(back.RunInfo.GetSettingBool("q"));

                // CopyTo writes from the index it is given.
                var copy = new NameValuePair[4];
                // Four slots for three settings. Starting at index 1 leaves slot 0 null and puts
                // Title, which WritePolicy always adds first, into slot 1.
                back.PolicyInfo.PortalInfo.CopyTo(copy, 1);
                Assert.Null(copy[0]);
                Assert.Equal(new[] { "Title", "Description", "Type" }, copy.Skip(1).Select(p => p.Name));
            }
        }
    }
}
