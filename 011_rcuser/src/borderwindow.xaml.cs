/*
 * Frames one monitor per window. The window is created hidden, borderless and off the taskbar for
 * a given Screen, and on load it resizes itself to cover that screen's bounds, converted from
 * device pixels to WPF units. SetBorderRecord recolours the frame: red while recording and lime
 * green otherwise.
 */
using System;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using CyviVia.ClientRollingLog;


namespace rcuser
{
    public partial class BorderWindow : Window
    {
        public string nativeDisplayID;
        private Screen myscreen;
        public BorderWindow(Screen screen) 
        {
            myscreen = screen;
            WindowStyle = WindowStyle.None;
            Visibility = Visibility.Hidden; //so it is not seen when it initializes
            ShowInTaskbar = false;
            InitializeComponent();  
        }

        public void SetBorderRecord(Boolean RecordOn)
        {
            if (RecordOn)
                TheBorder.BorderBrush = Brushes.Red;
            else
                TheBorder.BorderBrush = Brushes.LimeGreen;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Hidden; //so it is not seen when it initializes
            WindowState = WindowState.Normal;

            // Used only in the log. For example, a 1920-pixel working area over a 1280-unit
            // primary screen width gives 1.5.
            var ratio = Math.Max(Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, Screen.PrimaryScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);

            // Provisional 300 by 300 placement inside the target screen, overwritten below once
            // the scale has been read.
            Left = myscreen.Bounds.Left + 10;
            Top = myscreen.Bounds.Top + 10;
            Width = 300;
            Height = 300;

            var dpi = VisualTreeHelper.GetDpi(this);
            // Screen bounds are in device pixels and WPF positions in device-independent units, so
            // each value is divided by the scale. Bounds left 1920 and width 2560 at scale 1.5
            // give Left 1280 and Width (2560 - 1) / 1.5 = 1706.
            Left = myscreen.Bounds.Left/dpi.DpiScaleX;
            Top = myscreen.Bounds.Top/dpi.DpiScaleY;
            Width = (myscreen.Bounds.Width - 1) / dpi.DpiScaleX;
            Height = myscreen.Bounds.Height/dpi.DpiScaleY;

            RollingLog.Log("**************************************************************");
            RollingLog.Log("Screen: {0}", myscreen.DeviceName);
            RollingLog.Log("ratio: {0}", ratio);
            RollingLog.Log("scaleX: {0}, scaleY {1}", dpi.DpiScaleX, dpi.DpiScaleY);
            RollingLog.Log("working Width: {0}, working Height {1}", myscreen.WorkingArea.Width, myscreen.WorkingArea.Height);
            RollingLog.Log("Bounds Width: {0}, Bounds Height {1}", myscreen.Bounds.Width, myscreen.Bounds.Height);
            RollingLog.Log("Virtual Width: {0}, Virtual Height {1}", SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            RollingLog.Log("Left: {0}, Width {1}, Top: {2}, Height: {3}", Left, Width, Top, Height);
        }
    }
}
