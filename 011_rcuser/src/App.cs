using System;
using System.Windows;

namespace rcuser
{
    /// <summary>
    /// The start. The remote-control service runs "rcuser.exe PORT"; the helper connects back to
    /// 127.0.0.1:PORT and handles the service's commands until Rc_Gui_Ipc's Shutdown ends the
    /// application (closing a window does not).
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Rc_Gui_Ipc ipc = new Rc_Gui_Ipc();
            if (args.Length > 0)
            {
                Int32.TryParse(args[0], out ipc.portNum);
            }
            App app = new App();
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ipc.SetupTimer();
            app.Run();
        }
    }
}
