using System;
using System.IO;
using CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary;
using Xunit;

namespace CyviVia.Tests
{
    /// <summary>004 CompareVariableHandler, run from its start (mono CompareVariableHandler.exe) as the provisioning engine runs it.</summary>
    public class CompareVariableHandlerTests
    {
        private const string Exe = "CompareVariableHandler.exe";
        private static string LogFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CompareVariableHandler.exe.log");

        private static string Request(string operation, string value1, string value2 = null, string count = "7",
            bool realTime = false, bool withHandler = true)
        {
            return "<request><session><variable name=\"Count\">" + count + "</variable></session>"
                + (withHandler ? "<handler><variable name=\"computer-id\">1</variable><variable name=\"ldtask-idn\">2</variable>"
                    + "<variable name=\"action-id\">3</variable></handler>" : "")
                + "<Compare_Variable><compareVariable>Count</compareVariable><compareValue1>" + value1 + "</compareValue1>"
                + (value2 == null ? "" : "<compareValue2>" + value2 + "</compareValue2>")
                + "<operation>" + operation + "</operation><realTimeLookup>" + (realTime ? "True" : "False")
                + "</realTimeLookup><variableIdn>9</variableIdn></Compare_Variable></request>";
        }

        [Theory]
        [InlineData("EqualTo", "7", null, "7", "Variable Count - (7) = 7  = True")]
        [InlineData("Contains", "dow", null, "WINDOWS", "Variable Count - (WINDOWS) Contains dow  = True")]
        [InlineData("GreaterThan", "5", null, "7", "Variable Count - (7) &gt; 5  = True")]
        [InlineData("LessThan", "5", null, "7", "Variable Count - (7) &lt; 5  = False")]
        [InlineData("Between", "10", "1", "7", "Variable Count - (7) &lt;&gt; 10 1 = True")]
        [InlineData("Between", "1", "7", "7", "Variable Count - (7) &lt;&gt; 1 7 = False")]
        public void RequestOnStdinGivesTheComparisonInTheResponse(string operation, string value1, string value2, string count, string expected)
        {
            using (var env = new TestEnv())
            {
                string output = env.Answer(Exe, Request(operation, value1, value2, count));
                bool holds = expected.EndsWith("True");
                Assert.StartsWith("<?xml", output);
                Assert.Contains(holds ? "<status>SUCCESS</status><session><variable name=\"Count\">" + count + "</variable></session>"
                    : "<status>FAILED</status><error><code>5</code></error>", output);
                Assert.EndsWith("<execute><code>" + (holds ? 1 : 0) + "</code><output>" + expected + "</output></execute></response>", output);
            }
        }

        [Fact]
        public void TestModeComparesAndLogsTheOutcome()
        {
            using (var env = new TestEnv())
            {
                // The client install folder holds the logging configuration; log4net puts the
                // program's relative log folder (".\") beside the program.
                env.SetMachineValue(@"SOFTWARE\CyviVia\ManagementSuite\WinClient", "Path", AppDomain.CurrentDomain.BaseDirectory);
                File.Delete(LogFile);
                try
                {
                    Assert.Equal(0, env.Run(Exe, "Count=7 Count Between 1 10").ExitCode);
                    Assert.Equal(0, env.Run(Exe, "Count=7 Count > x").ExitCode);
                    // Without test variables there is no session data: the failure is logged and the exit code says so.
                    Assert.Equal(1, env.Run(Exe, "Count EqualTo 7").ExitCode);
                    string log = File.ReadAllText(LogFile);
                    Assert.Contains("Comparing variable Count (7) is between 1 and 10", log);
                    Assert.Contains("Comparison operation succeeded.", log);
                    Assert.Contains("Not able to convert x to an integer.", log);
                    Assert.Contains("Comparison operation failed.", log);
                    Assert.Contains("Compare Variable Handler failed: System.NullReferenceException", log);
                }
                finally
                {
                    File.Delete(LogFile);
                }
            }
        }

