using System;
using Microsoft.Win32;

namespace PolicySync
{
    public class PolicyRequester
    {
        /// <summary>
        /// The core server's name (it may carry a port), from the LDWM CoreServer value; null when
        /// absent.
        /// </summary>
        public static string CoreName
        {
            get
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
}
