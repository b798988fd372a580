using System;

namespace rcuser
{
    /// <summary>
    /// Asks for permission through the Windows 10 notification centre, answering the service through
    /// the Rc_Gui_Ipc. The notification centre is not part of this build: it reports itself not
    /// capable, so show_ui falls back to the PermissionRequired window.
    /// </summary>
    public class WindowsNotifications
    {
        private Rc_Gui_Ipc ipc;

        public WindowsNotifications(Rc_Gui_Ipc ipc)
        {
            this.ipc = ipc;
        }

        public bool Win10NotificationsCapable()
        {
            return false;
        }

        public void ShowUiNotification(string user, string messageKey, int timeout, string customMessage)
        {
            throw new NotSupportedException("Windows notifications are not available.");
        }

        /// <summary>No notification was shown, so there is no notification data to remove.</summary>
        public void removeNoticationData()
        {
        }
    }
}
