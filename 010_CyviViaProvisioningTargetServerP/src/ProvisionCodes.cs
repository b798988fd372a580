namespace CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary
{
    /// <summary>
    /// Summary description for ProvisionCodes.
    /// </summary>
    public class ProvisionCodes
    {
        // Handler response status codes
        public const int PROVISION_STATUS_SUCCESS = 0;      // Success
        /// <summary>
        /// HELP, USER_EXIT and MIGHT_REBOOT have no case in LDProvisionResponse.toXML, so they are
        /// reported as FAILED with code 5.
        /// </summary>
        public const int PROVISION_STATUS_HELP = 1;         // Help key press
        public const int PROVISION_STATUS_USER_EXIT = 2;    // Key press (e.g. HCP would abort/restart)
        public const int PROVISION_STATUS_REBOOTING = 3;    // The computer is rebooting
        public const int PROVISION_STATUS_NEED_REBOOT = 4;  // The computer needs reboot
        public const int PROVISION_STATUS_FAILED = 5;       // Something went wrong
        public const int PROVISION_STATUS_MIGHT_REBOOT = 6; // The computer might reboot
        public const int PROVISION_STATUS_SWD_WAITING = 7;  // waiting for software install

        // Handler response status string values
        public const string STATUS_VALUE_SUCCESS = "SUCCESS";
        public const string STATUS_VALUE_REBOOTING = "REBOOTING";
        public const string STATUS_VALUE_NEED_REBOOT = "NEED_REBOOT";
        public const string STATUS_VALUE_FAILED = "FAILED";
        public const string STATUS_VALUE_MIGHT_REBOOT = "MIGHT_REBOOT";
        /// <summary>
        /// This string is sent for SWD_WAITING and does not match the constant's name.
        /// </summary>
        public const string STATUS_VALUE_SWD_WAITING = "WAITINGONSWD";
    }
}
