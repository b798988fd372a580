/*
 * Modal confirmation for ending remote control. Yes sets DialogResult to true and No sets it to
 * false; setting it closes the dialog and becomes the value ShowDialog returns.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using CyviVia.ClientRollingLog;

namespace rcuser
{
    public partial class EndRemoteControl : Window
    {
        public bool Test;
    public EndRemoteControl()
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;//the parent will be centered, so this one should be too.
            InitializeComponent();
        }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
