using System;
using System.ComponentModel;
using System.Windows.Data;

namespace CymeVia
{
    internal class DeployList
    {
        private static ICollectionView _iCollectionView;
        /// <summary>
        /// Called by the EventHandler to grab the Category collection as
        /// an ICollectionView interface object.
        /// </summary>
        /// <returns>ICollectionView</returns>
        public ICollectionView GetDeployList()
        {
            // Items is already a view, so this returns that shared view and keeps it for Refresh,
            // which needs this call first.
            _iCollectionView = CollectionViewSource.GetDefaultView(DeployCollection.Items);

            return _iCollectionView;
        }
        
        internal static void Refresh()
        {
            _iCollectionView.Refresh();
        }
    }
}
