/*
 * Runs the comparison handler as a Windows Forms process, either under the provisioning framework
 * or as a command-line test. Main renames the proxy host wrapper, parses the arguments into static
 * fields, then starts a message loop whose first idle event calls StartForm. StartForm builds the
 * handler and either calls run when no arguments were given, or seeds test variables and fields
 * and calls doAction directly. When StartForm ends the loop, Main restores the wrapper using the
 * flags returned by the rename.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;


namespace CyviVia.Provisioning.TargetServer.CompareVariableHandler
{
    static class Program
    {
        static bool useCommandLine;
        static string Variable;
        static string Compare1;
        static string Compare2;
        static string Operation;
        static Dictionary<string, string> testVariables;

        #region entry
        private static void StartForm(object sender, System.EventArgs e)
        {
            // Unsubscribing first makes this run only once, because Idle fires every time the loop
            // becomes idle.
            Application.Idle -= StartForm;

            try
            {
                CompareVariableHandler handler = new CompareVariableHandler();
                // With arguments, the handler is filled from them and doAction is called directly
                // instead of the XML-driven run path.
                if (useCommandLine)
                {
                    foreach (KeyValuePair<string, string> kvPair in testVariables)
                    {
                        handler.setSessionData(kvPair.Key, kvPair.Value);
                    }
                    handler.CompareVariable = Variable;
                    handler.CompareValue1 = Compare1;
                    // The setter marks the second value as given even when Compare2 is null.
                    handler.CompareValue2 = Compare2;
                    handler.Operation = Operation;
                }
                if (!useCommandLine)
                {
                    handler.run();
                }
                else
                {
                    handler.doAction();
                }

            }
            catch (Exception ex)
            {
                // On failure the process exit code becomes 1 and the message loop is ended.
                CyviVia.ClientRollingLog.RollingLog.Log("Compare Variable Handler failed: {0}", ex.ToString());
                Environment.ExitCode = 1;
                Application.ExitThread();
                System.Threading.Thread.Sleep(2000);
                Application.Exit();
            }
            // Ending the thread's loop makes Application.Run in Main return.
            Application.ExitThread();
        }

        private static void printUsage()
        {

            Console.WriteLine("CompareVariableHandler [testvariable=value] <variable> <operation> <comparevalue1> <comparevalue2>");
        }

        /// <summary>
        /// Returns false when a required argument is missing or the operation is unknown; with no
        /// arguments it returns true and leaves command-line mode off. For "x=5 x &gt; 3" it stores
        /// x=5 as a test variable, then takes Variable "x", Operation "GreaterThan" and Compare1
        /// "3".
        /// </summary>
        private static bool ParseCmdLine(string[] Args)
        {
            bool needComp2 = false;
            if ((Args != null) && Args.Count() > 0)
            {
                useCommandLine = true;
                testVariables = new Dictionary<string, string>();
                int index = 0;
                //parse previous values for test variables
                for (; index < Args.Count(); index++)
                {
                    // Leading arguments containing "=" are test variables; the first argument
                    // without one starts the positional arguments.
                    if (Args[index].Contains("="))
                    {
                        // "a=b=c" stores a with value b. A repeated name keeps its last value.
                        string[] equalSplit = Args[index].Split('=');
                        testVariables[equalSplit[0]] = equalSplit[1];
                    }
                    else
                    {
                        break;//no more
                    }
                }
                //Variable
                if (Args.Count() >= index + 1 && !String.IsNullOrEmpty(Args[index]))
                {
                    Variable = Args[index];
                }
                else
                {
                    return false;
                }

                //Operation
                if (Args.Count() >= index + 2 && !String.IsNullOrEmpty(Args[index + 1]))
                {
                    Operation = Args[index + 1];
                    // Symbols are normalised to the names Compare accepts; any other name,
                    // including Contains, is rejected here.
                    switch (Operation)
                    {
                        case "EqualTo":
                            break;
                        case "GreaterThan":
                            break;
                        case "LessThan":
                            break;
                        case "=":
                            Operation = "EqualTo";
                            break;
                        case ">":
                            Operation = "GreaterThan";
                            break;
                        case "<":
                            Operation = "LessThan";
                            break;
                        case "Between":
                            needComp2 = true;
                            break;
                        default:
                            return false;
                    }
                }
                else
                {
                    return false;
                }
                //Compare 1
                if (Args.Count() >= index + 3 && !String.IsNullOrEmpty(Args[index + 2]))
                {
                    Compare1 = Args[index + 2];
                }
                else
                {
                    return false;
                }
                //Compare 2 if needed
                if (Args.Count() >= index + 4 && !String.IsNullOrEmpty(Args[index + 3]))
                {
                    Compare2 = Args[index + 3];
                }
                else if (needComp2)
                {
                    return false;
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
            CyviVia.ClientRollingLog.RollingLog.LogPath = ".\\";
            CyviVia.ClientRollingLog.RollingLog.Log("Starting Compare Variable Handler");
            bool bRenamedX86File = false;
            bool bRenamedProxyhostLib = false;
            bRenamedProxyhostLib = ProvisionHandlerLibrary.CSharpHelper.RenameProxyhostLibWrapper("CompareVariableHandler", out bRenamedX86File);
            ProvisionAppContext context = new ProvisionAppContext();

            useCommandLine = false;
            // A failed parse only prints usage; the loop is still started with whatever fields
            // were set.
            if (!ParseCmdLine(args))
            {
                printUsage();
            }

            Application.Idle += StartForm;
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until StartForm ends the thread's loop.
            Application.Run(context);
            ProvisionHandlerLibrary.CSharpHelper.RestoreProxyhostLibWrapper("CompareVariableHandler", bRenamedX86File, bRenamedProxyhostLib);
        }
        #endregion
    }
}
