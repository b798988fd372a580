/*
 * Wraps either an ApplicationHost or a LibraryHost in a WPF Grid and forwards show, hide and close
 * requests to whichever one it holds. The object-taking constructor decides the kind from the
 * object's class name and adds it as the grid's only child. Every later member branches on
 * _hostType. The size-and-parameters constructor only stores its values and adds no child.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IxneVo
{
    public class HostedItem : System.Windows.Controls.Grid
    {
        private ApplicationHost AppHost;
        private LibraryHost LibHost;
        private HostParams _Params;
        private double HostHeight;
        private double HostWidth;

        private HostType _hostType;

        /// <summary>
        /// Returns the wrapped host, or null when the constructor received some other type.
        /// </summary>
        public object Item
        {
            get
            {
                if (_hostType == HostType.AppHost)
                    return AppHost;
                else if (_hostType == HostType.LibHost)
                    return LibHost;
                else
                    return null;
            }
        }

        /// <summary>
        /// Only an application host keeps this flag; for any other kind the getter reports true and
        /// the setter does nothing.
        /// </summary>
        public bool bLaunchApp
        {
            get
            {

                if (_hostType == HostType.AppHost)
                {
                    return AppHost.bLaunchApp;
                }
                else
                {
                    return true;
                }
            }
            set
            {
                if (_hostType == HostType.AppHost)
                    AppHost.bLaunchApp = value;
            }
        }

        public HostedItem(object Obj)
        {
            AppHost = null;
            LibHost = null;

            // Matching is by exact class name, so any other type, including a subclass, leaves
            // both hosts null and adds no child.
            string type = Obj.GetType().Name;
            if (type == "ApplicationHost")
            {
                _hostType = HostType.AppHost;
                AppHost = (ApplicationHost)Obj;
                this.Children.Add(AppHost);
            }
            else if (type == "LibraryHost")
            {
                _hostType = HostType.LibHost;
                LibHost = (LibraryHost)Obj;
                this.Children.Add(LibHost);
            }
        }

        public HostedItem(double height, double width, HostParams Params)
        {
            AppHost = null;
            LibHost = null;
            _Params = Params;
            HostHeight = height;
            HostWidth = width;
        }

        public void ShowWindow()
        {
            // The wait cursor covers the plugin's OnLoad call; the previous cursor is put back
            // afterwards, also when OnLoad throws.
            Cursor prevCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (_hostType == HostType.AppHost)
                {
                    AppHost.Visibility = System.Windows.Visibility.Visible;
                    AppHost.Focus();
                }
                else if (_hostType == HostType.LibHost)
                {
                    // For a library host the plugin's OnLoad runs before the host becomes visible,
                    // and again on every call to ShowWindow.
                    LibHost.CallDLLOnLoad();
                    LibHost.Visibility = System.Windows.Visibility.Visible;
                    LibHost.Focus();
                }
            }
            finally
            {
                Mouse.OverrideCursor = prevCursor;
            }
        }

        public void HideWindow()
        {
            if (_hostType == HostType.AppHost)
            {
                AppHost.Visibility = System.Windows.Visibility.Hidden;
            }
            else if (_hostType == HostType.LibHost)
            {
                LibHost.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        public void Close()
        {
            // Only an application host has a process to end; closing a library host does nothing
            // here.
            if (_hostType == HostType.AppHost)
            {
                AppHost.Close();
            }
        }

        public HostType HostedType
        {
            get
            {
                return _hostType;
            }
        }
    }
}
