/*
 * Decides which packages the launchpad view shows and in what order. GetLaunchpadList takes the
 * default view of ItemCollection.Packages, installs LaunchpadViewFilter as its filter and applies
 * the current sort. It must run before the static Sort or Refresh, which use the stored view. The
 * static Enable flags pick which kinds of package pass, and the category set and search text then
 * narrow them further.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using CyviVia.ManagementSuite.Data;
using PolicyData;

namespace CymeVia
{
    internal class LaunchpadList
    {
        #region Properties

        /// <summary>
        /// The Enable flags choose which kinds of package LaunchpadViewFilter lets through. With
        /// all of them false, the view shows nothing.
        /// </summary>
        internal static Boolean EnableAppView { get; set; }
        internal static Boolean EnableInstalledView { get; set; }

        internal static Boolean EnableLinkView { get; set; }

        internal static Boolean EnableDocView { get; set; }
        internal static Boolean EnableInstalledAppView { get; set; }
        internal static Boolean EnableNotInstalledAppView { get; set; }
        internal static Boolean EnableRecommendedView { get; set; }
        internal static Boolean EnableFavoritesView{ get; set; }
        internal static Boolean EnableOptionalView { get; set; }
        
        private static ICollectionView _iCollectionView = null;
        /// <summary>
        /// Used as a set of category names in which only the keys matter. An empty table means no
        /// category restriction.
        /// </summary>
        private static Hashtable _categoryFilters = new Hashtable();

        #endregion // Properites

        /// <summary>
        /// Although this is an instance constructor, it resets the shared static search and sort
        /// state to empty search text and Name ascending.
        /// </summary>
        public LaunchpadList()
        {
            SearchText = string.Empty;
            SortFieldName = "Name";
            SortDirection = ListSortDirection.Ascending;
        }

        static void CreateSearchableCollection(Package p, Action<string> addOption)
        {
            // An exception ends the collection at the point where it happened. Fields already
            // passed to addOption stay, and the package is searched on those alone.
            try
            {
                Action<string> addIfNotEmpty = (s) =>
                {
                    if (!s.IsNullOrEmpty())
                        addOption(s);
                };
                
                // Name
                addIfNotEmpty(p.Name);

                // Needed for docs
                addIfNotEmpty(p.Description);

                // Needed for all the various combinations
                // of apps/links/docs to be sorted properly
                addIfNotEmpty(p.DisplayableType);

                // Needed for all the various combinations
                // of optional/required to be sorted properly
                addIfNotEmpty(p.DisplayablePolType);

                // Needed for all the various combinations
                // of installed/not-installed/updateavail to be sorted properly
                addIfNotEmpty(p.DisplayableStatus);

                addIfNotEmpty(p.DisplayableLastRun);

                addIfNotEmpty(p.Cat);
                addIfNotEmpty(p.Vendor);
                addIfNotEmpty(p.EstDownloadTime);
                addIfNotEmpty(p.EstInstallTime);
                addIfNotEmpty(p.RebootRequired);

                // Tags are split on commas without trimming. So "a,,b" adds a and b, and "a, b"
                // adds " b" with its leading space.
                p.Tags.Split(',').ForEach((t) =>
                    {
                        addIfNotEmpty(t);     // Tags
                    });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Needs SearchText to be non-null, which the constructor and ClearSearchCriteria ensure.
        /// Empty text lets every package through.
        /// </summary>
        static Boolean ApplySearchFilter(Package pkg)
        {
            if (SearchText.Length > 0)
            {
                // create a list of Searchable fields
                var searchableFields = new List<string>();

                CreateSearchableCollection(pkg, (item) =>
                {
                    searchableFields.Add(item);
                });

                // search the fields for the search text in a not case-sensitive way
                return searchableFields.Any(item => item.ContainsIgnoreCase(SearchText));
            }

            return true;
        }

        internal static Boolean ApplyCategoryAndSearchFilter(Package pkg)
        {
            // When any category is selected, the package's Cat must be one of them and the search
            // must also match.
            if (_categoryFilters.Count > 0)
            {
                return _categoryFilters.ContainsKey(pkg.Cat) && ApplySearchFilter(pkg);
            }

            return ApplySearchFilter(pkg);
        }

        #region SearchText
        internal static String SearchText { private get; set; }
        internal static void AddCategoryFilter(String category)
        {
            // Setting the key rather than adding it makes a repeated add harmless.
            _categoryFilters[category] = 0;
        }

        internal static void RemoveCategoryFilter(String category)
        {
            _categoryFilters.Remove(category);
        }

        internal static void RemoveAllCategoryFilters()
        {
            _categoryFilters.Clear();
        }

        internal static void Refresh()
        {
            // Needs GetLaunchpadList to have stored the view first. Call it after flags,
            // categories or search text change so the filter is applied again.
            _iCollectionView.Refresh();
        }

        internal static void ClearSearchCriteria()
        {
            SearchText = string.Empty; // Search text
        }
        #endregion

        #region Sort
        internal static void Sort()
        {
            // Replaces any earlier sort, so the view is ordered only by the current field and
            // direction.
            _iCollectionView.SortDescriptions.Clear();
            _iCollectionView.SortDescriptions.Add(new SortDescription(SortFieldName, SortDirection));
        }

        internal static String SortFieldName { get; set; }

        internal static ListSortDirection SortDirection { get; set; }
        #endregion

        public ICollectionView GetLaunchpadList()
        {
            _iCollectionView = CollectionViewSource.GetDefaultView(ItemCollection.Packages);
            // The filter is an instance method, so the view holds a reference to this
            // LaunchpadList and calls it for every item.
            _iCollectionView.Filter = new Predicate<object>(LaunchpadViewFilter);

            Sort();

            return _iCollectionView;
        }

        internal static bool FilterInstallStatus(Package pkg)
        {
            // Docs are hidden only when the not-installed view is on alone. Apps and links are
            // hidden when exactly one of the two install views is on and the package's state does
            // not match it. With both views on or neither, everything passes.
            if (Package.PackageType.Doc == pkg.Type)
            {
                // Docs - Not Installed && !EnableInstalledAppView
                if (EnableNotInstalledAppView && !EnableInstalledAppView)
                    return false;

                // Docs - Installed
                if (EnableInstalledAppView)
                    return true;
            }
            else
            {
                // Apps and Links - Installed
                if (EnableInstalledAppView && !EnableNotInstalledAppView && !pkg.IsInstalled)
                    return false;

                // Apps - Not Installed
                if (EnableNotInstalledAppView && !EnableInstalledAppView && pkg.IsInstalled)
                    return false;
            }

            return true;
        }

        internal static bool FilterPolType(Package pkg)
        {
            // With neither policy view on, every package passes. Otherwise the package must match
            // an enabled policy type.
            if (!EnableRecommendedView && !EnableOptionalView)
                return true;

            // Recommended
            if (EnableRecommendedView && pkg.PolType == PolicyOperationMode.Recommended)
                return true;

            // Optional
            if (EnableOptionalView && pkg.PolType == PolicyOperationMode.Optional)
                return true;

            return false;
        }

        private Boolean IsAllowedType(Package.PackageType type)
        {
            // Counts these four types as applications for the app view, while links and docs have
            // their own flags.
            return (type == Package.PackageType.Package ||
                    type == Package.PackageType.Patch ||
                    type == Package.PackageType.Provisioning ||
                    type == Package.PackageType.Installer);
        }

        private Boolean LaunchpadViewFilter(object viewItem)
        {
            if (viewItem is Package)
            {
                Package tViewItem = viewItem as Package;

                // A package is shown when any enabled flag matches it and it also passes the
                // category and search filters. A package that matches no enabled flag, or an item
                // that is not a Package, is hidden.
                if (EnableFavoritesView && tViewItem.IsFavorite)
                    return ApplyCategoryAndSearchFilter(tViewItem);

                if (EnableAppView && IsAllowedType(tViewItem.Type))
                    return ApplyCategoryAndSearchFilter(tViewItem);

                if (EnableLinkView && tViewItem.Type == Package.PackageType.Link)
                    return ApplyCategoryAndSearchFilter(tViewItem);

                if (EnableDocView && tViewItem.Type == Package.PackageType.Doc)
                    return ApplyCategoryAndSearchFilter(tViewItem);

                if (EnableRecommendedView && tViewItem.PolType == PolicyOperationMode.Recommended)
                    return ApplyCategoryAndSearchFilter(tViewItem);

                if (EnableOptionalView && tViewItem.PolType == PolicyOperationMode.Optional)
                    return ApplyCategoryAndSearchFilter(tViewItem);
            }

            return false;
        }
    }
}
