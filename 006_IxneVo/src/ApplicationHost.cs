/*
 * Embeds the main window of a separately started program inside a WPF layout, or an empty
 * placeholder window when no program window is available. When WPF asks for the host's window,
 * BuildWindowCore calls LaunchApp, which starts the process and polls until the process shows a
 * main window. BuildWindowCore then turns that window into a child of the WPF parent, sized to the
 * host. Visibility starts Hidden and is switched by ShowWindow and HideWindow. Close asks the
 * program to quit, and DestroyWindowCore destroys whichever handle BuildWindowCore returned.
 */
using System;
using System.Windows.Interop;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CyviVia.ClientRollingLog;

namespace IxneVo
{
    public class ApplicationHost : HwndHost
    {
        /// <summary>
        /// Main window of the launched program; zero when nothing was launched or the program
        /// showed no window in time.
        /// </summary>
        IntPtr hwndApplication;
        /// <summary>
        /// Placeholder static window, created only when there is no program window.
        /// </summary>
        IntPtr hwndHost;
        /// <summary>
        /// Both sizes are truncated from the doubles passed in, so 300.7 becomes 300, and they size
        /// whichever window is built.
        /// </summary>
        int hostHeight;
        int hostWidth;
        HostParams _Params;

        public bool bLaunchApp { get; set; }

        /// <summary>
        /// Set on every launch attempt, including ones that fail; only a process that showed a
        /// window is also kept in _appProcess.
        /// </summary>
        public Process app;

        //the short version
        public ApplicationHost(double height, double width, HostParams Params)
        {
            hostHeight = (int)height;
            hostWidth = (int)width;
            _Params = Params;
            Visibility = System.Windows.Visibility.Hidden;
            bLaunchApp = true;
        }

        public ApplicationHost(double height, double width, HostParams Params, bool LaunchApp)
        {
            // With LaunchApp false no program is started, and the host wraps an empty window.
            bLaunchApp = LaunchApp;
            hostHeight = (int)height;
            hostWidth = (int)width;
            _Params = Params;
            Visibility = System.Windows.Visibility.Hidden;
        }

        public IntPtr hwndApp
        {
            get
            {
                return hwndApplication;
            }
        }

        /// <summary>
        /// False before any launch and after the program exits, since _appProcess stays null until
        /// LaunchApp finds a main window.
        /// </summary>
        public Boolean bIsRunning
        {
            get
            {
                return _appProcess != null && !_appProcess.HasExited;
            }
        }

        private Process _appProcess;
        public Process appProcess
        {
            get
            {
                return _appProcess;
            }
        }

        public void OnResize(double deltaX, double deltaY)
        {

        }

        /// <summary>
        /// Pends a WM_PAINT for the Applet
        /// </summary>
        public void WM_Paint()
        {
            const uint WM_PAINT = 0x000F;
            PinvokeDefs.SendMessage(hwndApplication, WM_PAINT, IntPtr.Zero, IntPtr.Zero);
        }

        public void ShowWindow()
        {
            Visibility = System.Windows.Visibility.Visible;
            Focus();
        }

        public void HideWindow()
        {
            Visibility = System.Windows.Visibility.Hidden;
        }

