/*
 * Entry point that runs the device name action inside a WinForms message loop. Main renames the
 * wrapper library through CSharpHelper, records whether any arguments were passed, and runs an
 * ApplicationContext with no main form. On the first idle the handler runs, through run() without
 * arguments or straight to doAction() with them, and the loop then ends so Main can restore the
 * library. An exception is logged and sets exit code 1.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary;
using CyviVia.ClientRollingLog;
using System.Linq;

namespace CyviVia.Provisioning.TargetServer.DeviceNameHandler
{
    static class Program
    {
        static bool useCommandLine;

        static private void StartForm(object Sender, EventArgs e)
        {
            // Unhooked first so the handler runs only once, on the first idle.
            Application.Idle -= StartForm;
            try
            {
                DeviceNameHandler deviceNameHandler = new DeviceNameHandler();
                if (!useCommandLine)
                {
                    RollingLog.Log("No command line processing standard input.");
                    deviceNameHandler.run();
                }
                else
                {
                    RollingLog.Log("Command line input processing from command line input.");
                    deviceNameHandler.doAction();
                }
            }
            catch (System.Exception exc)
            {
                RollingLog.Log("StartForm: exception - {0}", exc.ToString());
                // Exit code 1 marks failure; the loop is stopped, and after two seconds
                // Application.Exit closes any forms still open.
                Environment.ExitCode = 1;
                Application.ExitThread();
                Thread.Sleep(2000);
                Application.Exit();
            }
            // Ends the loop on success too, so Application.Run returns and the library is
            // restored.
            Application.ExitThread();
        }

        static private bool ParseCmdLine(string[] Args)
        {
            // Empty Command Line is okay - we use VariableData as Input
            if ((null != Args) && (Args.Count() > 0))
            {
                // Only the presence of arguments matters; their contents are ignored, and the
                // method always returns true.
                useCommandLine = true;
            }

            return true;
        }


                /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            RollingLog.LogPath = ".\\";
            RollingLog.Log("Starting Device Name Handler"); 


            bool bProxyhostLibCopied = false;
            bool bProxyhostLibRenamed = false;

            bProxyhostLibRenamed = CSharpHelper.RenameProxyhostLibWrapper("DeviceNameHandler", out bProxyhostLibCopied);
 

            useCommandLine = false;

            ParseCmdLine(args);

            ProvisionAppContext context = new ProvisionAppContext();

            Application.EnableVisualStyles();
            // Hooked to Idle so the handler starts only once the loop is running.
            Application.Idle += new EventHandler(StartForm);
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(context);

            // Both flags from the rename are passed back so the restore can undo exactly what was
            // done.
            CSharpHelper.RestoreProxyhostLibWrapper("DeviceNameHandler", bProxyhostLibCopied, bProxyhostLibRenamed);
        }
    }

    class ProvisionAppContext : ApplicationContext
    {
        public ProvisionAppContext()
        {
            Application.ApplicationExit += new EventHandler(this.OnApplicationExit);
        }

        void OnApplicationExit(object sender, EventArgs e)
        {
        }
    }
}
