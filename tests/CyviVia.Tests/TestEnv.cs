using System;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace CyviVia.Tests
{
    /// <summary>
    /// A scratch folder for one test: its own Mono registry store (MONO_REGISTRY_PATH) and a way
    /// to run one of the programs from its start under mono, as its caller would, feeding
    /// standard input and reading standard output.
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

        /// <summary>Runs a program of the test output folder under mono and waits for it.</summary>
        public (int ExitCode, string Output) Run(string exeName, string args = "", string stdin = null, int timeoutMs = 60000)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir,
            };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDir;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                if (stdin != null) p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    throw new TimeoutException(exeName + " did not exit");
                }
                return (p.ExitCode, output.Result);
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
