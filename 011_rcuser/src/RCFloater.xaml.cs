/*
 * Floating status window for a remote-control session. Both constructors put it in the
 * bottom-right corner of the desktop work area and set its icon from an embedded bitmap, and the
 * second one also fills UserList. The End Session button opens EndRemoteControl as a modal dialog.
 * On confirmation it sets the public TerminateSession flag and closes the window unless Test is
 * set. SetRecord and AllowTerminate let the owner change the recording indicator and the end
 * button after construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using CyviVia.ClientRollingLog;

namespace rcuser
{
    /// <summary>
    /// Element type of the list that the second constructor assigns to UserList.ItemsSource.
    /// </summary>
    public class UserItem
    {
        public string Name { get; set; }
    }
    public partial class RCFloater : Window
    {
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// When true, a confirmed end request still sets TerminateSession but leaves the window
        /// open.
        /// </summary>
        public bool Test;
        public bool TerminateSession;

        /// <summary>
        /// Write-only. Hidden keeps the button's layout space, unlike Collapsed.
        /// </summary>
        public bool AllowTerminate//so the customer cannot end the session (for Guided RC)
        {
            set
            {
                if (value) //allowed
                    buttonEndSession.Visibility = Visibility.Visible;
                else
                    buttonEndSession.Visibility = Visibility.Hidden;
            }
        }
        public RCFloater(bool allowCancel)
        {
            RollingLog.Log("Initializing floater with allow cancel = {0}, and no users", allowCancel);
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MyWindow_Loaded);

            if (!allowCancel)
                buttonEndSession.Visibility = Visibility.Hidden;

            Rect workingArea = SystemParameters.WorkArea;
            // Puts the window flush with the bottom-right corner: with a work area ending at 1920
            // by 1040 and a 300 by 200 window, Left is 1620 and Top is 840.
            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Bottom - this.Height;

            // GetHicon creates an unmanaged icon handle, which DestroyIcon releases at once.
            DestroyIcon(Properties.Resources.quamenia_logo.GetHicon());
            System.Drawing.Bitmap bitmapImage = Properties.Resources.logo;
            MemoryStream ms = new MemoryStream();
            bitmapImage.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

            System.Windows.Media.Imaging.BitmapImage bitmapSource = new System.Windows.Media.Imaging.BitmapImage();
            bitmapSource.BeginInit();
            // Save leaves the stream at its end, and rewinding lets the decoder read the bitmap
            // from the start.
            ms.Seek(0, SeekOrigin.Begin);
            bitmapSource.StreamSource = ms;
            bitmapSource.EndInit();
            this.Icon = bitmapSource;
        }
        public RCFloater(bool allowCancel, List<UserItem> users)
        {
            RollingLog.Log("Initializing floater with allow cancel = {0}, and some users.", allowCancel);
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MyWindow_Loaded);

            if (!allowCancel)
                buttonEndSession.Visibility = Visibility.Hidden;

            Rect workingArea = SystemParameters.WorkArea;
            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Bottom - this.Height;

            DestroyIcon(Properties.Resources.quamenia_logo.GetHicon());
            System.Drawing.Bitmap bitmapImage = Properties.Resources.logo;
            MemoryStream ms = new MemoryStream();
            bitmapImage.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

            System.Windows.Media.Imaging.BitmapImage bitmapSource = new System.Windows.Media.Imaging.BitmapImage();
            bitmapSource.BeginInit();
            ms.Seek(0, SeekOrigin.Begin);
            bitmapSource.StreamSource = ms;
            bitmapSource.EndInit();
            // The caller's list object itself becomes the items source; it is not copied.
            UserList.ItemsSource = users;
            this.Icon = bitmapSource;
        }
        /// <summary>
        /// Returns the resource string on every read.
        /// </summary>
        public String BeingRemoteControlled
        {
            get
            {
                return Properties.Resources.BeingRemoteControlled;
            }
        }

        private void MyWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Mousedown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are ignored here.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void buttonEndSession_Click(object sender, RoutedEventArgs e)
        {
            EndRemoteControl remoteControl = new EndRemoteControl();
            bool? result = remoteControl.ShowDialog();
            // ShowDialog gives false or null when the dialog closes any way other than Yes, so
            // only an explicit Yes ends the session.
            if(result == true)
            {
                TerminateSession = true;
                if(!Test)
                this.Close();
            }
        }

        private void _This_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void _This_Loaded(object sender, RoutedEventArgs e)
        {
            // Repeats the corner placement using the size in effect at load time, which may differ
            // from the size the constructor used.
            Rect workingArea = SystemParameters.WorkArea;
            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Bottom - this.Height;
        }

        public void SetRecord(Boolean RecordOn)
        {
            if (RecordOn)
                RecordingIndicator.Visibility = Visibility.Visible;
            else
                RecordingIndicator.Visibility = Visibility.Hidden;
        }

        private void Collapse_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the panel. Collapsed also frees its layout space, and the two buttons swap
            // so only the one for the next action is visible.
            if (MyDock.Visibility == Visibility.Collapsed)
            {
                MyDock.Visibility = Visibility.Visible;
                CollapseButton.Visibility = Visibility.Visible;
                UnCollapseButton.Visibility = Visibility.Hidden;
            }
            else
            {
                MyDock.Visibility = Visibility.Collapsed;
                CollapseButton.Visibility = Visibility.Hidden;
                UnCollapseButton.Visibility = Visibility.Visible;
            }
        }
    }
}
