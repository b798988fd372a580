/*
 * Shows an error message kept in Error, raising PropertyChanged on each change so WPF bindings can
 * update the text. A left press on a control drags the window, and OK closes it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace rcuser
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : System.Windows.Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _error;

        public string Error
        {
            get => _error;
            set
            {
                // Equal strings are ignored, so setting the same message twice sends no
                // notification.
                if (value != _error)
                {
                    _error = value;
                    OnPropertyChanged("Error");
                }
            }
        }

        public ErrorWindow()
        {
            this.InitializeComponent();
        }

        private void Mousedown(object sender, MouseButtonEventArgs e)
        {
            // A left press on a Control moves the window, and other buttons or sources are
            // ignored.
            if (e.Source is System.Windows.Controls.Control
            && e.ChangedButton == MouseButton.Left) this.DragMove();
        }
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
