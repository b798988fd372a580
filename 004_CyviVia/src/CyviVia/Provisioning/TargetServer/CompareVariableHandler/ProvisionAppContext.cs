/*
 * Keeps a message loop running without any window until ExitThread is called, and subscribes an
 * empty handler to application exit.
 */
using System;
using System.Windows.Forms;

namespace CyviVia.Provisioning.TargetServer.CompareVariableHandler
{
    class ProvisionAppContext : ApplicationContext
    {

        public ProvisionAppContext()
        {
            Application.ApplicationExit += new EventHandler(OnApplicationExit);
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
        }
    }
}
