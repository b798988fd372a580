using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace CymeVia
{
    /// <summary>
    /// Holds the collection of categories based on the packages
    /// </summary>
    public class CategoryCollection
    {
        private static MTObservableCollection<Category> _categories = new MTObservableCollection<Category>();

        public static ICollectionView Categories
        {
            get { return CollectionViewSource.GetDefaultView(_categories); }
        }

        /// <summary>
        /// Add a category
        /// </summary>
        /// <param name="c"></param>
        public static void Add(Category c)
        {
            // Names are unique: a category whose Name is already present is dropped, and the first
            // one added is kept.
            if (_categories.Count <= 0)
                _categories.Add(c);
            else
            {
                Category foundCategory = _categories.FirstOrDefault(e => e.Name == c.Name);
                if (foundCategory == null)
                    _categories.Add(c);
            }
        }

        /// <summary>
        /// Orders by Category.CompareTo; an empty list returns at once.
        /// </summary>
        public static void Sort()
        {
            if (_categories == null || _categories.Count() < 1)
                return ;

            // Call the sort on the underlying implementation (_categories)
            _categories.Sort((a, b) => a.CompareTo(b));
        }

        // Clear the category list
        public static void Clear()
        {
            _categories.Clear();
        }

		// create a new instance of the underlying _categories collection just for unit testing
        public static void UnitTestReset()
        {
            _categories = null;
            _categories = new MTObservableCollection<Category>();
        }
    }
}
