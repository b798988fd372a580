/*
 * Links a list box of category checkboxes to the launchpad's category filters. When a checkbox is
 * clicked, its category comes from its Tag if set. Otherwise each item's container is searched for
 * the checkbox named "CategoryCheckBox" in its template, matched by reference. Checking adds the
 * category name as a filter on LaunchpadList, unchecking removes it, and the list is then
 * refreshed.
 */
using System.Collections.Specialized;
using System.Windows.Controls;

namespace CymeVia
{
    class CategoryCheckList : ListBox
    {
        public CategoryCheckList() : base()
        {
        }

        /// <summary>
        /// Walks every item, takes the presenter inside its container and compares that template's
        /// checkbox with the one clicked. It returns null when no item's checkbox is the same
        /// instance.
        /// </summary>
        private Category GetCategoryFromCheckBox(CheckBox chkBox)
        {
            foreach (var item in Items)
            {
                ListBoxItem lbi = this.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                ContentPresenter contPresenter = MainGrid.FindVisualChild<ContentPresenter>(lbi);

                if (contPresenter != null)
                {
                   CheckBox lbiChkBox =
                             contPresenter.ContentTemplate.FindName("CategoryCheckBox",
                             contPresenter) as CheckBox;

                   if (lbiChkBox != null  &&  lbiChkBox == chkBox)
                    {
                        return lbi.Content as Category;
                    }
                }  
            }
            return null;        
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
        }

        public void CheckBoxClickedHandler(CheckBox chkBox)
        {
            Category category;

            // The Tag is cast straight to Category, so a Tag holding anything else throws rather
            // than falling back to the search.
            if (chkBox.Tag != null)
            {
                category = (Category)chkBox.Tag;
            }
            else
            {
                category = GetCategoryFromCheckBox(chkBox);
            }
            if (category != null)
            {
                // IsChecked is nullable; an indeterminate (null) state counts as unchecked and
                // removes the filter.
                if (chkBox.IsChecked.HasValue && chkBox.IsChecked.Value)
                {
                    LaunchpadList.AddCategoryFilter(category.Name);
                }
                else
                {
                    LaunchpadList.RemoveCategoryFilter(category.Name);
                }
                LaunchpadList.Refresh();
            }
        }
    }
}
