/*
 * Lets a cancel button in the deploy list remove its package from the install queue. The package
 * is found by comparing the clicked button, by reference, with the "DeployItemCancelButton" in
 * each item's data template.
 */
using System.Windows.Controls;

namespace CymeVia
{
    class DeployListView : ListView
    {
        private DeployPackage GetClickedDeployPackage(Button button)
        {
            foreach (var item in this.Items)
            {
                ListViewItem lvi = this.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                ContentPresenter contPresenter = MainGrid.FindVisualChild<ContentPresenter>(lvi);

                if (contPresenter != null)
                {
                    Button lviBtn = contPresenter.ContentTemplate.FindName("DeployItemCancelButton",
                                    contPresenter) as Button;

                    if (lviBtn != null  &&  lviBtn == button)
                    {
                        return lvi.Content as DeployPackage;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A button that belongs to no item does nothing. Stopping a running install and shifting
        /// the queue are left to RemoveFromInstallList.
        /// </summary>
        internal void HandleCancelButtonClicked(Button btn, DeployManager mgr)
        {
            DeployPackage pkg = GetClickedDeployPackage(btn);
            if (pkg != null)
            {
                mgr.RemoveFromInstallList(pkg);
            }
        }
    }
}
