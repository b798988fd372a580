/*
 * A multi-value converter shows a column header's sort arrow only when the header text equals
 * LaunchpadList's current sort field and the arrow's parameter matches the current sort direction.
 * A ListView subclass toggles those arrows when a header is clicked and hides the arrows of the
 * previously clicked column. For the instance named "LaunchpadListView" it also pushes the field
 * name and direction into LaunchpadList and calls its Sort. It mirrors selection changes into each
 * Package's IsSelected flag, notifies MainGrid, and splits selected items into lists by package
 * type. Helpers walk the visual tree down by name and up by type, and hit-test a point to find the
 * item under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;

namespace CymeVia
{
    #region Column Header Ascending/Descending Converter
    internal class ColumnHeaderSortIndicatorConverter : System.Windows.Data.IMultiValueConverter
    {
        #region IMultiValueConverter Members

        /// <summary>
        /// values[0] must be the header's TextBlock, and its text is compared with the static sort
        /// field. For example, with SortFieldName "Name" and direction Ascending, the arrow bound
        /// with parameter "ascend" gets Visible and the one with "descend" gets Collapsed; headers
        /// for any other field get Collapsed for both.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((values[0] as TextBlock).Text == LaunchpadList.SortFieldName)
            {
                if ((LaunchpadList.SortDirection == ListSortDirection.Ascending &&
                     parameter.ToString() == "ascend") ||
                    (LaunchpadList.SortDirection == ListSortDirection.Descending &&
                     parameter.ToString() == "descend"))
                {
                    // The polygon is captured only once, from the first visible arrow that comes
                    // with a second bound value; later evaluations never replace it.
                    // ColumHeaderClicked relies on this slot to hide the arrow that was shown for
                    // the initial sort.
                    if (LaunchpadListView.InstalledColNameAscendIndicator == null && values.Count() > 1)
                    {
                        LaunchpadListView.InstalledColNameAscendIndicator = values[1] as Polygon;
                    }

                    return Visibility.Visible;
                }
            }

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding is one-way, so converting back is not supported.
            throw new NotSupportedException();
        }

        #endregion
    }
    #endregion Converter

    /// <summary>
    /// Provides customized mouse selection with picking support.
    /// </summary>
    internal class LaunchpadListView : ListView
    {
        #region Private Types/Enums

        private enum ColumnType
        {
            Desc = 0,
            Status,
            PolType,
            LastRun,

        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Static, so it is shared by every LaunchpadListView. The converter fills it, and the
        /// first header click on the instance named "LaunchpadListView" hides it.
        /// </summary>
        internal static Polygon InstalledColNameAscendIndicator
        {
            get;
            set;
        }

        /// <summary>
        /// Hidden on the first header click of any instance whose Name is not "LaunchpadListView".
        /// </summary>
        internal static Polygon NotinstalledColNameAscendIndicator
        {
            get;
            set;
        }

        #endregion Public Properties

        #region Member variables

        /// <summary>
        /// These are the arrows of the column this instance last sorted. They are null until the
        /// first click and are used to hide that column's arrows when a different column is
        /// clicked.
        /// </summary>
        private Polygon _ascendIndicator;
        private Polygon _descendIndicator;

        #endregion Member variables

        #region Constructor

        public LaunchpadListView()
        {
        }
        #endregion

        #region WPF Helpers

        /// <summary>
        /// Depth-first search that checks each child before recursing into it. It returns the first
        /// descendant of type T whose FrameworkElement.Name equals name, or null if depObj is null
        /// or nothing matches.
        /// </summary>
        T FindVisualChild<T>(DependencyObject depObj, string name) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T && child is FrameworkElement &&
                                        (child as FrameworkElement).Name == name)
                        return (T)child;

                    T childItem = FindVisualChild<T>(child, name);
                    if (childItem != null) return childItem;
                }
            }
            return null;
        }

        #endregion WPF Helpers

        #region Column Header Clicked

        /// <summary>
        /// Maps the header text to the property name LaunchpadList sorts by; the comparison is
        /// against UIStrings values, not literals. Unmatched text yields an empty string.
        /// </summary>
        string GetSortFieldFromColName(string colName)
        {
            if (colName == CymeVia.Resources.UIStrings.Name)
            {
                return "Name";
            }
            else if (colName == CymeVia.Resources.UIStrings.Type)
            {
                return "DisplayableType";
            }
            else if (colName == CymeVia.Resources.UIStrings.Description)
            {
                return "Description";
            }
            else if (colName == CymeVia.Resources.UIStrings.Status)
            {
                return "DisplayableStatus";
            }
            else if (colName == CymeVia.Resources.UIStrings.PolicyOperationMode)
            {
                return "DisplayablePolType";
            }
            else if (colName == CymeVia.Resources.UIStrings.LastRun)
            {
                return "DisplayableLastRun";
            }
            else if (colName == CymeVia.Resources.UIStrings.Favorites)
            {
                return "IsFavorite";
            }

            return string.Empty;
        }

        /// <summary>
        /// The first click on a column shows its ascend arrow, because both arrows start hidden,
        /// and sorts Ascending. A second click on the same column flips to descend and sorts
        /// Descending. Clicking another column hides the old column's arrows, and the new column
        /// starts Ascending unless its ascend arrow is already visible.
        /// </summary>
        internal void ColumHeaderClicked(GridViewColumnHeader colHeader)
        {
            if (colHeader.Column.Header != null)
            {
                string strColName = colHeader.Column.Header.ToString();
                Border border = FindVisualChild<Border>(colHeader, "ColumnHeaderBorder");

                // A header whose template lacks a Border named "ColumnHeaderBorder" is ignored.
                if (border == null)
                {
                    return;
                }

                // The border must contain both named polygons, because their Visibility is read
                // and set unconditionally below.
                Polygon sortAscend = FindVisualChild<Polygon>(border, "SortAscending");
                Polygon sortDescend = FindVisualChild<Polygon>(border, "SortDescending");

                //Hiding the ascend and descend indicators for previously sorted columns.
                if (_ascendIndicator != null && _ascendIndicator != sortAscend)
                {
                    // Only the ascend arrows are compared, because both fields are always assigned
                    // together at the end of this method.
                    _ascendIndicator.Visibility = Visibility.Hidden;
                    _descendIndicator.Visibility = Visibility.Hidden;
                }

                //If the column is already sorted ascending then toggle to descend.
                if (sortAscend.Visibility == Visibility.Visible)
                {
                    sortAscend.Visibility = Visibility.Hidden;
                    sortDescend.Visibility = Visibility.Visible;
                }
                else//otherwise make the ascend visible
                {
                    sortAscend.Visibility = Visibility.Visible;
                    sortDescend.Visibility = Visibility.Hidden;
                }

                // Only the instance with this exact Name drives LaunchpadList sorting; other
                // instances only toggle their arrows. The direction is taken from the arrow state
                // just set.
                if (this.Name == "LaunchpadListView")
                {
                    LaunchpadList.SortFieldName = GetSortFieldFromColName(strColName);

                    if (sortAscend.Visibility == Visibility.Visible)
                    {
                        LaunchpadList.SortDirection = ListSortDirection.Ascending;
                    }
                    else
                    {
                        LaunchpadList.SortDirection = ListSortDirection.Descending;
                    }

                    LaunchpadList.Sort();
                }

                // A null field means this is the first click on this instance. The arrow the
                // converter showed for the initial sort was never stored here, so it would not be
                // hidden by the step above and is hidden explicitly.
                if (_ascendIndicator == null)
                {
                    if (this.Name == "LaunchpadListView")
                    {
                        if (InstalledColNameAscendIndicator != null)
                        {
                            InstalledColNameAscendIndicator.Visibility = Visibility.Hidden;
                        }
                    }
                    else
                    {
                        if (NotinstalledColNameAscendIndicator != null)
                        {
                            NotinstalledColNameAscendIndicator.Visibility = Visibility.Hidden;
                        }
                    }
                }

                // Remembered so the next click on a different column can hide these arrows.
                _ascendIndicator = sortAscend;
                _descendIndicator = sortDescend;
            }
        }

        #endregion Column Header Clicked

        #region Item Selection

        /// <summary>
        /// Compares each selected item, cast to Package, against pkg and stops at the first match.
        /// </summary>
        public bool IsPkgSelected(Package pkg)
        {
            foreach (object o in SelectedItems)
            {
                if ((o as Package) == pkg)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every added and removed item is cast directly to Package, so items must be Packages. The
        /// flags are updated before the base call, so SelectionChanged handlers already see them,
        /// and MainGrid is told last with the same event args.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            foreach (object o in e.AddedItems)
            {
                ((Package)o).IsSelected = true;
            }

            foreach (object o in e.RemovedItems)
            {
                ((Package)o).IsSelected = false;
            }

            base.OnSelectionChanged(e);

            MainGrid.MainGridInstance.EnableLaunch(e);
        }
        #endregion Selection        

        #region Private Methods

        /// <summary>
        /// Skips selected items whose container has not been generated. It returns true at the
        /// first selected item of type Package whose first ContentPresenter holds a Package.
        /// </summary>
        private bool HasCheckedPackage()
        {
            foreach (object o in SelectedItems)
            {
                ListViewItem container = (ItemContainerGenerator.ContainerFromItem(o) as ListViewItem);
                if (container == null) continue;

                if ((container.Content as Package).Type != Package.PackageType.Package) continue;
                ContentPresenter item = MainGrid.FindVisualChild<ContentPresenter>(container);

                if (item == null || !(item.Content is Package)) continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Assigns the row style only when none is set. If the "DetailedItemContainerStyle"
        /// resource is missing or not a Style, the cast yields null.
        /// </summary>
        private void SetItemContainerStyle()
        {
            if (ItemContainerStyle == null)
            {
                Style rowStyle = MainGrid.MainGridInstance.Resources["DetailedItemContainerStyle"] as Style;
                ItemContainerStyle = rowStyle;
            }
        }

        #endregion Private Methods

        #region Internal Public Method

        /// <summary>
        /// This is read only in OnApplyTemplate, so EnableHorizonalScrollbar must be called before
        /// the template is applied; a later call has no effect until the template is applied again.
        /// </summary>
        private bool _enableHorizontalScrollBar;
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            ScrollViewer scrollViewer = MainGrid.FindVisualChild<ScrollViewer>(this);
            if (scrollViewer != null)
                scrollViewer.HorizontalScrollBarVisibility = _enableHorizontalScrollBar ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        }

        internal void EnableHorizonalScrollbar(bool bEnable)
        {
            _enableHorizontalScrollBar = bEnable;
        }

        /// <summary>
        /// Views that are not GridViews are left alone. For a GridView only the item container
        /// style is set.
        /// </summary>
        internal void BuildDetailViewColumns(ViewBase view)
        {
            if (!(view is GridView))
            {
                return;
            }

            SetItemContainerStyle();
        }

        internal bool HasItemSelected()
        {
            return (SelectedItems.Count > 0);
        }

        /// <summary>
        /// Five package types count as launchable apps; every other type returns false.
        /// </summary>
        bool IsAllowedApp(Package.PackageType type)
        {
            switch (type)
            {
                case Package.PackageType.Patch: 
                case Package.PackageType.Installer:
                case Package.PackageType.AV:
                case Package.PackageType.ChangeSettings:
                case Package.PackageType.Reboot:
                    return true;
            }

            return false;

        }

        /// <summary>
        /// Only selected items with a generated container are considered, so a selected item whose
        /// container does not exist is left out. The returned Package comes from the first
        /// ContentPresenter inside the container, and the list keeps SelectedItems order.
        /// </summary>
        internal List<Package> GetSelectedApps()
        {
            List<Package> selectedPackages = new List<Package>();

            foreach (object o in SelectedItems)
            {
                ListViewItem container = (ItemContainerGenerator.ContainerFromItem(o) as ListViewItem);

                if (container != null)
                {
                    Package.PackageType type = (container.Content as Package).Type;

                    if ((container.Content is Package) && IsAllowedApp(type))
                    {
                        ContentPresenter item = MainGrid.FindVisualChild<ContentPresenter>(container);

                        if (item != null)
                        {
                            Package pkg = item.Content as Package;

                            if (pkg != null)
                            {
                                selectedPackages.Add(pkg);
                            }
                        }
                    }
                }
            }

            return selectedPackages;
        }

        /// <summary>
        /// Same container walk as GetSelectedApps, but it keeps only the Package and Provisioning
        /// types.
        /// </summary>
        internal List<Package> GetSelectedPackages()
        {
            List<Package> selectedPackages = new List<Package>();

            foreach (object o in SelectedItems)
            {
                ListViewItem container = (ItemContainerGenerator.ContainerFromItem(o) as ListViewItem);

                if (container != null)
                {
                    Package.PackageType type = (container.Content as Package).Type;

                    if (container.Content is Package)
                    {
                        if (type == Package.PackageType.Package || type == Package.PackageType.Provisioning)
                        {
                            ContentPresenter item = MainGrid.FindVisualChild<ContentPresenter>(container);

                            if (item != null)
                            {
                                Package pkg = item.Content as Package;

                                if (pkg != null)
                                {
                                    selectedPackages.Add(pkg);
                                }
                            }
                        }
                    }
                }
            }

            return selectedPackages;
        }

        /// <summary>
        /// Same container walk again, keeping only Link and Doc items.
        /// </summary>
        internal List<Package> GetSelectedNonPackageItems()
        {
            List<Package> selectedLinkDocs = new List<Package>();

            foreach (object o in SelectedItems)
            {
                ListViewItem container = (ItemContainerGenerator.ContainerFromItem(o) as ListViewItem);

                if (container == null) continue;

                Package.PackageType type = (container.Content as Package).Type;

                if (container.Content is Package)
                {
                    if (type == Package.PackageType.Link || type == Package.PackageType.Doc)
                    {
                        ContentPresenter item = MainGrid.FindVisualChild<ContentPresenter>(container);
                        
                        if (item != null)
                        {
                            Package pkg = item.Content as Package;

                            if (pkg != null)
                            {
                                selectedLinkDocs.Add(pkg);
                            }
                        }
                    }
                }
            }

            return selectedLinkDocs;
        }

        /// <summary>
        /// Clears MouseIsOver on every item, not just the selected ones. Clearing SelectedItems
        /// then raises SelectionChanged, so OnSelectionChanged resets each IsSelected flag.
        /// </summary>
        internal void UnselectAllPackages()
        {
            foreach (var pkg in ItemContainerGenerator.Items.Cast<Package>())
            {
                pkg.MouseIsOver = false;
            }

            SelectedItems.Clear();
        }

        /// <summary>
        /// Returns a deferred cast over the items, so it reflects the items at the time it is
        /// enumerated.
        /// </summary>
        public IEnumerable<Package> GetAllPackages()
        {
            return ItemContainerGenerator.Items.Cast<Package>();
        }

        #endregion

        /// <summary>
        /// Recurses up the visual parents and returns the nearest ancestor of type T, never `from`
        /// itself. It returns null when the root is reached without a match.
        /// </summary>
        internal T FindParent<T>(DependencyObject from) where T : class
        {
            T parent = default(T);

            DependencyObject depParent = VisualTreeHelper.GetParent(from);

            if (depParent is T)
            {
                parent = depParent as T;
            }
            else if (depParent != null)
            {
                parent = FindParent<T>(depParent);
            }

            return parent;
        }

        /// <summary>
        /// pt is relative to this list. The result is null when nothing is selected, when nothing
        /// is hit, or when the hit element is not inside a ListViewItem. Otherwise it is the
        /// Package under the point, which need not be the selected item.
        /// </summary>
        internal Package HitTestForExecute(Point pt)
        {
            Package execPackage = null;
            if (SelectedItem != null)
            {
                ListViewItem container = (ItemContainerGenerator.ContainerFromItem(SelectedItem) as ListViewItem);
                HitTestResult result = VisualTreeHelper.HitTest(this, pt);
                ListViewItem listviewItem = result == null ? null : FindParent<ListViewItem>(result.VisualHit);
                if (listviewItem == null)
                    return execPackage;
                execPackage = listviewItem.Content as Package;
            }
            return execPackage;
        }
    }
}
