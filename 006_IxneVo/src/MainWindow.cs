using System.Windows;

namespace IxneVo
{
    /// <summary>
    /// The portal window: shows the launchpad plug-in (CymeVia.dll beside the program) in a HostedItem.
    /// </summary>
    public class MainWindow : Window
    {
        private HostedItem launchpad;

        public MainWindow()
        {
            HostParams launchpadParams = new HostParams();
            launchpadParams.ProgramFileFullPath = "CymeVia.dll";
            launchpadParams.ClassName = "CymeVia.MainGrid";
            launchpad = new HostedItem(new LibraryHost(launchpadParams));
            Content = launchpad;
            launchpad.ShowWindow();
        }
    }
}