        public void Close()
        {
            // WM_CLOSE lets the program shut down normally. SendMessage blocks until the window
            // has handled it, and the process is killed only if it has not exited within five
            // seconds. A host that embeds no program has nothing to close.
            PinvokeDefs.SendMessage(hwndApplication, 0x0010, IntPtr.Zero, IntPtr.Zero); // WM_CLOSE
            if (appProcess != null && !appProcess.WaitForExit(5000))
            {
                appProcess.Kill();
            }
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            // Both handles are cleared first, so a rebuild never reuses handles from an earlier
            // build.
            hwndApplication = IntPtr.Zero;
            hwndHost = IntPtr.Zero;

            if ((bLaunchApp) && (hwndApplication == IntPtr.Zero))
            {
                hwndApplication = LaunchApp(_Params.ProgramFileFullPath, _Params.ProgramFileParams); 
            }

            // WndProc leaves every message unhandled, so all messages keep their normal
            // processing.
            MessageHook += new HwndSourceHook(WndProc);

            if (hwndApplication != IntPtr.Zero)
            {
                const uint WM_CHANGEUISTATE = 0x0127;
                const int GWL_STYLE = -16;
                const uint childWindowStyle = 0x50000000; // WS_CHILD | WS_VISIBLE
                const uint flags = 0x02A7; // SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED | SWP_HIDEWINDOW | SWP_NOOWNERZORDER

                // A message id registered by name; the program gets it with wParam 1 and has to
                // register the same name to recognize it.
                uint RestoreFrameMsg = PinvokeDefs.RegisterWindowMessage("SET_APPLET_MODE");
                PinvokeDefs.SendMessage(hwndApplication, WM_CHANGEUISTATE, new IntPtr(1), new IntPtr(4));
                PinvokeDefs.SendMessage(hwndApplication, RestoreFrameMsg, new IntPtr(1), IntPtr.Zero);
                // The child style is applied before reparenting, and SetWindowPos with the
                // frame-changed flag makes the new style take effect without moving or resizing
                // the window.
                PinvokeDefs.SetWindowLong(hwndApplication, GWL_STYLE, childWindowStyle);
                PinvokeDefs.SetWindowPos(hwndApplication, IntPtr.Zero, 0, 0, 0, 0, flags);
                // The window is reparented into the WPF parent, then made to fill the host area
                // from its top-left corner.
                PinvokeDefs.SetParent(hwndApplication, hwndParent.Handle);
                PinvokeDefs.MoveWindow(hwndApplication, 0, 0, hostWidth, hostHeight, true);
                PinvokeDefs.SetFocus(hwndApplication);
            }

            // With no program window an empty child window (WS_CHILD | WS_VISIBLE) stands in, since
            // the host needs a valid handle.
            if (hwndApplication == IntPtr.Zero)
            {
                hwndHost = PinvokeDefs.CreateWindowEx(0, "static", "", 0x50000000, 0, 0, hostWidth, hostHeight, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                return new HandleRef(this, hwndHost);
            }
            return new HandleRef(this, hwndApplication);
        }

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            handled = false;

            return IntPtr.Zero;
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            PinvokeDefs.DestroyWindow(hwnd.Handle);
        }

        /// <summary>
        /// Returns the program's main window handle, or zero on any failure, in which case
        /// BuildWindowCore falls back to the placeholder window.
        /// </summary>
        protected IntPtr LaunchApp(string strApp, string strParams)
        {
            // With these values the loop below polls 100000 / 100 = 1000 times, so a program gets
            // about 100 seconds to show its window.
            const int waitMax = 100000; //max wait in millisec for LaunchApp
            const int interval = 100; //interval to pause in millisec to smooth MainWindowHandle detecting

            try
            {
                bool bExecuteApp= false; 
                app = new Process();
                app.StartInfo.FileName = strApp;
                app.StartInfo.Arguments = strParams;

                try
                {
                    // Start returning false ends the attempt at once; only an exception leads to
                    // the second try below.
                    if (!app.Start())
                    {
                        RollingLog.Log("Could not start app: {0} {1}", app.StartInfo.FileName, app.StartInfo.Arguments);
                        return IntPtr.Zero;
                    }
                    bExecuteApp = true;
                }
                catch (Exception ex)
                {
                    RollingLog.Log("Could not start app: {0} {1}", app.StartInfo.FileName, app.StartInfo.Arguments);
                    bExecuteApp = false;
                }

                if (!bExecuteApp)  // special treatment is needed so that can run applet under Service Portal
                {
                    try
                    {
                        string AppPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                        app.StartInfo.FileName = AppPath + "\\" + strApp;   //the path as given failed, so try it relative to the executable's folder
                        if (!app.Start())
                        {
                            RollingLog.Log("Could not start app: {0} {1}", app.StartInfo.FileName, app.StartInfo.Arguments);
                            return IntPtr.Zero;
                        }
                        bExecuteApp = true;
                    }
                    catch (Exception ex)
                    {
                        RollingLog.Log("Could not start app: {0} {1}", app.StartInfo.FileName, app.StartInfo.Arguments);
                        bExecuteApp = false;
                    }
                }

                if (bExecuteApp)
                {
                    for (int i=0;i< waitMax/ interval;i++)
                    {
                        Thread.Sleep(interval);
                        // Refresh is needed because Process caches MainWindowHandle once read, so
                        // without it a window appearing later would go unseen.
                        app.Refresh();
                        if (app.MainWindowHandle != IntPtr.Zero) break;
                    }
                    if (app.MainWindowHandle == IntPtr.Zero)
                    {
                        // A program that showed no window in time cannot be embedded or closed
                        // through the host, so it is ended here.
                        if (!app.HasExited) app.Kill();
                        app.Dispose();
                        return IntPtr.Zero;
                    }
                    else
                    {
                        _appProcess = app;
                        // Waits until the program's message loop is idle, so it has finished
                        // starting before its window is restyled and reparented.
                        app.WaitForInputIdle();
                        return app.MainWindowHandle;
                    }
                }
                else
                {
                    return IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("Could not start app: {0} {1}", app.StartInfo.FileName, app.StartInfo.Arguments);
                return IntPtr.Zero;
            }
        }
    }
}
