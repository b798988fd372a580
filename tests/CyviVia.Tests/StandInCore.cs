using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CyviVia.Tests
{
    /// <summary>
    /// Runs the stand-in core (stubs/CoreServer, CoreServer.exe in the test output folder) on a free
    /// port of 127.0.0.1 and points the test's registry (LDWM CoreServer) at it.
    /// </summary>
    public sealed class StandInCore : IDisposable
    {
        public const string CoreKey = @"Software\Wow6432Node\Intel\CyviVia\LDWM";
        private readonly Process process;
        private readonly Task<string> output;

        public string Address { get; }

        public StandInCore(TestEnv env, string dataFile = null)
        {
            Address = "127.0.0.1:" + FreePort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoreServer.exe");
            string args = "\"" + exe + "\" " + Address.Split(':')[1] + (dataFile == null ? "" : " \"" + dataFile + "\"");
            process = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true });
            if (process.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("CoreServer did not start");
            output = process.StandardOutput.ReadToEndAsync();
            env.SetMachineValue(CoreKey, "CoreServer", Address);
        }

        /// <summary>A port of 127.0.0.1 that nothing listens on (at the time of asking).</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            output.Wait(5000);
            process.Dispose();
        }
    }
}
