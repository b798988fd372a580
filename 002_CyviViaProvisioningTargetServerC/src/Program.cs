using System;
using System.Windows.Forms;
using System.Linq;
using CyviVia.ClientRollingLog;
using CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary;

namespace CyviVia.Provisioning.TargetServer.CustomizeMapSoftwareHandler
{
    /// <summary>
    /// Has no main form, so Run keeps pumping messages until ExitThread is called.
    /// </summary>
    internal class ProvisionAppContext : ApplicationContext
    {
        public ProvisionAppContext()
        {
            Application.ApplicationExit += new EventHandler(this.OnApplicationExit);
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
        }
    }

    static class Program
    {
        static int taskid;
        static int computerid;
        static bool useCommandLine;

        /// <summary>
        /// Idle fires once the loop is pumping. Unsubscribing first keeps later idle events from
        /// starting the handler again.
        /// </summary>
        private static void StartForm(object sender, EventArgs e)
        {
            // The code in the event handler is typically run once, when the main thread finishes initializing
            Application.Idle -= new EventHandler(StartForm);

            try
            {
                // Now that the message pump is running, we can create our windows on the main thread
                CustomizeMappedSoftwareHandler handler = new CustomizeMappedSoftwareHandler();

                // With no arguments the base run() drives the handler. Any argument at all
                // switches to calling doAction directly.
                if (!useCommandLine)
                {
                    // Handler run through UI controller
                    handler.run();
                }
                else
                {
                    // Handler for standalone use through command line
                    handler.doAction();
                }
            }
            catch (Exception exc)
            {
                RollingLog.Log("StartForm: exception - {0}", exc.Message);
                // Stops the loop. After a 2-second pause, Exit closes any remaining windows.
                Application.ExitThread();
                System.Threading.Thread.Sleep(2000);
                Application.Exit();
            }

            // Ending the loop lets Main go on to restore the wrapper.
            Application.ExitThread();
        }

        // Sets the global variables based off the inputs
        private static bool ParseCmdLine(string[] Args)
        {
            // If there were parameters passed on the command line figure out what they do and set the appropriate
            // variables. 
            if ((Args != null ) && (Args.Count() > 0))
            {
                // Unrecognised arguments also switch to command-line mode.
                useCommandLine = true;
                for (int i = 0; i < Args.Count(); i++)
                {
                    if ((Args[i] == "-taskid" || Args[i] == "/taskid"))
                    {
                        // A flag given as the last argument is ignored. A value starting with - or
                        // /, or one that is not a number, fails the parse.
                        if (++i < Args.Count())
                        {
                            if (!Args[i].StartsWith("-") && !Args[i].StartsWith("/") && int.TryParse(Args[i], out int value))
                                taskid = value;
                            else
                                return false;
                        }
                    }
                    else if ((Args[i] == "-computerid" || Args[i] == "/computerid"))
                    {
                        if (++i < Args.Count())
                        {
                            if (!Args[i].StartsWith("-") && !Args[i].StartsWith("/") && int.TryParse(Args[i], out int value))
                            {
                                computerid = value;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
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
            RollingLog.Log("Starting Customize Mapped Software Handler");

            var bRenamedX86File = false;
            // The out flag and the returned flag are passed back unchanged to
            // RestoreProxyhostLibWrapper after the loop ends.
            var bRenamedProxyhostLib = CSharpHelper.RenameProxyhostLibWrapper("CustomizeMappedSoftwareHandler",out bRenamedX86File);

            useCommandLine = false;
            // The result is ignored. A false return only stops parsing early, and the run goes on.
            ParseCmdLine(args);

            ProvisionAppContext context = new ProvisionAppContext();
            // Runs it off the main thread but the startForm might be called before the message pump of the UI thread is running
            Application.EnableVisualStyles();
            // Subscribed before Run, so StartForm runs on the UI thread once the loop is pumping.
            Application.Idle += new EventHandler(StartForm);
            // Must be called before any window exists, which holds here because StartForm only
            // runs inside Run.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(context);

            // Reached only after Run returns. An exception escaping Main skips this restore.
            CSharpHelper.RestoreProxyhostLibWrapper("CustomizeMappedSoftwareHandler", bRenamedX86File, bRenamedProxyhostLib);
        }
    }
}
