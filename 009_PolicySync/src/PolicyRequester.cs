using CyviVia.Provisioning.TargetServer.Common;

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
            get { return CoreInfo.GetCoreName(); }
        }
    }
}
