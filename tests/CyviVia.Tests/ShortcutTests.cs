/*
 * Runs the shortcut program in a fresh TestEnv per test and checks where the .lnk file lands and
 * what it holds. No arguments, or "location" with no value after it, put the shortcut in the
 * program group folder, while "location InstallDesktopShortCut" puts it in the current folder.
 * "uninstall" removes it and the group folder once that is empty, and "remove_all" clears both
 * places. The .lnk is plain text of key=value lines ending in CRLF.
 */
using System.IO;
using Xunit;

namespace CyviVia.Tests
{
    /// <summary>
    /// 007 run from its start. Under Mono the common desktop and start menu folders are "", so the
    /// program group folder is "Programs/Quamenia Management" under the current folder.
    /// </summary>
    public class ShortcutTests
    {
        const string Exe = "customdataformscreateshortcut.exe";
        const string Lnk = "Portal Manager.lnk";

        /// <summary>
        /// The program group folder, under the run's current folder, which is env.Dir.
        /// </summary>
        static string GroupFolder(TestEnv env) => Path.Combine(env.Dir, "Programs", "Quamenia Management");

        [Fact]
        public void NoArgumentsCreatesTheShortcutInTheProgramGroup()
        {
            using (var env = new TestEnv())
            {
                Assert.Equal(0, env.Run(Exe).ExitCode);
                string text = File.ReadAllText(Path.Combine(GroupFolder(env), Lnk));
                // Each line ends in CRLF, and %ProgramFiles% is written as is, not expanded.
                Assert.Contains("TargetPath=%ProgramFiles%\\Quamenia\\EPM Agent\\SWD\\IxneVo.exe\r\n", text);
                Assert.Contains("WorkingDirectory=%ProgramFiles%\\Quamenia\\EPM Agent\\SWD\r\n", text);
                Assert.Contains("Description=Opens the Quamenia Portal Manager\r\n", text);
            }
        }

        [Fact]
        public void LocationDesktopCreatesTheShortcutOnTheDesktop()
        {
            using (var env = new TestEnv())
            {
                Assert.Equal(0, env.Run(Exe, "location InstallDesktopShortCut").ExitCode);
                // With the desktop folder "", the shortcut lands in env.Dir itself.
                Assert.True(File.Exists(Path.Combine(env.Dir, Lnk)));
            }
        }

        [Fact]
        public void UninstallRemovesTheShortcutAndTheEmptyGroupFolder()
        {
            using (var env = new TestEnv())
            {
                // This run only sets up the shortcut, so its exit code isn't checked.
                env.Run(Exe);
                Assert.True(File.Exists(Path.Combine(GroupFolder(env), Lnk)));
                Assert.Equal(0, env.Run(Exe, "uninstall").ExitCode);
                Assert.False(Directory.Exists(GroupFolder(env)));
            }
        }

        [Fact]
        public void UninstallLeavesTheGroupFolderThatStillHoldsAFile()
        {
            using (var env = new TestEnv())
            {
                env.Run(Exe);
                // The extra file keeps the group folder non-empty, so uninstall must leave the
                // folder.
                File.WriteAllText(Path.Combine(GroupFolder(env), "Other.lnk"), "");
                Assert.Equal(0, env.Run(Exe, "uninstall").ExitCode);
                Assert.False(File.Exists(Path.Combine(GroupFolder(env), Lnk)));
                Assert.True(File.Exists(Path.Combine(GroupFolder(env), "Other.lnk")));
            }
        }

        [Fact]
        public void RemoveAllRemovesTheShortcutFromEveryPlace()
        {
            using (var env = new TestEnv())
            {
                env.Run(Exe);
                // The desktop and the start menu: both "" under Mono, the current folder.
                File.WriteAllText(Path.Combine(env.Dir, Lnk), "");
                Assert.Equal(0, env.Run(Exe, "remove_all").ExitCode);
                Assert.False(File.Exists(Path.Combine(env.Dir, Lnk)));
                Assert.False(Directory.Exists(GroupFolder(env)));
            }
        }

        [Fact]
        public void LocationAsTheLastArgumentCreatesTheShortcutInTheProgramGroup()
        {
            using (var env = new TestEnv())
            {
                // "location" with no value after it falls back to the program group.
                Assert.Equal(0, env.Run(Exe, "location").ExitCode);
                Assert.True(File.Exists(Path.Combine(GroupFolder(env), Lnk)));
            }
        }
    }
}
