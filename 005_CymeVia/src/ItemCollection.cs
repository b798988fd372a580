/*
 * Keeps one static collection of Package objects shared by every instance. Add and Clear change
 * it, and Packages exposes its default view for binding.
 */
using System.ComponentModel;
using System.Windows.Data;

namespace CymeVia
{
    internal class ItemCollection
    {
        private static MTObservableCollection<Package> _items = new MTObservableCollection<Package>();

        internal static ICollectionView Packages
        {
            get { return CollectionViewSource.GetDefaultView(_items); }
        }

        internal void Add(Package pkg)
        {
            _items.Add(pkg);
        }

        internal void Clear()
        {
            _items.Clear();
        }
    }
}
