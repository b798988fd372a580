using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;
using System.Windows;

namespace CymeVia
{
    internal class MTObservableCollection<T> : ObservableCollection<T>
    {
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Each subscriber is handled on its own terms. A DispatcherObject target on another thread
        /// gets a queued Reset instead of the original args, because the list may change again
        /// before it runs. All other handlers are called directly on the raising thread.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            var eh = CollectionChanged;
            if (eh != null)
            {
                foreach (NotifyCollectionChangedEventHandler nh in eh.GetInvocationList())
                {
                    var dpo = nh.Target as DispatcherObject;
                    if (dpo != null)
                    {
                        var dispatcher = dpo.Dispatcher;
                        if (dispatcher != null && !dispatcher.CheckAccess())
                        {
                            dispatcher.BeginInvoke((Action)(() => nh.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset))), DispatcherPriority.DataBind);
                            continue;
                        }
                    }

                    nh.Invoke(this, e);
                }
            }
        }

        /// <summary>
        /// Puts the items in the order the comparison gives, moving each into place so that
        /// subscribers see Move changes.
        /// </summary>
        public void Sort(Comparison<T> comparison)
        {
            var sorted = new List<T>(this);
            sorted.Sort(comparison);
            for (int i = 0; i < sorted.Count; i++)
            {
                // Items before i are in place, so the search starts at i (equal items stay apart).
                int oldIndex = i;
                while (!Equals(this[oldIndex], sorted[i]))
                    oldIndex++;
                if (oldIndex != i)
                    Move(oldIndex, i);
            }
        }
    }
}