        [Fact]
        public void WithoutLogConfigurationTheHandlerStillAnswers()
        {
            using (var env = new TestEnv())
            {
                File.Delete(LogFile);
                // No WinClient key and no ClientRollingLog.log4net in the current folder: logging stays off.
                Assert.Contains("<status>SUCCESS</status>", env.Answer(Exe, Request("GreaterThan", "5")));
                Assert.False(File.Exists(LogFile));
            }
        }

        [Fact]
        public void ErrorPathsReportFailed()
        {
            using (var env = new TestEnv())
            {
                // Without <handler> the action data is never parsed: the handler fails before comparing.
                Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><response><status>FAILED</status><error><code>5</code></error></response>",
                    env.Answer(Exe, Request("GreaterThan", "5", withHandler: false)));
                // Between without compareValue2, and a value that is not an integer.
                Assert.Contains("<status>FAILED</status><error><code>5</code></error><execute><code>0</code><output>Variable Count - (7) &lt;&gt; 1  = False</output>",
                    env.Answer(Exe, Request("Between", "1")));
                Assert.Contains("<status>FAILED</status><error><code>5</code></error><execute><code>0</code><output>Variable Count - (seven) &gt; 5  = False</output>",
                    env.Answer(Exe, Request("GreaterThan", "5", count: "seven")));
                // Test mode with an operation it does not know prints the usage.
                Assert.StartsWith("CompareVariableHandler [testvariable=value]", env.Run(Exe, "Count=7 Count Foo 5").Output);
            }
        }

        [Fact]
        public void RealTimeLookupComparesTheValueTheCoreResolves()
        {
            using (var env = new TestEnv())
            using (new StandInCore(env))
            {
                // The session says 7, the stand-in core's data says 42 for computer 1, task 2, action 3.
                Assert.Contains("<status>SUCCESS</status><session><variable name=\"Count\">7</variable></session><execute><code>1</code><output>Variable Count - (42) &gt; 10  = True</output>",
                    env.Answer(Exe, Request("GreaterThan", "10", realTime: true)));
            }
        }

        [Fact]
        public void RealTimeLookupKeepsEscapedCharactersOfTheValue()
        {
            using (var env = new TestEnv())
            {
                string data = Path.Combine(env.Dir, "core.xml");
                File.WriteAllText(data, "<CoreData><Variable>R&amp;D &lt;lab&gt;</Variable></CoreData>");
                using (new StandInCore(env, data))
                {
                    Assert.Contains("<execute><code>1</code><output>Variable Count - (R&amp;D &lt;lab&gt;) Contains r&amp;d  = True</output>",
                        env.Answer(Exe, Request("Contains", "r&amp;d", realTime: true)));
                }
            }
        }

        [Fact]
        public void AFailedResponseCarriesItsIntegerParameter()
        {
            // The handler library's response, as run() writes it for FAILED and for a status without a name.
            var response = new LDProvisionResponse();
            response.intParameters.Add(42);
            foreach (int status in new[] { ProvisionCodes.PROVISION_STATUS_FAILED, ProvisionCodes.PROVISION_STATUS_HELP })
            {
                response.Status(status);
                Assert.EndsWith("<response><status>FAILED</status><error><code>5</code><IntParas>42</IntParas></error></response>", response.toXML(null));
            }
        }

        [Fact]
        public void RealTimeLookupFailsCleanlyWhenTheCoreDoesNotAnswer()
        {
            using (var env = new TestEnv())
            {
                env.SetMachineValue(StandInCore.CoreKey, "CoreServer", "127.0.0.1:" + StandInCore.FreePort());
                var (exitCode, output) = env.Run(Exe, stdin: Request("EqualTo", "7", realTime: true), timeoutMs: 20000);
                Assert.Equal(0, exitCode);
                Assert.Contains("<status>FAILED</status><error><code>5</code></error><execute><code>0</code><output>Variable Count - () = 7  = False</output>", output);
            }
        }
    }
}
