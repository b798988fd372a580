using System;
using System.Windows.Data;
using System.ComponentModel;

namespace CymeVia
{
    /// <summary>
    /// Used to bind the CategoryCollection to the UI
    /// Contains methods required for the bind
    /// </summary>
    internal class CategoryList
    {
        private static ICollectionView _iCollectionView;
        /// <summary>
        /// Called by the EventHandler to grab the Category collection as
        /// an ICollectionView interface object.
        /// </summary>
        /// <returns>ICollectionView</returns>
        public ICollectionView GetCategoryList()
        {
            // Categories is already a view, so this returns that shared view and keeps it for
            // Refresh.
            _iCollectionView = CollectionViewSource.GetDefaultView(CategoryCollection.Categories);

            return _iCollectionView;
        }
        
        /// <summary>
        /// GetCategoryList must run first, since it sets the view refreshed here.
        /// </summary>
        internal static void Refresh()
        {
            _iCollectionView.Refresh();
        }
    }
}
