using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Xunit;

namespace CyviVia.Tests
{
    /// <summary>
    /// A scratch folder for one test: its own Mono registry store (MONO_REGISTRY_PATH) and a way
    /// to run one of the programs from its start under mono, as its caller would, feeding
    /// standard input and reading standard output (in a private /usr overlay for the policy parts).
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "cyvivia-test-" + Guid.NewGuid().ToString("N"));
        public string RegistryDir => Path.Combine(Dir, "registry");

        public TestEnv()
        {
            Directory.CreateDirectory(Dir);
        }

        /// <summary>Writes a HKLM string value into this test's registry store, in Mono's file layout.</summary>
        public void SetMachineValue(string key, string name, string value)
        {
            string folder = Path.Combine(RegistryDir, "LocalMachine", key.Replace('\\', '/').ToLowerInvariant());
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "values.xml");
            string values = File.Exists(file) ? File.ReadAllText(file).Replace("</values>", "") : "<values>\n";
            File.WriteAllText(file, values + "<value name=\"" + SecurityElement.Escape(name) + "\" type=\"string\">" + SecurityElement.Escape(value) + "</value>\n</values>\n");
        }

        /// <summary>Writes a sendtaskstatus.exe into that folder: a script noting each call, with that prefix, in the notes file.</summary>
        public static void WriteNotingSendTaskStatus(string folder, string notesFile, string prefix = "")
        {
            string script = Path.Combine(folder, "sendtaskstatus.exe");
            File.WriteAllText(script, "#!/bin/sh\necho " + prefix + "\"$@\" >> " + notesFile + "\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
        }

        /// <summary>Runs a program of the test output folder under mono and waits for it.</summary>
        public (int ExitCode, string Output) Run(string exeName, string args = "", string stdin = null, int timeoutMs = 60000)
        {
            return Exec("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName) + "\" " + args, stdin, timeoutMs);
        }

        /// <summary>Runs a program of the test output folder with a request on standard input; it must exit 0.</summary>
        public string Answer(string exeName, string stdin)
        {
            var (exitCode, output) = Run(exeName, stdin: stdin);
            Assert.Equal(0, exitCode);
            return output;
        }

        /// <summary>
        /// Runs mono with the program at that path in a private mount namespace (unshare -rm) where an
        /// overlay puts this test's "usr" folder over /usr: what the program writes under /usr/share
        /// (Mono's all-users application data folder), or beside it where only part of a backslashed
        /// path is mapped, lands in the test folder.
        /// </summary>
        public (int ExitCode, string Output) RunOverlaid(string exePath, string args = "")
        {
            Directory.CreateDirectory(Path.Combine(Dir, "usr"));
            Directory.CreateDirectory(Path.Combine(Dir, "work"));
            return Exec("unshare", "-rm sh -c \"mount -t overlay overlay -o lowerdir=/usr,upperdir=$0/usr,workdir=$0/work /usr && exec mono $1 $2\" "
                + Dir + " " + exePath + " \"" + args + "\"");
        }

        /// <summary>
        /// Runs a command in this test's folder with its registry store, MONO_IOMAP=all and the user's
        /// data folder under the test folder (XDG_DATA_HOME, which the Lclxclnt stand-in answers).
        /// </summary>
        public (int ExitCode, string Output) Exec(string file, string args, string stdin = null, int timeoutMs = 60000)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir,
            };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDir;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Dir, "local");
            using (var p = Process.Start(psi))
            {
                if (stdin != null) p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    throw new TimeoutException(file + " " + args + " did not exit");
                }
                return (p.ExitCode, output.Result);
            }
        }

        public void Dispose()
        {
            // overlayfs leaves an empty, unreadable work/work folder: remove it before the tree.
            try { Directory.Delete(Path.Combine(Dir, "work", "work")); } catch (IOException) { }
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
