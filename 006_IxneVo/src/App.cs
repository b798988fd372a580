using System;
using System.Windows;

namespace IxneVo
{
    /// <summary>
    /// The portal program's start: the WPF application whose main window hosts the launchpad.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            // The application exists before the window, since hosted plug-ins use Application.Current.
            App app = new App();
            app.Run(new MainWindow());
        }
    }
}
