using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace CymeVia
{
    /// <summary>
    /// Holds the collection of DeployPackage applications that 
    /// are being installed.  They are bound to maintain the list order
    /// and they are used to assist the progress bar.
    /// </summary>
    public class DeployCollection
    {
        /// <summary>
        /// Static, so every DeployCollection instance shares one queue, and the order of additions
        /// is the display order.
        /// </summary>
        private static MTObservableCollection<DeployPackage> _items = new MTObservableCollection<DeployPackage>();

        public static ICollectionView Items
        {
            get { return CollectionViewSource.GetDefaultView(_items); }
        }

        /// <summary>
        /// Adds a _selected_ item to the collection
        /// </summary>
        /// <param name="c"></param>
        public void Add(DeployPackage c)
        {
            _items.Add(c);
        }

        /// <summary>
        /// Clears the selection collection
        /// </summary>
        public void Clear()
        {
            _items.Clear();
        }

        /// <summary>
        /// Removing a package that is not queued leaves the list unchanged.
        /// </summary>
        public void Remove(DeployPackage pkg)
        {
            _items.Remove(pkg);
        }

        internal int Count
        {
            get
            {
                return _items.Count;
            }
        }

        /// <summary>
        /// Returns null for an out-of-range index instead of throwing, including when the queue is
        /// empty.
        /// </summary>
        internal DeployPackage Get(int index)
        {
            if (index >= 0 && index < _items.Count)
                return _items[index];
            else
                return null;
        }
    }
}
