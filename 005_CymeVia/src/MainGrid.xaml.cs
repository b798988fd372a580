/*
 * Hosts the launcher's main grid. It loads policy packages into a shared item list, filters them
 * by view type, category and search text through LaunchpadList, and launches the selection in one
 * of three ways: documents and links run directly, installable packages go to a DeployManager, and
 * other apps run through PolicyAPI and are polled on a timer until they finish. Settings kept
 * under one HKCU key give the starting view and are written back when the application exits. The
 * constructor has a fixed order: option parsing, then the saved view name, XAML loading, the
 * static instance, a one-time registry upgrade and view setup.
 */
using CyviVia.ClientRollingLog;
using CyviVia.ManagementSuite.Data;
using Microsoft.Win32;
using PolicyData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CymeVia
{
    public partial class MainGrid : Grid
    {
        #region Private Members

        /// <summary>
        /// HKCU subkey that holds every setting this class reads or writes. It is opened relative
        /// to Registry.CurrentUser, so each Windows user has separate values.
        /// </summary>
        private const string _portalRegKey = @"Software\CyviVia\PortalManager";
        /// <summary>
        /// Value name for the saved layout button name, such as "DetailsView". App_Exit writes it
        /// and PreservedViewName reads it.
        /// </summary>
        private const string _viewRegName = "LaunchpadView";
        /// <summary>
        /// Fallback value name that PreservedViewName reads when LaunchpadView cannot be read.
        /// </summary>
        private const string _defViewRegName = "DefaultLaunchpadView";
        /// <summary>
        /// Created lazily by LaunchPackageInstallation and reused for later installs until
        /// OnInstallFinish clears it. While it is non-null, ShowDeployView shows the animated
        /// downloads icon instead of the static one.
        /// </summary>
        private DeployManager _deployManager;
        /// <summary>
        /// Written by EnableViewApp and read by SetInstalledUninstalledCheck, so a later link or
        /// doc toggle can turn the app view back on.
        /// </summary>
        private bool _bAppViewTurnedOn = false;
        /// <summary>
        /// Tracks whether the downloads panel is open. Every path that hides or shows the panel
        /// through ShowDeployView also updates this flag, so they stay in step.
        /// </summary>
        private bool _bDeployInView = false;
        private const string _selectedView = "SelectedView";
        /// <summary>
        /// Current category view. It selects the LaunchpadList flags in UpdateViews and is saved as
        /// a DWORD on exit.
        /// </summary>
        private ViewType _viewType;
        /// <summary>
        /// Exists only while launched apps are awaiting a final status. The tick handler sets it
        /// back to null once nothing is left to poll, so LaunchOtherApps builds a fresh one next
        /// time.
        /// </summary>
        private DispatcherTimer _updateTimer = null;
        private const string _upgradedKey = "Upgraded";
        /// <summary>
        /// Backing list for loaded packages. Reload and UpdateViews(List) clear it before filling
        /// it again, so it never holds two loads at once.
        /// </summary>
        private ItemCollection _items = new ItemCollection();
        /// <summary>
        /// Full path of the background image, or empty when the option is absent; SetupBackground
        /// skips empty values.
        /// </summary>
        private string m_strBackground = string.Empty;
        /// <summary>
        /// Starts true, so the search panel is shown unless the options explicitly give a false
        /// value.
        /// </summary>
        private bool m_bAutoOpenSearch = true;
        /// <summary>
        /// Raw DefaultViewType option text, mapped to a ViewType by GetDefaultView.
        /// </summary>
        private string m_strDefaultViewType = string.Empty;
        /// <summary>
        /// Local favourites store. OnLoad loads it before InsertViewItems asks it which packages
        /// are favourites.
        /// </summary>
        internal IFavoritesStore favorites = FavoritesFactory.Instance().GetNew(FavoritesFactory.FavoritesType.Local);
        private static MainGrid mainGridInstance;
        /// <summary>
        /// Apps started by LaunchOtherApps whose policy status is still WORKING. The poller removes
        /// each one once its status file reports anything else.
        /// </summary>
        private List<Package> currentSelectedAppPackages = new List<Package>();

        /// <summary>
        /// The numeric values are stored in the registry and also used directly as indexes into
        /// listBoxSelection. The declaration order therefore has to match the order of the items in
        /// that list box.
        /// </summary>
        private enum ViewType
        {
            All = 0,
            Favorites = 1,
            Applications = 2,
            Documents = 3,
            Links = 4,
            Featured = 5,
            Available = 6,
            /// <summary>
            /// Returned by GetSavedViewType when reading fails. UpdateViews has no case for it, so
            /// the LaunchpadList flags are left unchanged.
            /// </summary>
            Unknown = 7
        }

        #endregion

        #region Public Accessors

        /// <summary>
        /// Package currently shown in the details flyout. ShowDetailsView sets it and
        /// detailsLaunchButton_Click launches it.
        /// </summary>
        public Package DetailsPackage { get; set; }

        /// <summary>
        /// Set in Initialize to the most recently constructed grid, which lets static helpers such
        /// as ToggleSelection reach the list view.
        /// </summary>
        internal static MainGrid MainGridInstance
        {
            get { return mainGridInstance; }
            private set { mainGridInstance = value; }
        }

        /// <summary>
        /// Flips the package's membership in the list view selection. It depends on
        /// MainGridInstance, so it can only be called after a MainGrid has been constructed.
        /// </summary>
        public static void ToggleSelection(Package pkg)
        {
            if (MainGridInstance.LaunchpadListView.SelectedItems.Contains(pkg))
            {
                MainGridInstance.LaunchpadListView.SelectedItems.Remove(pkg);
                return;
            }

            MainGridInstance.LaunchpadListView.SelectedItems.Add(pkg);
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public MainGrid()
        {
            this.Loaded += new RoutedEventHandler(this.MainGrid_Loaded);

            // Initialize must run after the Loaded subscription above and, in the other
            // constructor, after SetupOptions.
            Initialize();
        }

        /// <summary>
        /// Constructor that takes options as param
        /// </summary>
        /// <param name="options">json string of setup options</param>
        public MainGrid(string options)
        {
            this.Loaded += new RoutedEventHandler(this.MainGrid_Loaded);

            // Must come before Initialize, because InitView reads the background path, the search
            // flag and the default view type that this call fills in.
            SetupOptions(options);

            Initialize();

            System.GC.Collect();
        }

        private void MainGrid_Loaded(object sender, RoutedEventArgs e)
        {
            System.GC.Collect();
        }

        private void SetupOptions(string options)
        {
            // A null or empty string leaves all three option fields at their initial values.
            if (String.IsNullOrEmpty(options))
                return;

            //get the values from the setup options json string, if they don't exist, just set the defaults

            try
            {
                // Option keys are matched below with ContainsIgnoreCase rather than exact
                // equality, so the first entry whose key matches is the one used.
                Dictionary<string, string> dict = IxneVo.Extensions.FromJSON<Dictionary<string, string>>(options);

                // The background value is treated as relative to the running executable's folder.
                string processPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

                //get background image path, could be named different things
                string imagePath = dict.FirstOrDefault(o => o.Key.ContainsIgnoreCase("Background")).Value;
                // With the executable in C:\App and an image value of img\bg.png, m_strBackground
                // becomes C:\App\img\bg.png. A missing key gives a null value, which this check
                // skips.
                if (String.IsNullOrEmpty(imagePath) == false)
                    m_strBackground = processPath + "\\" + imagePath;

                //auto open search, left at its default when the key is not given
                string autoOpenSearch = dict.FirstOrDefault(o => o.Key.ContainsIgnoreCase("AutoOpenSearch")).Value;
                // Convert.ToBoolean accepts "true" or "false" in any case. A value such as "yes"
                // throws FormatException, which jumps to the catch, so DefaultViewType is then
                // never read and stays empty.
                if (String.IsNullOrEmpty(autoOpenSearch) == false)
                    m_bAutoOpenSearch = Convert.ToBoolean(autoOpenSearch);

                //default viewtype
                m_strDefaultViewType = dict.FirstOrDefault(o => o.Key.ContainsIgnoreCase("DefaultViewType")).Value;
            }
            catch (Exception e)
            {
                // A parse or conversion failure is only logged. Options already applied before the
                // failure keep their values.
                RollingLog.Log("SetupOptions: Got an exception trying to parse setup options, exception was: [" + e.Message + "]");
            }
        }

        private void Initialize()
        {
            // CurrentView is set before InitializeComponent because InitView passes it to
            // SelectViewType to pick the tile or details layout.
            CurrentView = PreservedViewName;
            InitializeComponent();
            // Assigned before InitView so static helpers called during view setup can already
            // reach this instance.
            MainGridInstance = this;
            // Runs before InitView, but InitView then overwrites _viewType with GetDefaultView's
            // result.
            UpgradeSavedItems();
            InitView();
            // The exit hook saves CurrentView and _viewType so the next launch can restore them.
            Application.Current.Exit += new ExitEventHandler(App_Exit);
        }

        #endregion

        #region Overrides

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Persists the current layout name and view type. CreateSubKey opens the key, or creates
        /// it if it does not exist, with write access.
        /// </summary>
        private void App_Exit(object sender, ExitEventArgs e)
        {
            RegistryKey pmKey = null;
            try
            {
                pmKey = Registry.CurrentUser.CreateSubKey(_portalRegKey);
                pmKey.SetValue(_viewRegName, CurrentView);
                // The enum is stored as its integer value, for example 2 for Applications.
                pmKey.SetValue(_selectedView, (int)this._viewType);
            }
            catch (Exception ex)
            {
                RollingLog.Log("App_Exit: Got an exception trying to save exit configuration, exception was: [{0}]", ex.Message);
            }
            finally
            {
                if (pmKey != null)
                {
                    pmKey.Close();
                    pmKey.Dispose();
                }
            }
        }

        //Find a particular type of visual control in a tree
        internal static T FindVisualChild<T>(DependencyObject depObj) where T : DependencyObject
        {
            // Depth-first search that checks each child before descending into it. It returns the
            // first T found in that pre-order walk, or null when there is none or depObj is null.
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }

                    // The recursion goes through the whole subtree of the current child before
                    // moving on to that child's next sibling.
                    T childItem = FindVisualChild<T>(child);
                    if (childItem != null)
                        return childItem;
                }
            }
            return null;
        }


        internal void RefreshViewDataBinding()
        {
            LaunchpadList.Refresh();
        }

        /// <summary>
        /// Shows the bright launch image and label when something is selected and the dark pair
        /// otherwise, so exactly one of each pair is visible. The event args are not read.
        /// </summary>
        internal void EnableLaunch(SelectionChangedEventArgs e)
        {
            if (LaunchpadListView.HasItemSelected())
            {
                LaunchImage.Visibility = Visibility.Visible;
                DarkLaunchImage.Visibility = Visibility.Hidden;
                LaunchLabel.Visibility = Visibility.Visible;
                DarkLaunchLabel.Visibility = Visibility.Hidden;
            }
            else
            {
                LaunchImage.Visibility = Visibility.Hidden;
                DarkLaunchImage.Visibility = Visibility.Visible;
                LaunchLabel.Visibility = Visibility.Hidden;
                DarkLaunchLabel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Rebuilds the package list from scratch. Clearing first keeps OnLoad from appending
        /// duplicates, and both lists are refreshed afterwards so the UI reflects the new data.
        /// </summary>
        private void Reload()
        {
            _items.Clear();
            OnLoad();
            LaunchpadList.Refresh();
            CategoryList.Refresh();
        }

        /// <summary>
        /// Called when an install batch finishes. Dropping the manager makes the next
        /// LaunchPackageInstallation create a new one. It also makes ShowDeployView(false) show the
        /// static downloads icon rather than the animation.
        /// </summary>
        internal void OnInstallFinish()
        {
            _bDeployInView = false;
            Reload();
            if (_deployManager != null)
                _deployManager.Clear();
            // Cleared after Clear so that no later code reuses a manager whose batch has ended.
            _deployManager = null;
            ShowDeployView(false);
        }

        /// <summary>
        /// Replaces the first setter of each named style with a new margin. This assumes Setters[0]
        /// in each of those styles is the one to override.
        /// </summary>
        private void FixForWindows8()
        {
            (this.Resources["DetailedItemContainerStyle"] as Style).Setters[0] = new Setter(Grid.MarginProperty, new Thickness(0, 6, 0, 0));
            (this.Resources["ItemViewBorderStyle"] as Style).Setters[0] = new Setter(Grid.MarginProperty, new Thickness(0, 3, 0, 3));
            (this.Resources["DeployBorderStyle"] as Style).Setters[0] = new Setter(Grid.MarginProperty, new Thickness(4, 3, 0, 7));
        }

        private void FixForWindowsXP()
        {
            (this.Resources["DetailedItemContainerStyle"] as Style).Setters[0] = new Setter(Grid.MarginProperty, new Thickness(3, 5, 0, 5));
            (this.Resources["LaunchpadDetailView"] as GridView).ColumnHeaderContainerStyle.Setters[0] = new Setter(Grid.MarginProperty, new Thickness(0, 4, 0, 5));
            (this.Resources["DeployBorderStyle"] as Style).Setters[0] = new Setter(Grid.MarginProperty, new Thickness(7, 7, 0, 12));
        }

        /// <summary>
        /// Version 6.2 is treated as Windows 8 and 5.1 as Windows XP. Any other version keeps the
        /// XAML margins unchanged.
        /// </summary>
        private void PlatformAdjustment()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Version.Major == 6 && os.Version.Minor == 2) //Windows 8
            {
                FixForWindows8();
                return;
            }
            if (os.Version.Major == 5 && os.Version.Minor == 1) //Windows XP
            {
                FixForWindowsXP();
            }
        }

        /// <summary>
        /// Reads the legacy Apps, Docs and Links flags. Any failure, including only one value
        /// missing, sets all three to true and returns false.
        /// </summary>
        private bool GetTypeFromCfg(ref bool bApps, ref bool bDocs, ref bool bLinks)
        {
            RegistryKey pmKey = null;
            try
            {
                pmKey = Registry.CurrentUser.CreateSubKey(_portalRegKey);
                // An absent value makes GetValue return null, so ToString throws and control moves
                // to the catch that supplies the defaults.
                string strValue = pmKey.GetValue("Apps").ToString();
                bApps = Convert.ToBoolean(strValue);

                strValue = pmKey.GetValue("Docs").ToString();
                bDocs = Convert.ToBoolean(strValue);

                strValue = pmKey.GetValue("Links").ToString();
                bLinks = Convert.ToBoolean(strValue);
                return true;
            }
            catch (Exception)
            {
                // The defaults are applied even if some flags had already been read, so a partial
                // read never leaves a mixed state.
                bApps = true;
                bDocs = true;
                bLinks = true;
                RollingLog.Log("GetTypeFromCfg: config does not contain types, view all");
                return false;
            }
            finally
            {
                if (pmKey != null)
                    pmKey.Close();
            }
        }


        /// <summary>
        /// Returns the stored view type, or All (0) when the value is absent. It returns Unknown if
        /// the key cannot be opened or the value cannot be converted.
        /// </summary>
        private ViewType GetSavedViewType()
        {
            RegistryKey pmKey = null;
            try
            {
                pmKey = Registry.CurrentUser.OpenSubKey(_portalRegKey);
                // The default of 0 passed to GetValue maps to ViewType.All when no value has been
                // saved.
                return (ViewType)Convert.ToInt32(pmKey.GetValue(_selectedView, 0));
            }
            catch (Exception e)
            {
                RollingLog.Log("GetSavedViewType: Got an exception trying to get the saved view type, exception was: [{0}]", e.Message);
                return ViewType.Unknown;
            }
            finally
            {
                if (pmKey != null)
                {
                    pmKey.Close();
                    pmKey.Dispose();
                }
            }
        }

        /// <summary>
        /// One-time migration from the legacy Apps/Docs/Links flags to a single SelectedView value.
        /// Once the Upgraded marker is set, later runs return straight away.
        /// </summary>
        private void UpgradeSavedItems()
        {
            RegistryKey portalKey = null;
            try
            {
                // See if we been upgraded
                portalKey = Registry.CurrentUser.OpenSubKey(_portalRegKey, true);
                // OpenSubKey returns null if the key does not exist yet. The call on null then
                // throws, and the catch logs it, so no upgrade happens on a first run that has no
                // key.
                if (Convert.ToInt32(portalKey.GetValue(_upgradedKey, 0)) > 0)
                    return;

                RollingLog.Log("UpgradeSavedItems: Need to upgrade portal manager saved items...");
                bool bApps = false;
                bool bDocs = false;
                bool bLinks = false;
                // The return value is ignored because the catch in GetTypeFromCfg has already set
                // usable defaults.
                GetTypeFromCfg(ref bApps, ref bDocs, ref bLinks);
                // All three true, or all false, gives All. Otherwise the first true flag in the
                // order Apps, Docs, Links wins. For example, Apps=false, Docs=true, Links=true
                // gives Documents.
                if (bApps && bDocs && bLinks)
                    _viewType = ViewType.All;
                else if (bApps)
                    _viewType = ViewType.Applications;
                else if (bDocs)
                    _viewType = ViewType.Documents;
                else if (bLinks)
                    _viewType = ViewType.Links;
                else
                    _viewType = ViewType.All;

                // The marker is written before the view type. Both values are written through the
                // key opened with write access.
                portalKey.SetValue(_upgradedKey, 1, RegistryValueKind.DWord);
                portalKey.SetValue(_selectedView, Convert.ToInt32(_viewType), RegistryValueKind.DWord);
                RollingLog.Log("UpgradeSavedItems: Upgrade of portal manager saved items completed");
            }
            catch (Exception e)
            {
                RollingLog.Log("UpgradeSavedItems: Got an exception trying to upgrade portal manager saved items, exception was: [{0}]", e.Message);
            }
            finally
            {
                if (portalKey != null)
                {
                    portalKey.Close();
                    portalKey.Dispose();
                }
            }
        }

        /// <summary>
        /// Use the background path option, to set the background image for the grid
        /// </summary>
        private void SetupBackground()
        {
            // Builds an ImageBrush from the option path and applies it to ClientAreaGrid. An empty
            // path or a missing file leaves the XAML background in place.
            if (String.IsNullOrEmpty(m_strBackground))
                return;

            try
            {
                // Checking that the file exists first avoids an image-load exception for a stale
                // option.
                if (File.Exists(m_strBackground) == false)
                    return;

                var brush = new ImageBrush();
                var image = new System.Windows.Controls.Image();

                // The Uri constructor needs an absolute path, which SetupOptions builds from the
                // executable's folder.
                image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(m_strBackground));
                brush.ImageSource = image.Source;

                this.ClientAreaGrid.Background = brush;
            }
            catch (Exception e)
            {
                RollingLog.Log("SetupBackground: Got an exception trying to setup the background for the application, exception was: [{0}]", e.Message);
            }
        }

        /// <summary>
        /// Maps the DefaultViewType option text to a ViewType. An empty value or unrecognised text
        /// gives All, and the text never produces Unknown.
        /// </summary>
        private ViewType GetDefaultView()
        {
            if (String.IsNullOrEmpty(m_strDefaultViewType))
                return ViewType.All;

            // The comparison ignores case, so "Featured" becomes "featured" and returns
            // ViewType.Featured (5).
            switch (m_strDefaultViewType.ToLower())
            {
                case "all":
                    return ViewType.All;
                case "favorites":
                    return ViewType.Favorites;
                case "applications":
                    return ViewType.Applications;
                case "documents":
                    return ViewType.Documents;
                case "links":
                    return ViewType.Links;
                case "featured":
                    return ViewType.Featured;
                case "available":
                    return ViewType.Available;
                default:
                    return ViewType.All;
            }
        }

        /// <summary>
        /// Wires the data sources and the starting UI state. It must run after InitializeComponent,
        /// because every control it touches is created there.
        /// </summary>
        private void InitView()
        {
            // The views show the shared package and download lists; Refresh needs both set.
            this.LaunchpadListView.ItemsSource = new LaunchpadList().GetLaunchpadList();
            this.InstallAppListView.ItemsSource = new DeployList().GetDeployList();

            // Applies the layout, tile or details, that was chosen from the registry in
            // Initialize.
            SelectViewType(this.CurrentView);

            //support showing other default window types, based on options (desktop may want to only show optionals)

            _viewType = GetDefaultView();

            // The enum value becomes a list box index. For example, Featured (5) selects the sixth
            // item, which is why the enum order must match the list.
            listBoxSelection.SelectedIndex = (int)this._viewType;
            UpdateViews();
            // Category binding comes after UpdateViews. Its Refresh only concerns the
            // LaunchpadList flags, not categories.
            this.listBoxSelection_Categories.ItemsSource = new CategoryList().GetCategoryList();
            // Style margins are adjusted after the list views are bound and before the first
            // render.
            PlatformAdjustment();

            //if autoOpenSearch is false, let the user open it

            ControlPanel.Visibility = m_bAutoOpenSearch == true ? Visibility.Visible : Visibility.Collapsed;

            // The background is applied last, so an image failure, which is only logged, cannot
            // stop the rest of the setup.
            SetupBackground();
        }

        /// <summary>
        /// Looks up the named view resource and applies it. The as-cast gives null for a resource
        /// that is not a ViewBase, in which case the list view keeps its current view.
        /// </summary>
        private void SetLaunchpadListView(string viewName)
        {
            ViewBase lpView = this.LaunchpadListView.FindResource(viewName) as ViewBase;
            if (lpView != null)
            {
                this.LaunchpadListView.View = lpView;
                // The details layout gets column setup, a horizontal scrollbar, a white
                // background, a fixed font and margins. Every other name takes the tile branch.
                if (viewName == "LaunchpadDetailView")
                {
                    this.LaunchpadListView.BuildDetailViewColumns(lpView);
                    this.LaunchpadListView.EnableHorizonalScrollbar(true);
                    this.LaunchpadListView.Background = Brushes.White;
                    this.LaunchpadListView.FontFamily = new FontFamily("Calibri");
                    this.LaunchpadListView.FontSize = 16;
                    this.LaunchpadListView.Margin = new Thickness(20, 20, 20, 0);
                }
                else
                {
                    // The tile layout drops any item container style and makes the background
                    // transparent, so the grid's background shows through.
                    this.LaunchpadListView.ItemContainerStyle = null;
                    this.LaunchpadListView.EnableHorizonalScrollbar(false);
                    this.LaunchpadListView.Background = Brushes.Transparent;
                    this.LaunchpadListView.Margin = new Thickness(0);
                }
            }
        }

        /// <summary>
        /// Sets the named toggle button's check state. A missing button is ignored, and so is a
        /// button whose IsChecked is null (indeterminate).
        /// </summary>
        private void CheckToggleButton(string btnName, bool bCheck)
        {
            ToggleButton tb = (ToggleButton)this.FindName(btnName);
            if (tb != null)
            {
                // IsChecked.HasValue is false only when the button is indeterminate, so such a
                // button is left untouched.
                if (tb.IsChecked.HasValue == true)
                    tb.IsChecked = bCheck;
            }
        }

        /// <summary>
        /// "DetailsView" selects the details layout and any other string selects tiles. CurrentView
        /// still stores the string exactly as given, and that is the value App_Exit saves.
        /// </summary>
        private void SelectViewType(string viewBtnName)
        {
            if (viewBtnName == "DetailsView")
            {
                CheckToggleButton("TileView", false);
                CheckToggleButton("DetailsView", true);
                SetLaunchpadListView("LaunchpadDetailView");
            }
            else // the "TileView" button was clicked, or program is showing the tile view for the first time
            {
                CheckToggleButton("DetailsView", false);
                CheckToggleButton("TileView", true);
                SetLaunchpadListView("LaunchpadTileView");
            }
            // Stored before the toolbar handler is updated, so CurrentView and the toolbar image
            // agree.
            CurrentView = viewBtnName;

            // The toolbar image is driven by the button name. A missing resource is skipped.
            ToolbarViewImageHandler viewHandler = (ToolbarViewImageHandler)this.Resources[@"ToolbarViewImageHandler"];
            if (viewHandler != null)
                viewHandler.ToolbarViewImage = viewBtnName;


        }

        private void EnableChecks(bool bEnable)
        {
        }


        private void SetInstalledUninstalledCheck()
        {
            if (_bAppViewTurnedOn)
            {
                EnableChecks(true);
                LaunchpadList.EnableAppView = true;
            }
            else
            {
                EnableChecks(false);
            }
        }

        /// <summary>
        /// A null value, from an indeterminate check button, is treated as false. The result is
        /// stored in _bAppViewTurnedOn so later link or doc toggles can keep the app view on.
        /// </summary>
        private void EnableViewApp(bool? bEnableFromCheckButton)
        {
            bool bEnable = false;
            if (bEnableFromCheckButton.HasValue)
                bEnable = (bool)bEnableFromCheckButton;
            _bAppViewTurnedOn = bEnable;
            if (bEnable)
                EnableChecks(true);
            else
                EnableChecks(false);
            LaunchpadList.EnableAppView = bEnable;
        }

        /// <summary>
        /// Turns the app view back on if it was enabled earlier, then sets the link view flag from
        /// the button. Null counts as false.
        /// </summary>
        private void EnableViewLink(bool? bEnableFromCheckButton)
        {
            bool bEnable = false;
            if (bEnableFromCheckButton.HasValue)
                bEnable = (bool)bEnableFromCheckButton;
            this.SetInstalledUninstalledCheck();
            LaunchpadList.EnableLinkView = bEnable;
        }

        private void EnableViewDoc(bool? bEnableFromCheckButton)
        {
            bool bEnable = false;
            if (bEnableFromCheckButton.HasValue)
                bEnable = (bool)bEnableFromCheckButton;
            this.SetInstalledUninstalledCheck();
            LaunchpadList.EnableDocView = bEnable;
        }

        /// <summary>
        /// Loads every package through PackageManager's callback and merges in favourite flags. The
        /// category collection is cleared before the load and sorted after it.
        /// </summary>
        private void OnLoad()
        {
            List<Package> packages = new List<Package>();

            CategoryCollection.Clear();

            PackageManager pkgManager = new PackageManager();
                // Each package delivered by the callback is collected into a local list, and the
                // whole list is inserted afterwards.
                pkgManager.PackagesOneLoad( (Package p) => 
            {
                packages.Add(p);                
            });

            // Favourites must be loaded before InsertViewItems, because that method asks the store
            // about each package.
            favorites.LoadFavorites();

            InsertViewItems(packages);
            CategoryCollection.Sort();

            RollingLog.Log(String.Format("MainGrid.OnLoad: Loaded [{0}] policies", packages.Count));
        }

        /// <summary>
        /// Replaces the items with a list supplied from outside, such as the refresh dialog's
        /// result. Favourite flags are applied from the favourites already loaded, without reading
        /// the store again.
        /// </summary>
        private void UpdateViews(List<Package> packages)
        {
            _items.Clear();
            InsertViewItems(packages);
            LaunchpadList.Refresh();
            CategoryList.Refresh();
        }

        /// <summary>
        /// Appends packages to _items and sets IsFavorite for those the store knows about. A null
        /// list is ignored.
        /// </summary>
        private void InsertViewItems(List<Package> packages)
        {
            if (packages == null) return;

            packages.ForEach(delegate(Package pkg)
            {
                // This only ever sets the flag to true. A package that is not a favourite keeps
                // whatever IsFavorite value it already had.
                if (favorites.HasBeenFavorited(pkg))
                    pkg.IsFavorite = true;

                _items.Add(pkg);
            });
        }

        /// <summary>
        /// While IsInitialized is still false, the packages are loaded and the app, link and doc
        /// views are enabled before base initialisation. A second BeginInit call after
        /// initialisation does not reload.
        /// </summary>
        public override void BeginInit()
        {
            if (this.IsInitialized == false)
            {
                OnLoad();
                LaunchpadList.EnableAppView = true;
                LaunchpadList.EnableLinkView = true;
                LaunchpadList.EnableDocView = true;
            }
            base.BeginInit();
        }

        /// <summary>
        /// Stores the search text in LaunchpadList and refreshes it. An empty string is passed on
        /// unchanged.
        /// </summary>
        private void DoSearch(string txt)
        {
            LaunchpadList.SearchText = txt;
            LaunchpadList.Refresh();
        }

        /// <summary>
        /// The search runs only on Enter, and only when the sender is a SearchTextBox.
        /// </summary>
        private void SearchBox_KeyDown(Object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (sender is SearchTextBox)
                    DoSearch((sender as SearchTextBox).Text);
            }
        }

        private void SetFocusToView()
        {
            this.LaunchpadListView.Focus();
        }

        /// <summary>
        /// Switches the layout, moves focus to the list and closes the downloads panel if it is
        /// open. It is used by ViewType_MouseLeftButtonUp.
        /// </summary>
        private void ViewButton_Click(string viewName)
        {
            SelectViewType(viewName);
            this.LaunchpadListView.Focus();

            if (_bDeployInView == true)
            {
                ShowDeployView(false);
                _bDeployInView = false;
            }
        }

        /// <summary>
        /// Shows the refresh dialog modally over a dimmed UI. The event args are never read, so
        /// LaunchpadGrid_KeyUp can pass null.
        /// </summary>
        private void Refresh_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            RefreshDialog dlg = new RefreshDialog();


            // The current brushes are saved here and put back after the dialog closes. Opacities
            // are reset to 1 rather than to their saved values.
            Brush lp = LaunchpadGrid.Background;
            Brush save = this.LaunchpadListView.Background;
            Brush control = ControlPanel.Background;

            this._bDeployInView = false;
            this.ShowDeployView(false);

            LaunchpadGrid.Background = new SolidColorBrush(Colors.Black);
            LaunchpadGrid.Opacity = .4;

            this.LaunchpadListView.Background = new SolidColorBrush(Colors.Black);
            this.LaunchpadListView.Opacity = .25;

            ControlPanel.Background = new SolidColorBrush(Colors.Black);
            ControlPanel.Opacity = .25;

            // The first application window becomes the owner, so the dialog stays over it while it
            // is modal.
            dlg.Owner = Application.Current.Windows[0];
            bool? dlgResult = dlg.ShowDialog();
            // Only a true result applies the dialog's items. Cancel or close leaves the list as it
            // was, but the UI is restored in either case.
            if (dlgResult == true)    // if this returned true...
                UpdateViews(dlg.RefreshedItems);                // update item list

            LaunchpadGrid.Background = lp;
            LaunchpadGrid.Opacity = 1;

            this.LaunchpadListView.Background = save;
            this.LaunchpadListView.Opacity = 1;

            ControlPanel.Background = control;
            ControlPanel.Opacity = 1;

            GC.Collect();
        }

        /// <summary>
        /// Shows or hides the downloads panel. When hidden, the icon depends on _deployManager: a
        /// static icon with no batch, the animation while a batch exists.
        /// </summary>
        private void ShowDeployView(bool bShow)
        {
            if (bShow)
            {
                DownloadsCanvas.Background = new SolidColorBrush(Color.FromRgb(238, 238, 238));
                DownloadsImage.Visibility = Visibility.Hidden;
                DarkDownloadsImage.Visibility = Visibility.Visible;
                DownLoadView.Visibility = Visibility.Visible;
                DownloadsAnimation.Visibility = Visibility.Hidden;
            }
            else
            {
                DownloadsCanvas.Background = new SolidColorBrush(Color.FromRgb(106, 106, 106));
                DarkDownloadsImage.Visibility = Visibility.Hidden;
                DownLoadView.Visibility = Visibility.Hidden;
                // A non-null manager means an install batch exists, so the animated icon stands in
                // for the static one.
                if (_deployManager == null)
                {
                    DownloadsImage.Visibility = Visibility.Visible;
                    DownloadsAnimation.Visibility = Visibility.Hidden;
                }
                else
                {
                    DownloadsImage.Visibility = Visibility.Hidden;
                    DownloadsAnimation.Visibility = Visibility.Visible;
                }
            }
        }


        /// <summary>
        /// Given a package, it installs only that one; otherwise it takes the selected packages
        /// from the list view. Nothing happens when the list is empty.
        /// </summary>
        private void LaunchPackageInstallation(Package p = null)
        {
            // Get the list of rows that we have to help run
            List<Package> pkgList;
            if (p != null)
            {
                pkgList = new List<Package>();
                pkgList.Add(p);
            }
            else
                pkgList = this.LaunchpadListView.GetSelectedPackages();

            if (pkgList.Count > 0)
            {
                // An existing manager is reused, so packages launched while a batch is running are
                // added to that batch.
                if (_deployManager == null)
                {
                    _deployManager = new DeployManager();
                }
                foreach (Package pkg in pkgList)
                {
                    _deployManager.AddInstallPackage(pkg);
                }
                this.ShowDeployView(true);
                _bDeployInView = true;
                // Start is called after the panel is shown, so the downloads view is already
                // visible when deployment begins.
                _deployManager.Start();
            }
        }


        /// <summary>
        /// Runs the policy of a single item unless its type is Package or Provisioning, which go
        /// through DeployManager instead. Failures are shown in a message box and logged.
        /// </summary>
        private void LaunchOneDocOrLink(Package pkg)
        {
            if (pkg != null)
            {
                // If it is not a package, launch it
                if (pkg.Type != Package.PackageType.Package && pkg.Type != Package.PackageType.Provisioning)
                {
                    try
                    {
                        PolicyAPI api = new PolicyAPI();
                        api.RunPolicy(pkg.PolicyPath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        RollingLog.Log("LaunchOneDocOrLink: exception - {0}", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the wait cursor while each document or link runs, then restores the previous
        /// cursor. LaunchOneDocOrLink catches its own exceptions, so the loop always reaches the
        /// restore.
        /// </summary>
        private void LaunchDocOrLink( Package p = null)
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            // Get the list of rows that we have to help run
            List<Package> pkgList;
            if (p != null)
            {
                pkgList = new List<Package>();
                pkgList.Add(p);
            }
            else
                pkgList = this.LaunchpadListView.GetSelectedNonPackageItems();
            foreach (Package pkg in pkgList)
            {
                this.LaunchOneDocOrLink(pkg);
            }
            Mouse.OverrideCursor = oldCursor;
        }


        //This is here to wait for the install to start / poll the install
        private void InstallStatusPoller_DoWork()
        {
            // Reads each pending app's status file. Any status other than WORKING updates the
            // package's Status and LastRun and removes it from the pending list.
            if (currentSelectedAppPackages == null)
                return;

            if (currentSelectedAppPackages.Count < 1)
                return;

            PolicyAPI api = new PolicyAPI();
            List<Package> removed = null;
            currentSelectedAppPackages.ForEach(
                delegate(Package p) {
                    PolicyStatusInfo PSInfo = api.PolicyStatusLoadFromFile(p.PolicyPath);
                    if (PSInfo != null)
                    {
                        // A null status leaves the package pending, so it is checked again on the
                        // next tick.
                        if(PSInfo.Status != (int)PolicyStatusInfo.InstStatus.WORKING) 
                        {
                            p.Status = (PolicyStatusInfo.InstStatus)PSInfo.Status;
                            // The status file's time value is converted with
                            // PackageManager.TimeTToDateTime before being stored on the package.
                            p.LastRun = PackageManager.TimeTToDateTime(PSInfo.LastRunTime);
                            if (removed == null)
                                removed = new List<Package>();
                            removed.Add(p);
                        }
                    }
                });

            // Finished packages are removed after ForEach ends, because List.ForEach does not
            // allow the list to change while it runs.
            if(removed != null)
            {
                removed.ForEach(delegate(Package p)
                {
                    currentSelectedAppPackages.Remove(p);
                });
            }
        }

        /// <summary>
        /// The timer is stopped while polling, so a slow status read cannot overlap the next tick.
        /// </summary>
        private void _updateTimer_Tick(object sender, EventArgs e)
        {
            // Stopping before the work means a new interval only starts after this poll completes.
            this._updateTimer.Stop();

            this.InstallStatusPoller_DoWork();

            if (currentSelectedAppPackages.Count == 0)
            {
                this.LaunchpadListView.UnselectAllPackages();
                this.RefreshViewDataBinding();
                // Once nothing is pending, the selection is cleared, bindings are refreshed and
                // the timer is dropped. LaunchOtherApps then creates a new one for the next
                // launch.
                this._updateTimer = null;
            }
            else
            {
                this._updateTimer.Start();
            }
        }

        /// <summary>
        /// Runs the apps chosen by GetSelectedApps, or the single given package, and queues each
        /// success for polling. It returns true when at least one run succeeded, so the caller
        /// refreshes bindings.
        /// </summary>
        private bool LaunchOtherApps(Package p = null)
        {
            bool bRefresh = false;
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            // Get the list of rows that we have to help run
            List<Package> pkgList;
            if (p != null)
            {
                pkgList = new List<Package>();
                pkgList.Add(p);
            }
            else
                pkgList = this.LaunchpadListView.GetSelectedApps();

            PolicyAPI api = new PolicyAPI();
            // Each package is queued for status polling once its policy runs, and marked Running at
            // once, so the list shows that state before the first poll. A failed run is shown and
            // logged, and the next package goes on.
            foreach (Package pkg in pkgList)
            {
                try
                {
                    api.RunPolicy(pkg.PolicyPath);
                    this.currentSelectedAppPackages.Add(pkg);
                    pkg.Status = PolicyStatusInfo.InstStatus.WORKING;
                    bRefresh = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    RollingLog.Log("LaunchOtherApps: exception - {0}", ex.Message);
                }
            }

            // The timer is only started when something is pending. An existing timer is restarted
            // rather than replaced.
            if(currentSelectedAppPackages.Count > 0)
            {
                if(_updateTimer == null)
                {
                    this._updateTimer = new DispatcherTimer();
                    this._updateTimer.Tick += new EventHandler(this._updateTimer_Tick);
                    // The interval is 2000 milliseconds, so status files are read every two
                    // seconds.
                    this._updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 2000);
                }

                this._updateTimer.Start();
            }

            Mouse.OverrideCursor = oldCursor;
            return bRefresh;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Passes the selection to all three launchers in turn. Each takes its own subset through
        /// its own list view getter or type check.
        /// </summary>
        private void LaunchButton_Click(Object sender, RoutedEventArgs e)
        {
            LaunchDocOrLink();
            LaunchPackageInstallation();
            bool bRefresh = LaunchOtherApps();
            e.Handled = true;

            // After a successful app launch the bindings are refreshed and the selection is kept,
            // because the poller clears it when the apps finish. Otherwise the selection is
            // cleared at once.
            if (bRefresh)
                this.RefreshViewDataBinding();
            else
                this.LaunchpadListView.UnselectAllPackages();

            //Need this to fix dependencies
            foreach (Package pkg in this.LaunchpadListView.ItemContainerGenerator.Items.Cast<Package>())
            {
                pkg.MouseIsOver = false;
            }            
        }

        /// <summary>
        /// Hit-tests the double-click point and launches according to the hit item's type. Clicks
        /// that miss every item only clear the selection.
        /// </summary>
        private void LaunchpadListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            LaunchpadListView lv = sender as LaunchpadListView;
            Point pt = e.GetPosition(lv);
            Package p = lv.HitTestForExecute(pt);

            // If we hit an item, then launch it
            if (p != null)
            {
                // For a Package or Provisioning item this installs the whole current selection, not
                // only the item under the pointer. The last branch likewise runs LaunchOtherApps on
                // the selection.
                if (p.Type == Package.PackageType.Package || p.Type == Package.PackageType.Provisioning)
                {
                    this.LaunchPackageInstallation();
                }
                else if (p.Type == Package.PackageType.Link || p.Type == Package.PackageType.Doc)
                {
                    this.LaunchOneDocOrLink(p);
                }
                else
                {
                    this.LaunchOtherApps();
                    this.RefreshViewDataBinding();
                }
            }
            // The selection is cleared after every double-click. For apps this happens after
            // RefreshViewDataBinding has already run.
            this.LaunchpadListView.UnselectAllPackages();
            e.Handled = true;
        }

        /// <summary>
        /// Toggles the downloads panel and marks the event handled, so Grid_MouseLeftButtonUp does
        /// not close it again.
        /// </summary>
        private void DownloadLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_bDeployInView)
                _bDeployInView = false;
            else
                _bDeployInView = true;
            ShowDeployView(_bDeployInView);
            e.Handled = true;
        }

        /// <summary>
        /// A click that reaches the grid closes the downloads panel and the view type dropdown,
        /// both of which mark their own clicks as handled.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_bDeployInView == true)
            {
                ShowDeployView(false);
                _bDeployInView = false;
            }

            // If the ViewType dropdown is showing, turn it off (to the upstate)
            if (this.ViewTypeDropdown.Visibility == Visibility.Visible)
                this.ViewTypeDropdown.Visibility = Visibility.Hidden;

            //if the details flyout is showing, turn it off (to the upstate)
            if (e.OriginalSource is Grid)
            {
                // The details flyout closes only when the click came from a Grid element, so
                // clicks on its own controls keep it open.
                if (IsDetailsViewVisible == true)
                    CloseDetailsView_MouseLeftButtonUp(null, null);
            }
        }

        /// <summary>
        /// Cancel clicks are ignored while no install batch exists. Otherwise the clicked Button
        /// and the active manager are passed to the list view.
        /// </summary>
        private void InstallAppListView_Click(Object sender, RoutedEventArgs e)
        {
            if (this._deployManager != null)
            {
                DeployListView lv = sender as DeployListView;
                Button butt = e.OriginalSource as Button;
                lv.HandleCancelButtonClicked(butt, this._deployManager);
            }
        }

        /// <summary>
        /// F5 opens the same refresh dialog as the refresh button.
        /// </summary>
        private void LaunchpadGrid_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                this.Refresh_MouseLeftButtonUp(sender, null);
            }

            return;
        }

        /// <summary>
        /// Opens the downloads panel unconditionally, unlike DownloadLabel_MouseLeftButtonUp, which
        /// toggles it.
        /// </summary>
        private void DownloadView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _bDeployInView = true;
            ShowDeployView(true);
            e.Handled = true;
        }

        /// <summary>
        /// Opens the view type dropdown, closes any details flyout so the two never show together,
        /// and clears the dropdown image.
        /// </summary>
        private void ViewArrow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ViewTypeDropdown.Visibility = Visibility.Visible;

            if (IsDetailsViewVisible)
                CloseDetailsView_MouseLeftButtonUp(null, null);

            e.Handled = true;

            ToolbarViewImageHandler viewHandler = (ToolbarViewImageHandler)this.Resources[@"ToolbarViewImageHandler"];

            if (viewHandler != null)
                viewHandler.ViewTypeDropdownImage = string.Empty;
        }

        /// <summary>
        /// Applies the layout chosen in the dropdown, which the toolbar handler reports as a button
        /// name.
        /// </summary>
        private void ViewType_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //which radio button is selected
            ToolbarViewImageHandler viewHandler = (ToolbarViewImageHandler)this.Resources[@"ToolbarViewImageHandler"];

            if (viewHandler != null)
                this.ViewButton_Click(viewHandler.ViewTypeSelectedView);
        }

        // Do the actions that need to be taken when the sorting or grouping changes
        internal void ListHeaderClick(Object sender, RoutedEventArgs e)
        {
            if (sender is LaunchpadListView && e.OriginalSource is GridViewColumnHeader)
            {
                LaunchpadListView lv = sender as LaunchpadListView;
                GridViewColumnHeader hdr = e.OriginalSource as GridViewColumnHeader;
                // A header with no Column, such as the filler header after the last column, is
                // ignored.
                if (hdr.Column != null)
                {
                    lv.ColumHeaderClicked(hdr);
                }
            }
        }

        /// <summary>
        /// Sets the six LaunchpadList view flags from _viewType so that exactly one group, or apps,
        /// docs and links together for All, is enabled. It then refreshes, closes the downloads
        /// panel and focuses the list.
        /// </summary>
        private void UpdateViews()
        {
            switch (_viewType)
            {
                case ViewType.All:
                    LaunchpadList.EnableAppView = true;
                    LaunchpadList.EnableDocView = true;
                    LaunchpadList.EnableLinkView = true;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = false;
                    LaunchpadList.EnableOptionalView = false;
                    break;
                case ViewType.Applications:
                    LaunchpadList.EnableAppView = true;
                    LaunchpadList.EnableDocView = false;
                    LaunchpadList.EnableLinkView = false;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = false;
                    LaunchpadList.EnableOptionalView = false;
                    break;
                case ViewType.Documents:
                    LaunchpadList.EnableAppView = false;
                    LaunchpadList.EnableDocView = true;
                    LaunchpadList.EnableLinkView = false;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = false;
                    LaunchpadList.EnableOptionalView = false;
                    break;
                case ViewType.Links:
                    LaunchpadList.EnableAppView = false;
                    LaunchpadList.EnableDocView = false;
                    LaunchpadList.EnableLinkView = true;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = false;
                    LaunchpadList.EnableOptionalView = false;
                    break;
                case ViewType.Featured:
                    LaunchpadList.EnableAppView = false;
                    LaunchpadList.EnableDocView = false;
                    LaunchpadList.EnableLinkView = false;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = true;
                    LaunchpadList.EnableOptionalView = false;
                    break;
                case ViewType.Available:
                    LaunchpadList.EnableAppView = false;
                    LaunchpadList.EnableDocView = false;
                    LaunchpadList.EnableLinkView = false;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = false;
                    LaunchpadList.EnableOptionalView = true;
                    break;
                case ViewType.Favorites:
                    LaunchpadList.EnableAppView = false;
                    LaunchpadList.EnableDocView = false;
                    LaunchpadList.EnableLinkView = false;
                    LaunchpadList.EnableFavoritesView = true;
                    LaunchpadList.EnableRecommendedView = false;
                    LaunchpadList.EnableOptionalView = false;
                    break;
                // Unknown falls through here and leaves the flags as they were, but the refresh,
                // panel close and focus still happen.
                default:
                    break;
            }
            LaunchpadList.Refresh();
            // Switching views closes the downloads panel, the same as ViewButton_Click does.
            HandleDeployView();
            this.SetFocusToView();
        }

        /// <summary>
        /// Closes the downloads panel only if it is open, keeping _bDeployInView in step with it.
        /// </summary>
        private void HandleDeployView()
        {
            if (_bDeployInView == true)
            {
                this.ShowDeployView(false);
                _bDeployInView = false;
            }
        }

        /// <summary>
        /// The All item also clears category filters, the category selection and the search text.
        /// The other view items keep those filters.
        /// </summary>
        private void ListBoxItem_All_Selected(object sender, MouseButtonEventArgs e)
        {
            LaunchpadList.RemoveAllCategoryFilters();
            listBoxSelection_Categories.UnselectAll();
            LaunchpadList.ClearSearchCriteria();
            this.LaunchpadSearchTextBox.Text = String.Empty;
            this._viewType = ViewType.All;
            UpdateViews();
        }

        /// <summary>
        /// Each of these handlers only changes _viewType. Category filters and search text stay
        /// applied.
        /// </summary>
        private void ListBoxItem_Favorites_Selected(object sender, RoutedEventArgs e)
        {
            this._viewType = ViewType.Favorites;
            UpdateViews();
        }

        private void ListBoxItem_Applications_Selected(object sender, RoutedEventArgs e)
        {
            this._viewType = ViewType.Applications;
            UpdateViews();
        }

        private void ListBoxItem_Documents_Selected(object sender, RoutedEventArgs e)
        {
            this._viewType = ViewType.Documents;
            UpdateViews();
        }

        private void ListBoxItem_Links_Selected(object sender, RoutedEventArgs e)
        {
            this._viewType = ViewType.Links;
            UpdateViews();
        }

        private void ListBoxItem_Featured_Selected(object sender, RoutedEventArgs e)
        {
            this._viewType = ViewType.Featured;
            UpdateViews();
        }

        private void ListBoxItem_Available_Selected(object sender, RoutedEventArgs e)
        {
            this._viewType = ViewType.Available;
            UpdateViews();
        }

        /// <summary>
        /// Adds a filter for each newly selected category and removes one for each deselected
        /// category, then refreshes once for the whole change.
        /// </summary>
        private void listBoxSelection_Categories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.AddedItems.Cast<Category>().ForEach((item) =>
            {
                LaunchpadList.AddCategoryFilter(item.Name);
            });

            e.RemovedItems.Cast<Category>().ForEach((item) =>
            {
                LaunchpadList.RemoveCategoryFilter(item.Name);
            });

            LaunchpadList.Refresh();
        }

        /// <summary>
        /// Toggles the search panel with a fade, based on its current visibility.
        /// </summary>
        private void Search_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ControlPanel.Visibility == Visibility.Visible)
            {
                FadeOutControl(ControlPanel);
            }
            else
            {
                FadeInControl(ControlPanel);
            }
        }

        private void Close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FadeOutControl(ControlPanel);
        }

        /// <summary>
        /// Fades the flyout border and canvas, then hides the flyout, its scroller and the border
        /// directly. After this IsDetailsViewVisible is false.
        /// </summary>
        private void CloseDetailsView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FadeOutControl(flyoutBorder);
            FadeOutControl(canvasDetailsViewFlyout);

            DetailsViewFlyout.Visibility = Visibility.Hidden;
            DetailsViewFlyoutScroll.Visibility = Visibility.Hidden;
            flyoutBorder.Visibility = Visibility.Hidden;
        }

        #endregion Event Handlers

        #region Details View

        /// <summary>
        /// Fills the details flyout from the package and fades it in if it is not already open. A
        /// null package does nothing, and any exception is logged with the flyout left as it was.
        /// </summary>
        public void ShowDetailsView(Package p)
        {
            if (p == null)
                return;

            try
            {
                // convert from GDI format to presentation format
                Func<System.Drawing.Image, System.Windows.Media.Imaging.BitmapSource> GetImageFromGDI = delegate(System.Drawing.Image source)
                {
                    if (source == null)
                        return null;

                    return source.GetImageStream();
                };

                //helper method for declaring/collapsing header and text
                Action<Label, TextBlock, string> SetText = (Label header, TextBlock ctrl, string text) =>
                {
                    // An empty value collapses both the header and the text, so no label without
                    // content appears.
                    if (String.IsNullOrEmpty(text) == true)
                    {
                        header.Visibility = System.Windows.Visibility.Collapsed;
                        ctrl.Visibility = System.Windows.Visibility.Collapsed;

                        return;
                    }

                    ctrl.Text = text;

                    header.Visibility = System.Windows.Visibility.Visible;
                    ctrl.Visibility = System.Windows.Visibility.Visible;
                };

                this.DetailsPackage = p;

                // A null logo gives a null Source, which leaves the image empty.
                detailsLogo.Source = GetImageFromGDI(p.LogoImage);

                textBlockNameValue.Text = p.Name;

                SetText(labelDescription, textBlockDescriptionValue, p.Description);
                SetText(labelVendor, textBlockVendorValue, p.Vendor);
                SetText(labelEstimatedDownloadTime, textBlockEstimatedDownloadTimeValue, p.EstDownloadTime);
                SetText(labelEstimatedInstallTime, textBlockEstimatedInstallTimeValue, p.EstInstallTime);
                SetText(labelTags, textBlockTagsValue, p.Tags);

                textBlockRebootRequiredValue.Text = p.RebootRequired;
                // RebootRequired is shown as is and the size is formatted through ToSize. These
                // fields are never collapsed, unlike those passed to SetText.
                textBlockSizeValue.Text = p.TotalSize.ToSize();

                // These are array indexes inside the SAD, all these images come from one PNG in the SAD
                detailsViewImage0.Source = GetImageFromGDI(p.ScreenShotImage0);
                detailsViewImage1.Source = GetImageFromGDI(p.ScreenShotImage1);
                detailsViewImage2.Source = GetImageFromGDI(p.ScreenShotImage2);

                // Hide the Screenshots header if there are no screenshots
                if (null == detailsViewImage0.Source &&
                    null == detailsViewImage1.Source &&
                    null == detailsViewImage2.Source)
                {
                    // The Screenshots header is collapsed only when all three screenshots are
                    // null.
                    this.labelScreenshots.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    this.labelScreenshots.Visibility = System.Windows.Visibility.Visible;
                }

                this.detailsLaunchButton.Content = this.DetailsPackage.GetPackageActionText;

                // The fade runs only when the flyout is closed, so showing another package while
                // it is open does not restart the animation.
                if (this.IsDetailsViewVisible == false)
                {
                    FadeInControl(this.canvasDetailsViewFlyout);
                    FadeInControl(this.flyoutBorder);
                }

                // The panels are made visible in every case, including when no fade ran.
                this.DetailsViewFlyoutScroll.Visibility = Visibility.Visible;
                this.DetailsViewFlyout.Visibility = Visibility.Visible;
                this.flyoutBorder.Visibility = Visibility.Visible;

                //free spiking memory
                p.FreeScreenshotResources();
            }
            catch (Exception e)
            {
                RollingLog.Log("ShowDetailsView: Got an exception trying to show the details view, exception was: [{0}]", e.Message);
            }
        }

        private void detailsViewImage0_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ShowDetailsScreenShotViewer(0);
        }

        private void detailsViewImage1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ShowDetailsScreenShotViewer(1);
        }

        private void detailsViewImage2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ShowDetailsScreenShotViewer(2);
        }

        /// <summary>
        /// Opens a non-modal viewer with the logo, all three screenshots, the chosen index (0 to 2)
        /// and the name. Errors are logged.
        /// </summary>
        private void ShowDetailsScreenShotViewer(int iScreen)
        {
            try
            {
                DetailsImageViewer divDialog = new DetailsImageViewer(this.detailsLogo, this.detailsViewImage0, this.detailsViewImage1, this.detailsViewImage2, iScreen, this.textBlockNameValue.Text);
                divDialog.Show();
            }
            catch (Exception e)
            {
                RollingLog.Log("ShowDetailsScreenShotViewer: Got an exception trying to show the details viewer, exception was: [{0}]", e.Message);
            }
        }

        /// <summary>
        /// Launches DetailsPackage by its type, in the same way as a double-click, but with only
        /// that package. It can be called with null args, which is why e is checked.
        /// </summary>
        public void detailsLaunchButton_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                bool refresh = false;
                
                // The flyout closes before launching, even when no package is set.
                CloseDetailsView_MouseLeftButtonUp(null, null);

                if (this.DetailsPackage != null)
                {
                    if (this.DetailsPackage.Type == Package.PackageType.Link || this.DetailsPackage.Type == Package.PackageType.Doc)
                    {
                        LaunchDocOrLink(this.DetailsPackage);
                    }
                    else if (this.DetailsPackage.Type == Package.PackageType.Package || this.DetailsPackage.Type == Package.PackageType.Provisioning)
                    {
                        LaunchPackageInstallation(this.DetailsPackage);
                    }
                    else
                    {
                        refresh = LaunchOtherApps(this.DetailsPackage);
                    }
                }

                // The event is marked handled only when args were supplied.
                if (e != null)
                    e.Handled = true;

                if (refresh == true)
                    this.RefreshViewDataBinding();
                else
                    this.LaunchpadListView.UnselectAllPackages();

            }
            catch (Exception ex)
            {
                RollingLog.Log("detailsLaunchButton_Click: Got an exception trying to launch the package, exception was: [{0}], package was: [{1}], package type was: [{2}]", ex.Message, this.DetailsPackage.Name, this.DetailsPackage.Type);
            }
        }

        #endregion Details View

        #region Favorites

        /// <summary>
        /// Writes the package's current IsFavorite value to the store. A null package is ignored
        /// and store errors are logged.
        /// </summary>
        public void HandlePackageFavorites(Package p)
        {
            if (p == null)
                return;

            try
            {
                // The flag already holds the new state, so true adds the package to the store and
                // false removes it.
                if (p.IsFavorite == true)
                    this.favorites.AddFavorite(p);
                else
                    this.favorites.RemoveFavorite(p);

            }
            catch (Exception e)
            {
                RollingLog.Log("HandlePackageFavorites: Got an excpetion trying to update favorites, package was: [{0}], exception was: [{1}]", p.Name, e.Message);
            }
        }

        // The favourite check box of a row; its binding has already set IsFavorite.
        private void Favorite_Click(object sender, RoutedEventArgs e)
        {
            HandlePackageFavorites((sender as FrameworkElement).DataContext as Package);
        }

        // The details button of a row opens the flyout for that row's package.
        private void Details_Click(object sender, RoutedEventArgs e)
        {
            ShowDetailsView((sender as FrameworkElement).DataContext as Package);
            e.Handled = true;
        }

        #endregion Favorites

        #region Misc Methods

        /// <summary>
        /// Layout button name, "DetailsView" or another, restored at start and saved by App_Exit.
        /// </summary>
        internal string CurrentView { get; set; }

        /// <summary>
        /// Resolves the starting layout name in this order: the saved LaunchpadView value, then
        /// DefaultLaunchpadView, then "DetailsView".
        /// </summary>
        private string PreservedViewName
        {
            get
            {
                string viewName;
                try
                {
                    RegistryKey pmKey = Registry.CurrentUser.CreateSubKey(_portalRegKey);
                    object savedName = pmKey.GetValue(_viewRegName);
                    pmKey.Close();
                    // An absent value makes ToString throw, which sends control to the catch that
                    // tries the default name.
                    viewName = savedName.ToString();
                    if (viewName != null && viewName.Length > 0)
                    {
                        return viewName;
                    }
                    // An empty saved name returns "DetailsView" straight away without trying
                    // DefaultLaunchpadView.
                    return "DetailsView";
                }
                catch (Exception)
                {
                    RollingLog.Log("PreservedViewName: Do not have a saved view name, trying default one");
                    try
                    {
                        // Same read as above but for the default value. Any failure here ends at
                        // "DetailsView".
                        RegistryKey pmKey = Registry.CurrentUser.CreateSubKey(_portalRegKey);
                        object defaultName = pmKey.GetValue(_defViewRegName);
                        pmKey.Close();
                        viewName = defaultName.ToString();
                        if (viewName != null && viewName.Length > 0)
                        {
                            return viewName;
                        }
                        return "DetailsView";
                    }
                    catch (Exception)
                    {
                        RollingLog.Log("PreservedViewName: Do not has default view name, use DetailsView");
                        return "DetailsView";
                    }
                }
            }
        }

        //Fades in controls
        private void FadeInControl(FrameworkElement ctrl)
        {
            // Animates opacity from 0 to 1 over 300 ms and makes the control visible. Because From
            // is set, the fade always starts at 0, whatever the current opacity is.
            DoubleAnimation anim = new DoubleAnimation()
            {
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(300)
            };

            ctrl.BeginAnimation(UIElement.OpacityProperty, anim);
            ctrl.Visibility = Visibility.Visible;
        }

        //Fades out controls
        private void FadeOutControl(FrameworkElement ctrl)
        {
            DoubleAnimation anim = new DoubleAnimation()
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(300)
            };

            // Starts a 300 ms fade from 1 to 0 and sets Visibility to Hidden in the same call.
            ctrl.BeginAnimation(UIElement.OpacityProperty, anim);
            ctrl.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// True only when both the scroller and the flyout are visible. Other handlers use this
        /// check to decide whether to close the flyout.
        /// </summary>
        private bool IsDetailsViewVisible
        {
            get
            {
                return (this.DetailsViewFlyoutScroll.Visibility == Visibility.Visible && this.DetailsViewFlyout.Visibility == Visibility.Visible);
            }
        }

        //forwards the wheel event to the next listbox in the line (makes the list scrollbar scroll across all listbox items)
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Skips events already handled. Otherwise it swallows the list box's own wheel scroll
            // and sends the wheel movement to the parent instead.
            if (sender is ListBox && e.Handled == false)
            {
                e.Handled = true;
                // A new MouseWheelEvent is raised with the same device, timestamp and delta, so
                // the parent scrolls by the same amount.
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                eventArg.RoutedEvent = MouseWheelEvent;
                eventArg.Source = sender;
                (((ListBox)sender).Parent as UIElement).RaiseEvent(eventArg);
            }
        }
        #endregion Misc Methods
    }
}
