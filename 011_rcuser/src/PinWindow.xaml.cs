/*
 * Shows an identifier and a PIN code through properties that raise PropertyChanged, with the PIN
 * spaced into groups of three only when read. OK sets TerminateSession to true and closes the
 * window, so the opener can check that field afterwards. A left press on a control drags the
 * window.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace rcuser
{
    /// <summary>
    /// Interaction logic for PinWindow.xaml
    /// </summary>
    public partial class PinWindow : System.Windows.Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _identifier = "test_computer";

        public string Identifier
        {
            get => _identifier;
            set
            {
                if (value != _identifier)
                {
                    _identifier = value;
                    OnPropertyChanged("Identifier");
                }
            }
        }

        private string _pincode = "123-123-123";

        public string PinCode
        {
            get
            {
                string pincode = _pincode;
                // Adds a space after each full run of three characters. For example, "123456789"
                // becomes "123 456 789 " with a trailing space, and a leftover one or two
                // characters get no space.
                pincode = Regex.Replace(pincode, ".{3}", "$0 ");
                return pincode;
            }
            set
            {
                // The comparison uses the raw stored value, not the spaced form the getter
                // returns.
                if (value != _pincode)
                {
                    _pincode = value;
                    OnPropertyChanged("PinCode");
                }
            }
        }

        public PinWindow()
        {
            this.InitializeComponent();
        }
        public int Timeout;
        public bool TerminateSession;
        private void Mousedown(object sender, MouseButtonEventArgs e)
        {
            if (e.Source is System.Windows.Controls.Control
            && e.ChangedButton == MouseButton.Left) this.DragMove();
        }
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Close, so it is already true once the window is gone.
            this.TerminateSession = true;
            this.Close();
        }
    }
}
