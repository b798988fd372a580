using System;
using System.Windows;
using System.Windows.Threading;

namespace rcuser
{
    /// <summary>
    /// Asks the user to allow a remote control session (show_ui). Rc_Gui_Ipc sends Result back to
    /// the service when the window closes; closing it without an answer denies.
    /// </summary>
    public partial class PermissionRequired : Window
    {
        /// <summary>The user who asks for the session.</summary>
        public string User;
        /// <summary>Seconds before the window closes by itself with GUI_PERMISSION_TIMEOUT; 0 waits.</summary>
        public int Timeout;
        /// <summary>The prompt to show.</summary>
        public string MessageKey;
        /// <summary>The administrator's own text, shown under the prompt.</summary>
        public string CustomMessage;
        public UI_Result Result = UI_Result.GUI_PERMISSION_DENIED;

        private DispatcherTimer timeoutTimer;

        public PermissionRequired()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LabelPermission.Text = User + ": " + MessageKey;
            if (!String.IsNullOrEmpty(CustomMessage))
            {
                LabelPermission.Text += Environment.NewLine + CustomMessage;
            }
            if (Timeout > 0)
            {
                timeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Timeout) };
                timeoutTimer.Tick += (s, args) =>
                {
                    timeoutTimer.Stop();
                    Result = UI_Result.GUI_PERMISSION_TIMEOUT;
                    Close();
                };
                timeoutTimer.Start();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            timeoutTimer?.Stop();
            base.OnClosed(e);
        }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            Result = UI_Result.GUI_PERMISSION_GRANTED;
            Close();
        }

        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            Result = UI_Result.GUI_PERMISSION_DENIED;
            Close();
        }
    }
}
