using System;
using Microsoft.Win32;

namespace CyviVia.Provisioning.TargetServer.Common
{
    /// <summary>
    /// The core server this client belongs to, as the agent records it in the registry
    /// (the same value the launchpad reads). It may carry a port, e.g. "core:8080".
    /// </summary>
    public static class CoreInfo
    {
        /// <summary>
        /// Returns null when the key or value is absent.
        /// </summary>
        public static string GetCoreName()
        {
            try
            {
                string sSoftwareKey = string.Format(@"Software{0}Intel\CyviVia\LDWM", Environment.Is64BitProcess ? @"\Wow6432Node\" : @"\");
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sSoftwareKey))
                {
                    return (string)key.GetValue("CoreServer");
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
