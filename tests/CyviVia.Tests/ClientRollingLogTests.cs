using System;
using System.IO;
using CyviVia.ClientRollingLog;
using Xunit;

namespace CyviVia.Tests
{
    public class ClientRollingLogTests
    {
        [Fact]
        public void LogWritesTheFormattedLineIntoTheConfiguredFile()
        {
            using (var env = new TestEnv())
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientRollingLog.log4net"), Path.Combine(env.Dir, "ClientRollingLog.log4net"));
                string logs = Path.Combine(env.Dir, "logs");
                string cwd = Environment.CurrentDirectory;
                try
                {
                    // No WinClient key in the test's registry: the configuration is looked for in the current folder.
                    Environment.CurrentDirectory = env.Dir;
                    RollingLog.LogPath = logs;
                    RollingLog.Log("compared {0} = {1}", "Count", 7);
                    log4net.LogManager.Shutdown();
                }
                finally
                {
                    Environment.CurrentDirectory = cwd;
                }
                string[] files = Directory.GetFiles(logs, "*.log");
                Assert.Single(files);
                Assert.Contains("compared Count = 7", File.ReadAllText(files[0]));
            }
        }
    }
}
