/*
 * Holds an Identifier string and raises PropertyChanged when it takes a new value, so WPF bindings
 * on the window can follow it. A left press on a control drags the window, and OK closes it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace rcuser
{
    /// <summary>
    /// Interaction logic for AskIdentifier.xaml
    /// </summary>
    public partial class AskIdentifier : System.Windows.Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _identifier;

        public string Identifier
        {
            get => _identifier;
            set
            {
                // Assigning an equal string raises no event, so repeated sets cause no binding
                // updates.
                if (value != _identifier)
                {
                    _identifier = value;
                    OnPropertyChanged("Identifier");
                }
            }
        }

        public AskIdentifier()
        {
            InitializeComponent();
        }

        private void Mousedown(object sender, MouseButtonEventArgs e)
        {
            // Only left presses whose source is a Control start a drag, since DragMove needs the
            // left button held.
            if (e.Source is System.Windows.Controls.Control
            && e.ChangedButton == MouseButton.Left) this.DragMove();
        }
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
