/*
 * Code-behind for a WPF grid that shows packages, documents, links and apps loaded through
 * PackageManager, lets the user narrow them by view type, category and search, and launches,
 * installs or tracks them. Construction parses optional JSON setup options, reads the saved list
 * layout name from the registry, builds the XAML, converts older saved type flags once, and then
 * InitView applies the saved layout and view type. Launch requests split by item type: documents
 * and links run their policy directly, and installable packages are queued on a shared
 * DeployManager. Other apps run their policy and are polled by a two-second DispatcherTimer until
 * their status leaves Running. Registry values under one HKEY_CURRENT_USER key and the local
 * favorites store carry state between runs, and both are written when the application exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CyviVia.ClientRollingLog;
using CyviVia.ManagementSuite.Data;
using PolicyData;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Linq;
using System.Collections;
using System.Windows.Media.Animation;

namespace CymeVia
{
    public partial class MainGrid : Grid
    {
        /// <summary>
        /// Every setting this class persists lives under this key in HKEY_CURRENT_USER.
        /// LaunchpadView holds the list layout name, SelectedView holds the ViewType as an integer,
        /// and Upgraded marks that the older per-type flags have been converted.
        /// </summary>
        const string _portalRegKey = @"Software\CyviVia\PortalManager";
        const string _viewRegName = "LaunchpadView";
        const string _defViewRegName = "DefaultLaunchpadView";
        const string _selectedView = "SelectedView";
        const string _upgradedKey = "Upgraded";

        /// <summary>
        /// Values are stored as integers under SelectedView, and InitView maps them to
        /// listBoxSelection indexes by subtracting one. Renumbering members therefore changes both
        /// the stored meaning and which list item is selected.
        /// </summary>
        private enum ViewType
        {
            Unknown = 0,
            All = 1,
            Favorites = 2,
            Applications = 3,
            Documents = 4,
            Links = 5,
            Featured = 6,
            Available = 7
        }

        public Package DetailsPackage { get; set; }
        /// <summary>
        /// Set by Initialize on every construction, so the most recently built grid is the one the
        /// static helpers act on; it is null until then.
        /// </summary>
        internal static MainGrid MainGridInstance { get; private set; }

        /// <summary>
        /// Flips membership of pkg in the list's selection: a selected package is removed, and any
        /// other is added. It needs MainGridInstance to be set, otherwise the property access
        /// throws.
        /// </summary>
        public static void ToggleSelection(Package pkg)
        {
            if (MainGridInstance.LaunchpadListView.SelectedItems.Contains(pkg))
                MainGridInstance.LaunchpadListView.SelectedItems.Remove(pkg);
            else
                MainGridInstance.LaunchpadListView.SelectedItems.Add(pkg);
        }

        /// <summary>
        /// Name of the toolbar layout button in use, either "DetailsView" or another name that
        /// selects tiles. App_Exit writes it back under LaunchpadView.
        /// </summary>
        internal String CurrentView { get; set; }
        /// <summary>
        /// Falls back in three steps: the saved LaunchpadView value, then DefaultLaunchpadView,
        /// then the literal "DetailsView". An absent value comes back as null and ToString throws,
        /// so the catch moves on to the next step. A present but empty saved string returns
        /// "DetailsView" at once, without trying the default. CreateSubKey also creates the key
        /// when it does not exist yet.
        /// </summary>
        string PreservedViewName
        {
            get
            {
                try
                {
                    RegistryKey rk = Registry.CurrentUser.CreateSubKey(_portalRegKey);
                    var savedName = rk.GetValue(_viewRegName);
                    rk.Close();
                    var viewName = savedName.ToString();
                    if (viewName != null && viewName.Length > 0) return viewName;
                    return "DetailsView";
                }
                catch (Exception)
                {
                    RollingLog.Log("PreservedViewName: Do not have a saved view name, trying default one");
                }
                try
                {
                    RegistryKey rk = Registry.CurrentUser.CreateSubKey(_portalRegKey);
                    var defaultName = rk.GetValue(_defViewRegName);
                    rk.Close();
                    var viewName = defaultName.ToString();
                    if (viewName != null && viewName.Length > 0) return viewName;
                    return "DetailsView";
                }
                catch (Exception)
                {
                    RollingLog.Log("PreservedViewName: Do not has default view name, use DetailsView");
                    return "DetailsView";
                }
            }
        }

        /// <summary>
        /// Backing store of the packages the list shows. Reload and UpdateViews(List) clear and
        /// refill it, and InsertViewItems is the only place that adds to it.
        /// </summary>
        ItemCollection _items = new ItemCollection();

        /// <summary>
        /// Full path of a background image built from the setup options. While it is empty,
        /// SetupBackground leaves the default background.
        /// </summary>
        string m_strBackground = String.Empty;
        /// <summary>
        /// Decides whether ControlPanel starts visible; only SetupOptions changes it.
        /// </summary>
        bool m_bAutoOpenSearch = true;

        /// <summary>
        /// Category of items currently shown. App_Exit persists it and UpdateViews turns it into
        /// list flags.
        /// </summary>
        private ViewType _viewType = ViewType.All;
        /// <summary>
        /// Favorites are loaded in OnLoad, queried by InsertViewItems, edited by
        /// HandlePackageFavorites, and pruned and saved in App_Exit.
        /// </summary>
        internal IFavoritesStore favorites = FavoritesFactory.Instance().GetNew(FavoritesFactory.FavoritesType.Local);
        /// <summary>
        /// Apps whose policies were run and whose status is still being polled. LaunchOtherApps
        /// adds to it and InstallStatusPoller_DoWork removes the finished ones.
        /// </summary>
        private List<Package> currentSelectedAppPackages = new List<Package>();

        /// <summary>
        /// Constructors
        /// </summary>
        public MainGrid()
        {
            this.Loaded += MainGrid_Loaded;
            Initialize();
        }

        public MainGrid(String options)
        {
            this.Loaded += MainGrid_Loaded;

            // Options are parsed before Initialize because InitView reads m_bAutoOpenSearch and
            // SetupBackground reads m_strBackground.
            SetupOptions(options);

            Initialize();
            GC.Collect();
        }

        /// <summary>
        /// Forces a full garbage collection once the grid has loaded, as the options constructor
        /// also does right after Initialize.
        /// </summary>
        void MainGrid_Loaded(object sender, RoutedEventArgs e)
        {
            GC.Collect();
        }

        /// <summary>
        /// True only when both the flyout and its scroll viewer are visible; flyoutBorder is not
        /// checked.
        /// </summary>
        bool IsDetailsViewVisible
        {
            get
            {
                return this.DetailsViewFlyoutScroll.Visibility == Visibility.Visible && this.DetailsViewFlyout.Visibility == Visibility.Visible;
            }
        }

        /// <summary>
        /// Expects a JSON object of string values and reads only "Background" and "AutoOpenSearch".
        /// Any parse failure is logged and leaves both fields as they were.
        /// </summary>
        void SetupOptions(String options)
        {
            if (options.IsNullOrEmpty()) return;

            try
            {
                var jsonoutput = options.FromJSON<Dictionary<String, String>>();

                // Background is taken relative to the folder of the running executable. With the
                // executable in C:\Portal and "Background" set to "bg.png", the path becomes
                // C:\Portal\bg.png.
                String path = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                String backgroundFilename = jsonoutput.FirstOrDefault(o => o.Key == "Background").Value;
                // Without a Background key the value is null, so the path ends in the folder plus
                // a backslash. SetupBackground's File.Exists check returns false for that path,
                // and no background is applied.
                m_strBackground = path + @"\" + backgroundFilename;

                // A missing key keeps the default of true. Text other than true/false throws,
                // which keeps it too.
                String autoOpenSearch = jsonoutput.FirstOrDefault(o => o.Key == "AutoOpenSearch").Value;
                if (!autoOpenSearch.IsNullOrEmpty()) m_bAutoOpenSearch = Convert.ToBoolean(autoOpenSearch);
            }
            catch (Exception ex)
            {
                RollingLog.Log("SetupOptions: Got an exception trying to parse setup options, exception was: [{0}]", ex.Message);
            }
        }   

        void Initialize()
        {
            // Read before InitializeComponent. The getter's CreateSubKey makes sure the portal key
            // exists, so the OpenSubKey in UpgradeSavedItems finds it.
            CurrentView = PreservedViewName;

            InitializeComponent();
            // Set before UpgradeSavedItems and InitView so static helpers such as ToggleSelection
            // can reach this instance during and after setup.
            MainGridInstance = this;
            // Must run before InitView, which reads back the SelectedView value this step may
            // write.
            UpgradeSavedItems();
            InitView();

            // Settings and favorites are saved when the whole application exits, not when this
            // grid unloads.
            Application.Current.Exit += App_Exit;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
        }

        /// <summary>
        /// The order matters. The layout name and view type are written before
        /// ListBoxItem_All_Selected resets _viewType to All, so the stored type is the one the user
        /// last chose. The reset also clears category filters and search before the package list is
        /// fetched. Any failure is logged, and the key is closed in finally.
        /// </summary>
        private void App_Exit(object sender, ExitEventArgs e)
        {
            RegistryKey rk = null;
            try
            {                 
                rk = Registry.CurrentUser.CreateSubKey(_portalRegKey);
                rk.SetValue(_viewRegName, CurrentView);
                rk.SetValue(_selectedView, (int)_viewType);
                ListBoxItem_All_Selected(null, null);
                IEnumerable<Package> pkgs = this.LaunchpadListView.GetAllPackages();
                // Favorites whose policy path matches no listed package are handed to the store to
                // drop before it saves.
                favorites.PurgeStaleFavorites(pkgs.Select(p => p.PolicyPath));
                favorites.SaveFavorites();
            }
            catch(Exception ex)
            {
                RollingLog.Log("App_Exit: Got an exception trying to save exit configuration, exception was: [{0}]", ex.Message);
            }        
            finally
            {
                if ( rk!=null )
                {
                    rk.Close();
                    rk.Dispose();
                }
            }
        }

        /// <summary>
        /// Depth-first, pre-order search: each child is tested before its own descendants, and the
        /// first match wins. For a Border holding a Grid that holds a ScrollViewer, asking for
        /// ScrollViewer tests the Grid, then descends into it and returns the ScrollViewer. A null
        /// start returns null.
        /// </summary>
        internal static T FindVisualChild<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }

                    T childItem = FindVisualChild<T>(child);
                    if (childItem != null) return childItem;
                }
            }
            return null;
        }

        internal void RefreshViewDataBinding()
        {
            LaunchpadList.Refresh();
        }

        /// <summary>
        /// With at least one item selected, the bright launch image and label show and the dark
        /// pair hides; otherwise the reverse. The first assignment collapses LaunchImage too, and
        /// the next line makes it visible again.
        /// </summary>
        internal void EnableLaunch(SelectionChangedEventArgs e)
        {
            if (this.LaunchpadListView.HasItemSelected())
            {
                LaunchImage.Visibility = DarkLaunchImage.Visibility = DarkLaunchLabel.Visibility = Visibility.Collapsed;
                LaunchImage.Visibility = LaunchLabel.Visibility = Visibility.Visible;
            }
            else
            {
                LaunchImage.Visibility = LaunchLabel.Visibility = Visibility.Collapsed;
                DarkLaunchImage.Visibility = DarkLaunchLabel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Re-reads every package through OnLoad, which also rebuilds CategoryCollection, then
        /// refreshes both the package list and the category list.
        /// </summary>
        void Reload()
        {
            _items.Clear();
            OnLoad();
            LaunchpadList.Refresh();
            CategoryList.Refresh();
        }

        /// <summary>
        /// _deployManager is set to null before ShowDeployView(false), so the downloads icon
        /// returns to its still image rather than the animation.
        /// </summary>
        internal void OnInstallFinish()
        {
            _bDeployInView = false;

            Reload();

            if (_deployManager != null)
            {
                _deployManager.Clear();
            }

            _deployManager = null;
            ShowDeployView(false);
        }

        /// <summary>
        /// Each line replaces the first setter of the named style with a margin setter, so these
        /// styles keep their margin setter in the first position.
        /// </summary>
        void FixForWindows8()
        {
            (this.Resources["DetailedItemContainerStyle"] as Style).Setters[0] = new Setter(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0));
            (this.Resources["ItemViewBorderStyle"] as Style).Setters[0] = new Setter(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 3));
            (this.Resources["DeployBorderStyle"] as Style).Setters[0] = new Setter(FrameworkElement.MarginProperty, new Thickness(4, 3, 0, 7));
        }

        void FixForWindowsXP()
        {
            (this.Resources["DetailedItemContainerStyle"] as Style).Setters[0] = new Setter(FrameworkElement.MarginProperty, new Thickness(3, 5, 0, 5));
            ((this.Resources["LaunchpadDetailView"] as GridView).ColumnHeaderContainerStyle).Setters[0] = new Setter(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 5));
            (this.Resources["DeployBorderStyle"] as Style).Setters[0] = new Setter(FrameworkElement.MarginProperty, new Thickness(7, 7, 0, 12));
        }

        /// <summary>
        /// Windows 8 reports version 6.2 and Windows XP reports 5.1. Every other version keeps the
        /// margins from the resources.
        /// </summary>
        void PlatformAdjustment()
        {
            OperatingSystem os = System.Environment.OSVersion;

            if (os.Version.Major == 6 && os.Version.Minor == 2)
            {
                FixForWindows8();
            }
            else if (os.Version.Major == 5 && os.Version.Minor == 1)
            {
                FixForWindowsXP();
            }
        }

        /// <summary>
        /// Reads the string values Apps, Docs and Links and converts each with Convert.ToBoolean.
        /// If any one is missing or is not "True" or "False", all three come back true and the
        /// method returns false. Values read before the failure are overwritten as well.
        /// </summary>
        bool GetTypeFromCfg(ref bool bApps, ref bool bDocs, ref bool bLinks)
        {
            RegistryKey rk = null;
            try
            {
                rk = Registry.CurrentUser.CreateSubKey(_portalRegKey);
                String aKey = rk.GetValue("Apps").ToString();
                bApps = Convert.ToBoolean(aKey);

                aKey = rk.GetValue("Docs").ToString();
                bDocs = Convert.ToBoolean(aKey);

                aKey = rk.GetValue("Links").ToString();
                bLinks = Convert.ToBoolean(aKey);
            }
            catch (Exception)
            {
                bApps = true;
                bDocs = true;
                bLinks = true;
                RollingLog.Log("GetTypeFromCfg: config does not contain types, view all");
                return false;
            }
            finally
            {
                if (rk != null) rk.Close();
            }

            return true;
        }

        /// <summary>
        /// Reads SelectedView as an integer, and an absent value gives 0, which is Unknown. A
        /// missing key, a non-numeric value or any other failure is logged and also gives Unknown.
        /// </summary>
        private ViewType GetSavedViewType()
        {
            RegistryKey rk = null;
            try
            {                 
                rk = Registry.CurrentUser.OpenSubKey(_portalRegKey);
                return (ViewType)Convert.ToInt32(rk.GetValue(_selectedView,0));
            }
            catch (Exception ex)
            {
                RollingLog.Log("GetSavedViewType: Got an exception trying to get the saved view type, exception was: [{0}]", ex.Message);
            }       
            finally
            {
                if ( rk!=null )
                {
                    rk.Close();
                    rk.Dispose();
                }
            }

            return ViewType.Unknown;
        }

        /// <summary>
        /// Runs once per user: after a successful pass Upgraded is 1, and later calls return
        /// straight away. The old Apps, Docs and Links flags become a single view type, stored as
        /// SelectedView.
        /// </summary>
        private void UpgradeSavedItems()
        {
            RegistryKey rk = null;
            try
            {                 
                rk = Registry.CurrentUser.OpenSubKey(_portalRegKey, true);

                //Check if we need to upgrade
                if (Convert.ToInt32(rk.GetValue(_upgradedKey, 0)) > 0) return;

                RollingLog.Log("UpgradeSavedItems: Need to upgrade portal manager saved items...");

                bool bApps = false;
                bool bDocs = false;
                bool bLinks = false;
                // The return value is not needed here. On failure all three flags are true, and
                // the mapping below then chooses All.
                GetTypeFromCfg(ref bApps, ref bDocs, ref bLinks);

                // All three true maps to All; otherwise the first true flag in the order Apps,
                // Docs, Links wins. For example, Apps false, Docs true and Links true gives
                // Documents, and all false gives All.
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

                //Save the new types
                rk.SetValue(_upgradedKey, 1, RegistryValueKind.DWord);
                rk.SetValue(_selectedView, Convert.ToInt32(_viewType), RegistryValueKind.DWord);
                RollingLog.Log("UpgradeSavedItems: Upgrade of portal manager saved items completed");
            }
            catch (Exception ex)
            {
                RollingLog.Log("UpgradeSavedItems: Got an exception trying to upgrade portal manager saved items, exception was: [{0}]", ex.Message);
            }
            finally
            {
                if ( rk!=null )
                {
                    rk.Close();
                    rk.Dispose();
                }
            }
        }

        /// <summary>
        /// Leaves the default background when no path was configured or the file is absent. A file
        /// that cannot be decoded as an image throws, and the exception is logged.
        /// </summary>
        private void SetupBackground()
        {
            if (m_strBackground.IsNullOrEmpty()) return;

            try
            {
                if (!File.Exists(m_strBackground)) return;

                ImageBrush backgroundBrush = new ImageBrush();
                // Only the Image's Source is used; the brush gets the same BitmapImage.
                Image image = new Image();
                image.Source = new BitmapImage(new Uri(m_strBackground));

                backgroundBrush.ImageSource = image.Source;
                ClientAreaGrid.Background = backgroundBrush;
            }
            catch (Exception ex)
            {
                RollingLog.Log("SetupBackground: Got an exception trying to setup the background for the application, exception was: [{0}]", ex.Message);
            }
        }

        /// <summary>
        /// The layout is chosen first, then the view type and its list flags, then the categories,
        /// platform margins, the search panel and the background.
        /// </summary>
        void InitView()
        {
            SelectViewType(CurrentView);
            
            // The saved (or upgraded) view type, All when none was saved.
            _viewType = GetSavedViewType();
            if (_viewType == ViewType.Unknown) _viewType = ViewType.All;

            // listBoxSelection lists the view types in enum order from All, which is index 0. That
            // item reacts to MouseLeftButtonUp, not Selected, so its handler does not run;
            // UpdateViews is called explicitly below.
            listBoxSelection.SelectedIndex = (int)_viewType - 1;

            UpdateViews();

            listBoxSelection_Categories.ItemsSource = new CategoryList().GetCategoryList();

            // Add conditional fix for Win8 so buttons don't overlap the toolbar and screen's right edge.
            PlatformAdjustment();

            // ControlPanel is the panel that Search_MouseLeftButtonUp toggles; it starts collapsed
            // when AutoOpenSearch was false.
            ControlPanel.Visibility = m_bAutoOpenSearch ? Visibility.Visible : Visibility.Collapsed;

            SetupBackground();


        }

        /// <summary>
        /// FindResource throws when the key is not found, so the null check only skips a resource
        /// that is not a ViewBase. The detail view gets its columns built, a horizontal scrollbar,
        /// a white background, Calibri at 16 and a 20-unit margin. The tile view drops the item
        /// container style, the scrollbar and the margin, and its background turns transparent.
        /// </summary>
        private void SetLaunchpadListView(string viewName)
        {
            ViewBase view = this.LaunchpadListView.FindResource(viewName) as ViewBase;

            if (view != null)
            {
                this.LaunchpadListView.View = view;

                if (viewName == "LaunchpadDetailView")
                {
                    this.LaunchpadListView.BuildDetailViewColumns(view);
                    this.LaunchpadListView.EnableHorizonalScrollbar(true);
                    this.LaunchpadListView.Background = Brushes.White;
                    this.LaunchpadListView.FontFamily = new FontFamily("Calibri");
                    this.LaunchpadListView.FontSize = 16;
                    this.LaunchpadListView.Margin = new Thickness(20, 20, 20, 0);
                }
                else
                {
                    this.LaunchpadListView.ItemContainerStyle = null;
                    this.LaunchpadListView.EnableHorizonalScrollbar(false);
                    this.LaunchpadListView.Background = Brushes.Transparent;
                    this.LaunchpadListView.Margin = new Thickness(0, 0, 0, 0);
                }
            }
        }
        /// <summary>
        /// A button in the indeterminate state (IsChecked null) is left as it is. A name that finds
        /// nothing changes nothing.
        /// </summary>
        private void CheckToggleButton(string btnName, bool bCheck)
        {
            ToggleButton toggleBtn = (ToggleButton)FindName(btnName);

            if (toggleBtn != null)
            {
                if (toggleBtn.IsChecked.HasValue)
                    toggleBtn.IsChecked = bCheck;
            }

        }


        /// <summary>
        /// Only the exact name "DetailsView" picks the detail layout; every other name, "TileView"
        /// for example, picks tiles. The name is stored in CurrentView as given, and the toolbar
        /// image handler is told the same name.
        /// </summary>
        private void SelectViewType(string viewBtnName)
        {
            if (viewBtnName == "DetailsView")
            {
                CheckToggleButton("TileView", false);
                CheckToggleButton("DetailsView", true);
                SetLaunchpadListView("LaunchpadDetailView");
            }
            else
            {
                CheckToggleButton("DetailsView", false);                
                CheckToggleButton("TileView", true);                
                SetLaunchpadListView("LaunchpadTileView");
            }

            CurrentView = viewBtnName;

            ToolbarViewImageHandler viewImageHandler = (ToolbarViewImageHandler)this.Resources["ToolbarViewImageHandler"];
            if (viewImageHandler != null)
            {
                viewImageHandler.ToolbarViewImage = viewBtnName;
            }

        }
 
        /// <summary>
        /// Set by EnableViewApp. While it is true, SetInstalledUninstalledCheck turns the app view
        /// back on.
        /// </summary>
        bool _bAppViewTurnedOn = false;

        void EnableChecks(bool bEnable)
        {         
        }

        /// <summary>
        /// When the flag is false, EnableAppView is left as it was.
        /// </summary>
        void SetInstalledUninstalledCheck()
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
        /// A null check state counts as off, so only a definite check turns the app view on.
        /// </summary>
        void EnableViewApp(bool? bEnableFromCheckButton)
        {
            bool bEnableView = bEnableFromCheckButton.HasValue && bEnableFromCheckButton.Value;

            _bAppViewTurnedOn = bEnableView;

            if (_bAppViewTurnedOn)
            {
                EnableChecks(true);
            }
            else
            {
                EnableChecks(false);
            }

            LaunchpadList.EnableAppView = bEnableView;
        }

        /// <summary>
        /// The app view is reapplied from _bAppViewTurnedOn before the link flag changes.
        /// </summary>
        void EnableViewLink(bool? bEnableFromCheckButton)
        {
            bool bEnableView = bEnableFromCheckButton.HasValue && bEnableFromCheckButton.Value;

            SetInstalledUninstalledCheck();
            LaunchpadList.EnableLinkView = bEnableView;
        }

        /// <summary>
        /// Works like EnableViewLink, but sets the document flag.
        /// </summary>
        void EnableViewDoc(bool? bEnableFromCheckButton)
        {
            bool bEnableView = bEnableFromCheckButton.HasValue && bEnableFromCheckButton.Value;

            SetInstalledUninstalledCheck();
            LaunchpadList.EnableDocView = bEnableView;
        }

        /// <summary>
        /// Collects every package from PackageManager through the callback before touching _items,
        /// so favorites are applied to the whole set in one pass. Categories are cleared first and
        /// sorted at the end. This method only appends; Reload clears _items before calling it.
        /// </summary>
        void OnLoad()
        {

            List<Package> pkgList = new List<Package>();         

            CategoryCollection.Clear();

            PackageManager pManager = new PackageManager();
            pManager.PackagesOneLoad(p => pkgList.Add(p));

            // once we've loaded everything we can go back and load our favorites
            favorites.LoadFavorites();
            InsertViewItems(pkgList);

            CategoryCollection.Sort();
        }

        /// <summary>
        /// Replaces the shown packages with the given list, as the refresh dialog returns it,
        /// without going back to PackageManager.
        /// </summary>
        void UpdateViews(List<Package> packages)
        {
            _items.Clear();
            InsertViewItems(packages);

            LaunchpadList.Refresh();
            CategoryList.Refresh();
        }

        /// <summary>
        /// A null list adds nothing. IsFavorite is only ever set to true here, so a package object
        /// already marked keeps the mark even when the store no longer lists it.
        /// </summary>
        void InsertViewItems(List<Package> packages)
        {
            if (packages == null) return;

            packages.ForEach(pkg =>
            {
                if (favorites.HasBeenFavorited(pkg.PolicyPath))
                {
                    pkg.IsFavorite = true;
                }
                _items.Add(pkg);
            }); // insert packages into our items section
        }

        /// <summary>
        /// The first load runs only while the element is not yet initialized, so packages and the
        /// app, link and document flags are in place before the base initialization.
        /// </summary>
        public override void BeginInit()
        {
            if (!this.IsInitialized)
            {
                OnLoad();
                LaunchpadList.EnableAppView = true;
                LaunchpadList.EnableLinkView = true;
                LaunchpadList.EnableDocView = true;
            }
            base.BeginInit();
        }

        /// <summary>
        /// The text is stored on the list and applied when it refreshes.
        /// </summary>
        private void DoSearch(string txt)
        {
            LaunchpadList.SearchText = txt;
            LaunchpadList.Refresh();
        }

        /// <summary>
        /// Searches only on Enter, and only when the sender is a SearchTextBox.
        /// </summary>
        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && sender is SearchTextBox)
            {
                DoSearch((sender as SearchTextBox).Text);
            }
        }

        private void SetFocusToView()
        {
            // Set focus to LaunchpadListView
            LaunchpadListView.Focus();
        }

        /// <summary>
        /// Switching layouts also closes the deploy view when it is open.
        /// </summary>
        private void ViewButton_Click(string viewName)
        {
            SelectViewType(viewName);
            LaunchpadListView.Focus();

            if (_bDeployInView)
            {
                ShowDeployView(false);
                _bDeployInView = false;
            }
        }

        /// <summary>
        /// The grid, the list and the search panel are dimmed to black at low opacity while the
        /// modal refresh dialog is open. Their previous brushes are restored after it closes,
        /// whatever the result. Only a true dialog result replaces the shown packages with
        /// dlg.RefreshedItems. F5 calls this with a null event argument, which is never read.
        /// </summary>
        private void Refresh_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            RefreshDialog dlg = new RefreshDialog();
            Brush background = LaunchpadGrid.Background;
            Brush background5 = LaunchpadListView.Background;
            Brush background9 = ControlPanel.Background;

            _bDeployInView = false;
            ShowDeployView(false);
            LaunchpadGrid.Background = new SolidColorBrush(Colors.Black);
            LaunchpadGrid.Opacity = 0.4;
            LaunchpadListView.Background = new SolidColorBrush(Colors.Black);
            LaunchpadListView.Opacity = 0.25;
            ControlPanel.Background = new SolidColorBrush(Colors.Black);
            ControlPanel.Opacity = 0.25;
            // The first application window owns the dialog, so the dialog stays above it and
            // blocks input to it.
            dlg.Owner = Application.Current.Windows[0];
            bool? diaogResult = dlg.ShowDialog();
            if (diaogResult.HasValue && diaogResult.Value == true)
            {
                UpdateViews(dlg.RefreshedItems);
            }
            LaunchpadGrid.Background = background;
            LaunchpadGrid.Opacity = 1.0;
            LaunchpadListView.Background = background5;
            LaunchpadListView.Opacity = 1.0;
            ControlPanel.Background = background9;
            ControlPanel.Opacity = 1.0;

            GC.Collect();

        }

        /// <summary>
        /// Shown: a light canvas, the dark downloads image and the download list. Hidden: a darker
        /// canvas with the list collapsed, and the icon then shows the animation while a deploy
        /// manager exists and the still image when there is none.
        /// </summary>
        private void ShowDeployView(bool bShow)
        {
            if (bShow)
            {
                DownloadsCanvas.Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE));
                DownloadsImage.Visibility = Visibility.Collapsed;
                DarkDownloadsImage.Visibility = Visibility.Visible;
                DownLoadView.Visibility = Visibility.Visible;
                DownloadsAnimation.Visibility = Visibility.Collapsed;
            }
            else
            {
                DownloadsCanvas.Background = new SolidColorBrush(Color.FromRgb(0x6A, 0x6A, 0x6A));
                DarkDownloadsImage.Visibility = Visibility.Collapsed;
                DownLoadView.Visibility = Visibility.Collapsed;

                if (_deployManager == null)
                {
                    DownloadsImage.Visibility = Visibility.Visible;
                    DownloadsAnimation.Visibility = Visibility.Collapsed;
                }
                else
                {
                    DownloadsImage.Visibility = Visibility.Collapsed;
                    DownloadsAnimation.Visibility = Visibility.Visible;
                }
            }
        }

        bool _bDeployInView = false;
        DeployManager _deployManager = null;

        /// <summary>
        /// Installs p alone when it is given, otherwise the selected packages. One DeployManager is
        /// created on first use and kept until OnInstallFinish, so packages launched while it
        /// exists are added to it. Start is called after each batch is added and the deploy view is
        /// opened. An empty selection does nothing.
        /// </summary>
        private void LaunchPackageInstallation(Package p = null)
        {
            List<Package> packages;
            if (p != null)
            {
                packages = new List<Package>();
                packages.Add(p);
            }
            else
            {
                packages = this.LaunchpadListView.GetSelectedPackages();
            }

            if (packages.Count > 0)
            {
                if (_deployManager == null)
                {
                    _deployManager = new DeployManager();
                }

                foreach (Package package in packages)
                {
                    _deployManager.AddInstallPackage(package);
                }

                ShowDeployView(true);
                _bDeployInView = true;
                _deployManager.Start();
            }
        }

        /// <summary>
        /// Items of type Package, and items left at the enum's default value, are not run here. A
        /// run failure is shown in a message box and logged, and the call returns normally.
        /// </summary>
        private void LaunchOneDocOrLink(Package pkg)
        {
            if (pkg == null) return;
            if (pkg.Type == Package.PackageType.Package || pkg.Type == default(Package.PackageType)) return;
            try
            {
                PolicyAPI api = new PolicyAPI();
                api.RunPolicy(pkg.PolicyPath);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                RollingLog.Log("LaunchOneDocOrLink: exception - {0}", ex.Message);
            }
        }

        /// <summary>
        /// The previous override cursor is saved and put back after all items have run. Each item
        /// goes through LaunchOneDocOrLink, which catches its own errors, so the cursor is always
        /// restored.
        /// </summary>
        private void LaunchDocOrLink(Package p = null)
        {
            Cursor cursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            List<Package> packages;
            if (p != null)
            {
                packages = new List<Package>();
                packages.Add(p);
            }
            else
            {
                packages = this.LaunchpadListView.GetSelectedNonPackageItems();
            }

            foreach (Package package in packages)
            {
                LaunchOneDocOrLink(package);
            }

            Mouse.OverrideCursor = cursor;
        }

        /// <summary>
        /// Reads each tracked package's policy status from file. A package whose status is anything
        /// but Running gets its status and last-run time copied over and is dropped from tracking.
        /// A null status keeps the package tracked for the next poll.
        /// </summary>
        private void InstallStatusPoller_DoWork()
        {
            if (currentSelectedAppPackages == null || currentSelectedAppPackages.Count < 1)
                return;

            PolicyAPI api = new PolicyAPI();

            List<Package> removed = null;
            currentSelectedAppPackages.ForEach(p =>
            {
                // need to work out the app status pertaining to the policies themselves not to individual items
                PolicyStatusInfo pStatus = api.PolicyStatusLoadFromFile(p.PolicyPath);
                if (pStatus!=null && pStatus.Status != (int)PolicyStatusInfo.InstStatus.Running)
                {
                    p.Status = (PolicyStatusInfo.InstStatus)pStatus.Status;
                    p.LastRun = PackageManager.TimeTToDateTime(pStatus.LastRunTime);

                    if (removed == null)
                        removed = new List<Package>();
                    removed.Add(p);
                }
            });
            // Removal happens after the pass because changing a List while List.ForEach walks it
            // throws InvalidOperationException.
            if (removed != null)
            {
                removed.ForEach(p =>
                {
                    currentSelectedAppPackages.Remove(p);
                });
            }
        }

        /// <summary>
        /// Created by LaunchOtherApps when first needed, and set to null once no app is left to
        /// poll.
        /// </summary>
        DispatcherTimer _updateTimer = null;
        private void _updateTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped during the poll and started again afterwards, so the next tick
            // comes a full interval after this poll finishes.
            _updateTimer.Stop();
            InstallStatusPoller_DoWork();

            // With nothing left to track, the selection is cleared and bindings refresh to show
            // the final statuses. The timer is dropped, so the next launch creates a new one.
            if (currentSelectedAppPackages.Count == 0)
            {
                LaunchpadListView.UnselectAllPackages();
                RefreshViewDataBinding();
                _updateTimer = null;
            }
            else
            {
                _updateTimer.Start();
            }
        }

        /// <summary>
        /// Runs p alone when it is given, otherwise the selected apps, under a wait cursor. Returns
        /// true when at least one policy ran.
        /// </summary>
        private bool LaunchOtherApps(Package p = null)
        {
			bool needRefresh = false;
            Cursor cursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            List<Package> packages;
            if (p != null)
            {
                packages = new List<Package>();
                packages.Add(p);
            }
            else
            {
                packages = this.LaunchpadListView.GetSelectedApps();
            }

            PolicyAPI policy = new PolicyAPI();
            // A package is tracked once its policy runs. Status is set to Running locally until
            // polling reports otherwise. A failed run is shown and logged, and the rest go on.
            foreach (Package package in packages)
            {
                try
                {
                    policy.RunPolicy(package.PolicyPath);
                    currentSelectedAppPackages.Add(package);
                    package.Status = PolicyStatusInfo.InstStatus.Running;
                    needRefresh = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    RollingLog.Log("LaunchOtherApps: exception - {0}", ex.Message);
                }
            }

            if (currentSelectedAppPackages.Count > 0)
            {
                if (_updateTimer == null)
                {
                    _updateTimer = new DispatcherTimer();
                    _updateTimer.Tick += new EventHandler(_updateTimer_Tick);
                    // 2000 milliseconds, so status files are read every two seconds while any app
                    // is tracked.
                    _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 2000);
                }

                _updateTimer.Start();
            }

            Mouse.OverrideCursor = cursor;
			return needRefresh;
        }

        /// <summary>
        /// Each launcher picks its own kind of item from the current selection: documents and
        /// links, then installable packages, then other apps. When apps were started, the selection
        /// is kept so the poll can clear it once they finish; otherwise it is cleared at once.
        /// MouseIsOver is then reset on every item.
        /// </summary>
        private void LaunchButton_Click(object sender, RoutedEventArgs e)
        {
            LaunchDocOrLink();
            LaunchPackageInstallation();
            bool launchingApps = LaunchOtherApps();
            e.Handled = true;

            if (launchingApps)
            {
                RefreshViewDataBinding();
            }
            else
            {
                LaunchpadListView.UnselectAllPackages();
            }

            foreach (Package pkg in this.LaunchpadListView.ItemContainerGenerator.Items.Cast<Package>())
            {
                pkg.MouseIsOver = false;
            }
        }

        /// <summary>
        /// Only the hit-tested item's type decides the action. Packages and other apps go through
        /// the launchers without an argument, so they act on the whole current selection, while
        /// documents and links run just the clicked item. The selection is cleared afterwards in
        /// every case.
        /// </summary>
        private void LaunchpadListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            LaunchpadListView view = sender as LaunchpadListView;
            Point p = e.GetPosition(view);
             Package pkg = view.HitTestForExecute(p);

            if ( pkg!=null )
            {
                if (pkg.Type == Package.PackageType.Package)
                {
                    LaunchPackageInstallation();
                }
                else if (pkg.Type == Package.PackageType.Link ||
                         pkg.Type == Package.PackageType.Doc )
                {
                    LaunchOneDocOrLink(pkg);
                }
                else
                {
                    LaunchOtherApps();
                    RefreshViewDataBinding();
                }
            }
            this.LaunchpadListView.UnselectAllPackages();
            e.Handled = true;
        }

        /// <summary>
        /// Toggles the deploy view. Marking the event handled stops it from bubbling to handlers
        /// further up.
        /// </summary>
        void DownloadLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_bDeployInView)
            {
                _bDeployInView = false;
            }
            else
            {
                _bDeployInView = true;
            }

            ShowDeployView(_bDeployInView);
            e.Handled = true;
        }

        /// <summary>
        /// A click that reaches here closes the deploy view and the view-type dropdown. The details
        /// flyout closes only when the click's original source is a Grid itself, not a control
        /// inside it.
        /// </summary>
        void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_bDeployInView)
            {
                ShowDeployView(false);
                _bDeployInView = false;
            }

            if (ViewTypeDropdown.Visibility == Visibility.Visible)
            {
                ViewTypeDropdown.Visibility = Visibility.Collapsed;
            }

            if (e.OriginalSource is Grid && IsDetailsViewVisible)
            {
                CloseDetailsView_MouseLeftButtonUp(null, null);
            }
        }

        /// <summary>
        /// Passes the clicked button and the current deploy manager to the list, which handles the
        /// cancel. Without a manager the click is ignored.
        /// </summary>
        void InstallAppListView_Click(object sender, RoutedEventArgs e)
        {
            if (_deployManager != null)
            {
                DeployListView control = sender as DeployListView;
                Button button = e.OriginalSource as Button;
                control.HandleCancelButtonClicked(button, _deployManager);
            }
        }

        void LaunchpadGrid_KeyUp(object sender, KeyEventArgs e)
        {
            // F5 opens the same refresh dialog as the refresh button.
            if (e.Key == Key.F5) Refresh_MouseLeftButtonUp(sender, null);
        }

        void DownloadView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _bDeployInView = true;
            ShowDeployView(true);
            e.Handled = true;
        }

        /// <summary>
        /// Opening the dropdown closes an open details flyout and clears the dropdown image on the
        /// toolbar handler.
        /// </summary>
        void ViewArrow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ViewTypeDropdown.Visibility = System.Windows.Visibility.Visible;
            if (IsDetailsViewVisible)
            {
                CloseDetailsView_MouseLeftButtonUp(null, null);
            }
            e.Handled = true;

            ToolbarViewImageHandler viewImageHandler = (ToolbarViewImageHandler)this.Resources["ToolbarViewImageHandler"];
            if (viewImageHandler != null)
            {
                viewImageHandler.ViewTypeDropdownImage = String.Empty;
            }
        }

        /// <summary>
        /// Switches to the layout whose name the toolbar handler holds as its selected view.
        /// </summary>
        void ViewType_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ToolbarViewImageHandler viewImageHandler = (ToolbarViewImageHandler)this.Resources["ToolbarViewImageHandler"];
            if (viewImageHandler != null)
            {
                ViewButton_Click(viewImageHandler.ViewTypeSelectedView);
            }
        }

        /// <summary>
        /// The sort is passed to the list only for clicks on a GridViewColumnHeader that has a
        /// column. WPF's padding header past the last column has none, so it is ignored.
        /// </summary>
        internal void ListHeaderClick(object sender, RoutedEventArgs e)
        {
            if (sender is LaunchpadListView && e.OriginalSource is GridViewColumnHeader)
            {
                LaunchpadListView control = sender as LaunchpadListView;
                GridViewColumnHeader clickHeader = e.OriginalSource as GridViewColumnHeader;
                if (clickHeader.Column != null)
                {
                    control.ColumHeaderClicked(clickHeader);
                }
            }          
        }

        /// <summary>
        /// Each view type turns on one group of list flags and turns the rest off; All enables the
        /// app, document and link flags together. A value with no case, such as Unknown, leaves the
        /// flags as they were. The list is then refreshed, an open deploy view is closed and focus
        /// moves to the list.
        /// </summary>
        void UpdateViews()
        {

            switch (_viewType)
            {
                case ViewType.All:
                    LaunchpadList.EnableAppView = true;
                    LaunchpadList.EnableDocView = true;
                    LaunchpadList.EnableLinkView = true;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = false;
                    LaunchpadList.EnableOptionalView= false;
                    break;

                case ViewType.Applications:
                    LaunchpadList.EnableAppView = true;
                    LaunchpadList.EnableDocView = false;
                    LaunchpadList.EnableLinkView = false;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = false;
                    LaunchpadList.EnableOptionalView= false;
                    break;

                case ViewType.Documents:
                    LaunchpadList.EnableAppView = false;
                    LaunchpadList.EnableDocView = true;
                    LaunchpadList.EnableLinkView = false;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = false;
                    LaunchpadList.EnableOptionalView= false;
                    break;

                case ViewType.Links:
                    LaunchpadList.EnableAppView = false;
                    LaunchpadList.EnableDocView = false;
                    LaunchpadList.EnableLinkView = true;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = false;
                    LaunchpadList.EnableOptionalView= false;
                    break;

                case ViewType.Featured:
                    LaunchpadList.EnableAppView = false;
                    LaunchpadList.EnableDocView = false;
                    LaunchpadList.EnableLinkView = false;
                    LaunchpadList.EnableFavoritesView = false;
                    LaunchpadList.EnableRecommendedView = true;
                    LaunchpadList.EnableOptionalView= false;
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
                    LaunchpadList.EnableOptionalView= false;
                    break;
            }

            LaunchpadList.Refresh();
            HandleDeployView();
            SetFocusToView();
        }

        void HandleDeployView()
        {
            if (_bDeployInView)
            {
                ShowDeployView(false);
                _bDeployInView = false;
            }
        }

        /// <summary>
        /// Unlike the other view-type handlers, All also clears the category filters, the category
        /// selection and the search text. App_Exit calls it with null arguments, which are never
        /// read.
        /// </summary>
        void ListBoxItem_All_Selected(object sender, MouseButtonEventArgs e)
        {
            LaunchpadList.RemoveAllCategoryFilters();
            listBoxSelection_Categories.UnselectAll();
            LaunchpadList.ClearSearchCriteria();
            LaunchpadSearchTextBox.Text = String.Empty;
            _viewType = ViewType.All;
            UpdateViews();
        }

        /// <summary>
        /// This and the following handlers only set _viewType, so category filters and search stay
        /// in place.
        /// </summary>
        void ListBoxItem_Favorites_Selected(object sender, RoutedEventArgs e)
        {
            _viewType = ViewType.Favorites;
            UpdateViews();
        }

        void ListBoxItem_Applications_Selected(object sender, RoutedEventArgs e)
        {
            _viewType = ViewType.Applications;
            UpdateViews();
        }


        void ListBoxItem_Documents_Selected(object sender, RoutedEventArgs e)
        {
            _viewType = ViewType.Documents;
            UpdateViews();
        }


        void ListBoxItem_Links_Selected(object sender, RoutedEventArgs e)
        {
            _viewType = ViewType.Links;
            UpdateViews();
        }


        void ListBoxItem_Featured_Selected(object sender, RoutedEventArgs e)
        {
            _viewType = ViewType.Featured;
            UpdateViews();
        }


        void ListBoxItem_Available_Selected(object sender, RoutedEventArgs e)
        {
            _viewType = ViewType.Available;
            UpdateViews();
        }

        /// <summary>
        /// Only the change is applied: each newly selected category adds a filter by name and each
        /// deselected one removes its filter, so several categories can filter at once.
        /// </summary>
        void listBoxSelection_Categories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.AddedItems.Cast<Category>().ForEach(item => LaunchpadList.AddCategoryFilter(item.Name));
            e.RemovedItems.Cast<Category>().ForEach(item => LaunchpadList.RemoveCategoryFilter(item.Name));
            LaunchpadList.Refresh();

        }

        /// <summary>
        /// Toggles the search panel according to its current visibility.
        /// </summary>
        void Search_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ControlPanel.Visibility == Visibility.Visible)
                FadeOutControl(ControlPanel);
            else
                FadeInControl(ControlPanel);
        }

        private void Close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FadeOutControl(ControlPanel);
        }

        /// <summary>
        /// Fades out the border and canvas and collapses the flyout and its scroll viewer, which
        /// makes IsDetailsViewVisible false.
        /// </summary>
        void CloseDetailsView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FadeOutControl(flyoutBorder);
            FadeOutControl(canvasDetailsViewFlyout);
            this.DetailsViewFlyout.Visibility = Visibility.Collapsed;
            this.DetailsViewFlyoutScroll.Visibility = Visibility.Collapsed;
            this.flyoutBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fills the flyout from p and opens it. Optional text fields hide their label and value
        /// together when empty. The fade-in runs only when the flyout was closed, so showing
        /// another package while it is open just swaps the content. Any failure is logged and can
        /// leave the flyout partly updated, and a null package does nothing.
        /// </summary>
        public void ShowDetailsView(Package p)
        {
            if (p == null) return;

            try
            {
                // A null image gives a null source, which leaves that image control empty.
                Func<System.Drawing.Image, System.Windows.Media.Imaging.BitmapSource> GetLogoImage = (System.Drawing.Image source) =>
                {
                    if (source == null)
                        return null;

                    BitmapSource src = source.GetImageStream();
                    return (src == null) ? null : src;
                };

                Action<Label, TextBlock, String> ShowTextBlockIfNeeded = (Label header, TextBlock ctrl, String text) =>
                    {
                        if (text.IsNullOrEmpty())
                        {
                            header.Visibility = Visibility.Collapsed;
                            ctrl.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            ctrl.Text = text;
                            header.Visibility = Visibility.Visible;
                            ctrl.Visibility = Visibility.Visible;
                        }
                    };

                this.DetailsPackage = p;
                detailsLogo.Source = GetLogoImage(p.LogoImage);

                textBlockNameValue.Text = p.Name;

                ShowTextBlockIfNeeded(labelDescription, textBlockDescriptionValue, p.Description);
                ShowTextBlockIfNeeded(labelVendor, textBlockVendorValue, p.Vendor);
                ShowTextBlockIfNeeded(labelEstimatedDownloadTime, textBlockEstimatedDownloadTimeValue, p.EstDownloadTime);
                ShowTextBlockIfNeeded(labelEstimatedInstallTime, textBlockEstimatedInstallTimeValue, p.EstInstallTime);
                ShowTextBlockIfNeeded(labelTags, textBlockTagsValue, p.Tags);

                textBlockRebootRequiredValue.Text = p.RebootRequired;
                // TotalSize is converted to a 64-bit integer and formatted by ToSize. A value
                // Convert.ToInt64 cannot parse throws into the catch below.
                textBlockSizeValue.Text = Convert.ToInt64(p.TotalSize).ToSize();

                detailsViewImage0.Source = GetLogoImage(p.ScreenShotImage0);
                detailsViewImage1.Source = GetLogoImage(p.ScreenShotImage1);
                detailsViewImage2.Source = GetLogoImage(p.ScreenShotImage2);

                // The Screenshots heading shows when at least one of the three images has a
                // source.
                this.labelScreenshots.Visibility = detailsViewImage0.Source == null && detailsViewImage1.Source == null && detailsViewImage2.Source == null ? Visibility.Collapsed : Visibility.Visible;

                this.detailsLaunchButton.Content = this.DetailsPackage.GetPackageActionText;

                if (IsDetailsViewVisible == false)
                {
                    FadeInControl(canvasDetailsViewFlyout);
                    FadeInControl(flyoutBorder);
                }

                this.DetailsViewFlyoutScroll.Visibility = Visibility.Visible;
                this.DetailsViewFlyout.Visibility = Visibility.Visible;
                this.flyoutBorder.Visibility = Visibility.Visible;

                // Called after the three screenshot sources have been built from the package
                // images.
                this.DetailsPackage.FreeScreenshotResources();
            }
            catch (Exception ex)
            {
                RollingLog.Log("ShowDetailsView: Got an exception trying to show the details view, exception was: [{0}]", ex.Message);
            }
        }

        void detailsViewImage0_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowDetailsScreenShotViewer(0);
        }

        void detailsViewImage1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowDetailsScreenShotViewer(1);
        }

        void detailsViewImage2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowDetailsScreenShotViewer(2);
        }

        /// <summary>
        /// iScreen is the index, 0 to 2, of the screenshot the viewer opens on. The viewer gets the
        /// logo, all three images and the package name.
        /// </summary>
        void ShowDetailsScreenShotViewer(int iScreen)
        {
            try
            {
                DetailsImageViewer viewer = new DetailsImageViewer(detailsLogo, detailsViewImage0, detailsViewImage1, detailsViewImage2, iScreen, textBlockNameValue.Text);
                viewer.Show();
            }
            catch (Exception ex)
            {
                RollingLog.Log("ShowDetailsScreenShotViewer: Got an exception trying to show the details viewer, exception was: [{0}]", ex.Message);
            }
        }

        /// <summary>
        /// The flyout is closed first. Links and documents run directly, Package and Provisioning
        /// types go to installation, and every other type runs as an app. The selection is cleared
        /// unless an app launch needs a status refresh. The click argument may be null.
        /// </summary>
        public void detailsLaunchButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool needRefreshView = false;

                CloseDetailsView_MouseLeftButtonUp(null, null);

                if (DetailsPackage != null)
                {
                    if (Package.PackageType.Link == DetailsPackage.Type ||
                        Package.PackageType.Doc == DetailsPackage.Type)
                    {
                        LaunchDocOrLink(DetailsPackage);
                    }
                    else if (Package.PackageType.Package == DetailsPackage.Type ||
                            Package.PackageType.Provisioning == DetailsPackage.Type)
                    {
                        LaunchPackageInstallation(DetailsPackage);
                    }
                    else
                    {
                        needRefreshView = LaunchOtherApps(DetailsPackage);
                    }
                }

                if (e != null) e.Handled = true;

                if (needRefreshView)
                {
                    RefreshViewDataBinding();
                }
                else
                {
                    LaunchpadListView.UnselectAllPackages();
                }
            }
            catch(Exception ex)
            {
                RollingLog.Log("detailsLaunchButton_Click: Got an exception trying to launch the package, exception was: [{0}], package was: [{1}], package type was: [{2}]", ex.Message, this.DetailsPackage.Name, this.DetailsPackage.Type);
            }
        }

        /// <summary>
        /// Reads IsFavorite as the state to store: true adds the package's policy path and name to
        /// the store, and false removes them. App_Exit later calls SaveFavorites.
        /// </summary>
        public void HandlePackageFavorites(Package p)
        {

            if (p == null) return;

            try
            {
                if (p.IsFavorite)
                {
                    favorites.AddFavorite(p.PolicyPath, p.Name);
                }
                else
                {
                    favorites.RemoveFavorite(p.PolicyPath, p.Name);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("HandlePackageFavorites: Got an excpetion trying to update favorites, package was: [{0}], exception was: [{1}]", p.Name, ex.Message);
            }
        }
        /// <summary>
        /// The animation always starts from 0, so it replaces the end value held by an earlier
        /// fade-out.
        /// </summary>
        private void FadeInControl(FrameworkElement ctrl)
        {
            DoubleAnimation anim = new DoubleAnimation() { From = 0.0, To = 1.0, Duration = TimeSpan.FromMilliseconds(300) };
            ctrl.BeginAnimation(FrameworkElement.OpacityProperty, anim);
            ctrl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Visibility is set at once, so the element is collapsed as the animation starts. The
        /// animation holds Opacity at 0 after it ends, until the next fade-in replaces it.
        /// </summary>
        private void FadeOutControl(FrameworkElement ctrl)
        {
            DoubleAnimation anim = new DoubleAnimation() { From = 1.0, To = 0.0, Duration = TimeSpan.FromMilliseconds(300) };
            ctrl.BeginAnimation(FrameworkElement.OpacityProperty, anim);
            ctrl.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Marks the wheel event on a ListBox as handled so the list box does not scroll itself. It
        /// then raises a new MouseWheel event with the same delta on the list box's logical parent,
        /// so an enclosing scroller moves instead.
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ListBox && e.Handled == false)
            {
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                eventArg.RoutedEvent = MouseWheelEvent;
                eventArg.Source = sender;
                var parent = (sender as Control).Parent as UIElement;
                parent.RaiseEvent(eventArg);
            }
        }
    }
}
