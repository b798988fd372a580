/*
 * Shows a refresh window that fetches tasks from the core and reloads packages while a storyboard
 * animation plays. OnInitialized starts the animation and a 200 ms timer; its first tick clears
 * the shared CategoryCollection and previous results, then runs PackageThread on a
 * BackgroundWorker. On success the window closes with DialogResult true, and RefreshedItems holds
 * the packages. On failure an error panel appears and stays until the button sets DialogResult to
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading;
using System.ComponentModel;
using CyviVia.ClientRollingLog;
using System.Windows.Threading;
using PolicyData;
using System.Windows.Media.Animation;
using CymeVia.Resources;

namespace CymeVia
{
    public partial class RefreshDialog : Window
    {
        private DispatcherTimer _myTimer;

        private int NumberOfWorkerThreads 
        { 
            get 
            {
                return 3;
            } 
        }

        /// <summary>
        /// Filled on the worker thread by the PackagesOneLoad callback, and complete once
        /// Worker_RunWorkCompleted sees success.
        /// </summary>
        internal List<Package> RefreshedItems { get; private set; }
        private string ErrorMessage { get; set; }

        public RefreshDialog()
        {
            InitializeComponent();

            RefreshedItems = new List<Package>(); 
        }


        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            
            Storyboard storyboard = this.FindResource("RefreshStoryBoard") as Storyboard;

            storyboard.Begin(this);

            _myTimer = new DispatcherTimer();
            _myTimer.Tick += new EventHandler(StartRefreshHandler);
            // The first tick comes after 200 ms; StartRefreshHandler stops and drops the timer, so
            // the refresh starts only once.
            _myTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            _myTimer.Start();
        }

        private void PackageThread(DoWorkEventArgs e)
        {
            PackageManager pm = new PackageManager();

            // download policies from core
            PolicyAPI api = new PolicyAPI();
            if (!api.RefreshTasksFromCore())
            {
                // Setting Cancel and ErrorMessage makes the completed handler see Cancelled and
                // show this message.
                e.Cancel = true;
                ErrorMessage = UIStrings.FailedLoadPackages;
                return;
            }
            // Waits a fixed 10 seconds after the core refresh before reading policies; only the
            // worker thread is blocked.
            Thread.Sleep(10000);

            // load 'em up, boys
            if (!pm.PackagesOneLoad(p => { RefreshedItems.Add(p); }))
            {
                e.Cancel = true;
                ErrorMessage = UIStrings.FailedLoadPackages;
                return;
            }

            // Sorted once, after every category from the load has been added.
            CategoryCollection.Sort();

            RollingLog.Log(string.Format("RefreshDialog.PackageThread: Loaded [{0}] policies", RefreshedItems.Count));
        }


        private BackgroundWorker _policyWorker = new BackgroundWorker();
        

        private void LoadPackages_DoWork(object sender, DoWorkEventArgs e)
        {
            PackageThread(e);
        }

        private void OnWaitForFinish()
        {
            // go ahead and close out refresh dialog, unless the user closed it already
            lock (this)
            {
                if (!IsVisible)
                    return;
                DialogResult = true;
                Close();
            }
        }

        private void Worker_RunWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // BackgroundWorker raises this on the UI thread, so the controls can be touched
            // directly. A failure thrown by the work shows as one that set Cancel.
            if (e.Cancelled || e.Error != null)
            {
                ErrorPanel.Visibility = Visibility.Visible;
                // A thrown exception shows the generic FailedLoadPackages text, while a cancel
                // shows the ErrorMessage set by PackageThread.
                ErrorTextBox.Text = e.Error != null ? UIStrings.FailedLoadPackages : ErrorMessage;
                return;
            }

            // close out
            OnWaitForFinish();
        }

        private void StartRefreshHandler(object sender, EventArgs e)
        {
            // only handle once per instance  
            _myTimer.Stop();
            _myTimer = null;

            ErrorMessage = string.Empty;
            // Cleared before the worker starts, because the loader only appends categories and
            // would otherwise keep those from an earlier refresh.
            CategoryCollection.Clear();
            RefreshedItems.Clear();

            // Handlers are attached here only once, because this handler runs once per window.
            _policyWorker.DoWork += new DoWorkEventHandler(LoadPackages_DoWork);
            _policyWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkCompleted);
            _policyWorker.RunWorkerAsync();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that the refresh was abandoned or failed.
            DialogResult = false;

            Close();        
        }
    }
}
