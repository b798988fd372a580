using PolicyData;

namespace PolicySync
{
    public class SyncHandler
    {
        /// <summary>
        /// The agent's install folder, as PolicyAPI finds it: the registry WinClient Path (with \SWD
        /// for the Quamenia\EPM Agent layout), else the current directory.
        /// </summary>
        public static string GetClientInstallDir
        {
            get { return new PolicyAPI().ClientInstallDir; }
        }
    }
}
