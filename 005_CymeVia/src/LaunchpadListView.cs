/*
 * Extends ListView with column-header sorting and with queries over the selected rows. A header
 * click toggles the sort arrows found in that header's template. On the instance named
 * LaunchpadListView, it also passes the field and direction to LaunchpadList and calls Sort. The
 * arrows of the last clicked header are kept in fields, so a click on another header can hide
 * them. Selection changes are copied into each Package's IsSelected flag and then reported to
 * MainGrid. A multi-value converter shows a header arrow when its text and direction match the
 * current sort.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Package = CymeVia.Package;

namespace CymeVia
{
	class LaunchpadListView : ListView
	{
		/// <summary>
		/// Arrows handed over from header templates, so a first click can hide an arrow shown
		/// before this instance tracked any; the converter fills the installed one the first time
		/// it shows a matching arrow.
		/// </summary>
		internal static Polygon InstalledColNameAscendIndicator { get; set; }
		internal static Polygon NotinstalledColNameAscendIndicator { get; set; }

		/// <summary>
		/// Arrows of the header clicked last; both stay null until the first click, and that null
		/// is what makes a click hide the static indicator.
		/// </summary>
		private Polygon _ascendIndicator = null;
		private Polygon _descendIndicator = null;
		/// <summary>
		/// Read only in OnApplyTemplate, so EnableHorizonalScrollbar takes effect only if called
		/// before the template is applied.
		/// </summary>
		private bool _enableHorizontalScrollBar = false;
		

		public LaunchpadListView() : base()
		{

		}

		/// <summary>
		/// Depth-first search below depObj for the first element of type T with the given Name. A
		/// match is returned before its own children are searched; null means no match or a null
		/// depObj.
		/// </summary>
		private T FindVisualChild<T>(DependencyObject depObj, string name) where T : DependencyObject
		{
			if (depObj != null)
			{
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
					if (child != null && child is T && child is FrameworkElement &&
						(child as FrameworkElement).Name == name)
					{
						return (T)child;
					}

					T childItem = FindVisualChild<T>(child, name);
					if (childItem != null)
						return childItem;
				}
			}
			return null;
		}

		/// <summary>
		/// Converts the string based column meta data to its respective sortable database field name
		/// </summary>
		/// <param name="colName">The name of the column as specified by the view model.</param>
		private string GetSortFieldFromColName(string colName)
		{
			if (colName == CymeVia.Resources.UIStrings.Name)
			{
				return "Name";
			}

			if (colName == CymeVia.Resources.UIStrings.Type)
			{
				return "DisplayableType";
			}

			if (colName == CymeVia.Resources.UIStrings.Description)
			{
				return "Description";
			}

			if (colName == CymeVia.Resources.UIStrings.Status)
			{
				return "DisplayableStatus";
			}

			if (colName == CymeVia.Resources.UIStrings.PolicyOperationMode)
			{
				return "DisplayablePolType";
			}

			if (colName == CymeVia.Resources.UIStrings.LastRun)
			{
				return "DisplayableLastRun";
			}
			
			if (colName == CymeVia.Resources.UIStrings.Favorites)
			{
				return "IsFavorite";
			}
			
			// An unmatched header gives an empty field name, which ColumHeaderClicked still passes
			// to LaunchpadList.
			return string.Empty;
		}
		
		/// <summary>
		/// The new direction is read from the arrows' current visibility, so the first click on a
		/// header gives ascending and later clicks alternate between the two.
		/// </summary>
		internal void ColumHeaderClicked(GridViewColumnHeader colHeader)
		{
			if (colHeader.Column.Header == null)
			{
				return;
			}

			string name = colHeader.Column.Header.ToString();

			// The arrows are looked up inside the template border named ColumnHeaderBorder; a
			// header without it is left unchanged.
			Border border = FindVisualChild<Border>(colHeader, "ColumnHeaderBorder");
			if (border == null)
				return;

			Polygon ascendingIndicator = FindVisualChild<Polygon>(border, "SortAscending");
			Polygon descendIndicator = FindVisualChild<Polygon>(border, "SortDescending");

			// Moving to a different header hides both arrows of the previous one, so only one
			// column shows a sort arrow.
			if (_ascendIndicator != null && _ascendIndicator != ascendingIndicator)
			{
				_ascendIndicator.Visibility = System.Windows.Visibility.Hidden;
				_descendIndicator.Visibility = System.Windows.Visibility.Hidden;
			}

			// Example: SortAscending Visible becomes Hidden and SortDescending becomes Visible,
			// which below yields Descending.
			if (ascendingIndicator.Visibility == System.Windows.Visibility.Visible)
			{
				ascendingIndicator.Visibility = System.Windows.Visibility.Hidden;
				descendIndicator.Visibility = System.Windows.Visibility.Visible;
			}
			else
			{
				ascendingIndicator.Visibility = System.Windows.Visibility.Visible;
				descendIndicator.Visibility = System.Windows.Visibility.Hidden;
			}

			// Only the instance named LaunchpadListView drives the shared LaunchpadList sort;
			// other instances only toggle their arrows.
			if (this.Name == "LaunchpadListView")
			{
				LaunchpadList.SortFieldName = GetSortFieldFromColName(name);

				if (ascendingIndicator.Visibility == System.Windows.Visibility.Visible)
				{
					LaunchpadList.SortDirection = ListSortDirection.Ascending;
				}
				else
				{
					LaunchpadList.SortDirection = ListSortDirection.Descending;
				}

				LaunchpadList.Sort();
			}

			// On this instance's first click, the arrow made visible through the static property
			// is hidden, because no field tracks it yet.
			if (_ascendIndicator == null)
			{
				if (this.Name == "LaunchpadListView")
				{
					if (InstalledColNameAscendIndicator != null)
					{
						InstalledColNameAscendIndicator.Visibility = System.Windows.Visibility.Hidden;
					}
				}
				else
				{
					if (NotinstalledColNameAscendIndicator != null)
					{
						NotinstalledColNameAscendIndicator.Visibility = System.Windows.Visibility.Hidden;
					}
				}
			}

			// Remembered so the next click on another header can hide these arrows.
			_ascendIndicator = ascendingIndicator;
			_descendIndicator = descendIndicator;
		}		
		
		/// <summary>
		/// Items that are not a Package become null, so they match only when pkg is null.
		/// </summary>
		public bool IsPkgSelected(Package pkg)
		{
			foreach (var item in SelectedItems)
			{
				Package pkg2 = item as Package;
				
				if(pkg2 == pkg)
				{
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Every added and removed item is cast directly to Package, so a non-Package item throws
		/// here. The flags are set before base raises SelectionChanged, and MainGrid is told last.
		/// </summary>
		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			foreach (var item in e.AddedItems)
			{
				((Package)item).IsSelected = true;
			}

			foreach (var item in e.RemovedItems)
			{
				((Package)item).IsSelected = false;
			}

			base.OnSelectionChanged(e);
			MainGrid.MainGridInstance.EnableLaunch(e);
		}
		
		/// <summary>
		/// Uses DetailedItemContainerStyle from MainGrid's resources only when no style is set, so
		/// a style assigned elsewhere is kept.
		/// </summary>
		private void SetItemContainerStyle()
		{
			if (this.ItemContainerStyle == null)
			{
				var myResourceDictionary = MainGrid.MainGridInstance.Resources;
				
				var style = myResourceDictionary["DetailedItemContainerStyle"] as Style;
				this.ItemContainerStyle = style;
			}
		}

		/// <summary>
		/// The template's ScrollViewer exists only from this point, so the horizontal scrollbar
		/// setting is applied here as Auto or Disabled.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			ScrollViewer sv = MainGrid.FindVisualChild<ScrollViewer>(this);
			
			if (sv != null)
			{
				sv.HorizontalScrollBarVisibility = _enableHorizontalScrollBar ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
			}
		}

		internal void EnableHorizonalScrollbar(bool bEnable)
		{
			_enableHorizontalScrollBar = bEnable;
		}

		/// <summary>
		/// Only a GridView sets the item style; any other view, or null, is ignored.
		/// </summary>
		internal void BuildDetailViewColumns(ViewBase view)
		{
			GridView detailsView = view as GridView;
			
			if (detailsView == null)
			{
				return;
			}

			SetItemContainerStyle();
		}

		internal bool HasItemSelected()
		{
			return this.SelectedItems.Count > 0;
		}

		/// <summary>
		/// True at the first selected row that has a generated container holding a Package-type
		/// item and a ContentPresenter with Package content. Rows whose container isn't generated
		/// return null from ContainerFromItem and are skipped.
		/// </summary>
		private bool HasCheckedPackage()
		{
			foreach (var item in this.SelectedItems)
			{
				ListViewItem lvItem = this.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;

				if (lvItem != null && (lvItem.Content as Package).Type == Package.PackageType.Package)
				{
					ContentPresenter presenter = MainGrid.FindVisualChild<ContentPresenter>(lvItem);

					if (presenter != null && presenter.Content is Package)
					{
						return true;
					}
				}
			}

			return false;
		}
		
		/// <summary>
		/// Five types count as apps; every other type, Link and Doc included, returns false.
		/// </summary>
		private bool IsAllowedApp(Package.PackageType type)
		{
			switch (type)
			{
				case Package.PackageType.Provisioning:
				case Package.PackageType.CatalogItem:
				case Package.PackageType.MSI:
				case Package.PackageType.PatchBundle:
				case Package.PackageType.Package:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// The Package added comes from the row's ContentPresenter, not from SelectedItems. Rows
		/// without a generated container are skipped, so the result can be shorter than the
		/// selection.
		/// </summary>
		internal List<Package> GetSelectedApps()
		{
			List<Package> pkgs = new List<Package>();

			foreach (var item in this.SelectedItems)
			{
				ListViewItem lvItem = this.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
				if(lvItem == null)
				{
					continue;
				}
				
				var package = (lvItem.Content as Package);

					if (!(lvItem.Content is Package))
					{ 
							continue; 
					}
					var myPackageType = package.Type;
					if (IsAllowedApp(myPackageType))
					{
						ContentPresenter presenter = MainGrid.FindVisualChild<ContentPresenter>(lvItem);

						if (presenter != null)
						{
							var pkg = presenter.Content as Package;

							if(pkg != null)
							{
								pkgs.Add(pkg);
							}
						}
					}
				}

			return pkgs;
		}
		
		/// <summary>
		/// Same walk as GetSelectedApps, but it keeps only the Package and Provisioning types.
		/// </summary>
		internal List<Package> GetSelectedPackages()
		{
			List<Package> pkgs = new List<Package>();

			foreach (var item in this.SelectedItems)
			{
				ListViewItem lvItem = this.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
				if(lvItem == null)
				{
					continue;
				}
				
				var package = (lvItem.Content as Package);

				if (!(lvItem.Content is Package))
				{ 
					continue; 
				}

				var myPackageType = package.Type;
				
				if (!(myPackageType == Package.PackageType.Package || myPackageType == Package.PackageType.Provisioning))
				{ 
					continue; 
				}
				
				ContentPresenter presenter = MainGrid.FindVisualChild<ContentPresenter>(lvItem);

				if (presenter != null)
				{
					var pkg = presenter.Content as Package;

					if(pkg != null)
					{
						pkgs.Add(pkg);
					}
				}
			}

			return pkgs;
		}
		
		/// <summary>
		/// Same walk, keeping only Link and Doc items.
		/// </summary>
		internal List<Package> GetSelectedNonPackageItems()
		{
			List<Package> pkgs = new List<Package>();

			foreach (var item in this.SelectedItems)
			{
				ListViewItem lvItem = this.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
				if(lvItem == null)
				{
					continue;
				}
				
				var package = (lvItem.Content as Package);

				if (!(lvItem.Content is Package)) continue;
				var myPackageType = package.Type;
				if (!(myPackageType == Package.PackageType.Link || myPackageType == Package.PackageType.Doc)) continue;
				{
					ContentPresenter presenter = MainGrid.FindVisualChild<ContentPresenter>(lvItem);

					if (presenter != null)
					{
						var pkg = presenter.Content as Package;

						if(pkg != null)
						{
							pkgs.Add(pkg);
						}
					}
				}
			}

			return pkgs;
		}

		/// <summary>
		/// Clears MouseIsOver on every item, not only the selected ones. Clearing SelectedItems
		/// then raises a selection change, and OnSelectionChanged resets each IsSelected.
		/// </summary>
		internal void UnselectAllPackages()
		{
			foreach (var item in this.ItemContainerGenerator.Items.Cast<Package>())
			{ 
			    item.MouseIsOver = false;
            }
			this.SelectedItems.Clear();
		}

		/// <summary>
		/// Deferred sequence; each enumeration reads the current items and throws at the first item
		/// that isn't a Package.
		/// </summary>
		public IEnumerable<Package> GetAllPackages()
		{
			return this.ItemContainerGenerator.Items.Cast<Package>();
		}
		

		/// <summary>
		/// Walks up the visual parents of from, excluding from itself, and returns null once the
		/// root is passed without finding a T.
		/// </summary>
		internal T FindParent<T>(DependencyObject from) where T : class
		{
			T target = null;
			DependencyObject parentObj = VisualTreeHelper.GetParent(from);
			if(parentObj is T)
			{
				target = parentObj as T;
			}
			else if(parentObj != null)
			{
				target = FindParent<T>(parentObj);
			}
			return target;
		}
		
		/// <summary>
		/// pt is in this control's coordinates. The row under it is found by hit testing and
		/// walking up to its ListViewItem. Nothing is returned unless some item is selected, but
		/// the row hit need not be that item.
		/// </summary>
		internal Package HitTestForExecute(Point pt)
		{
			if (SelectedItem != null)
			{
				DependencyObject container = this.ItemContainerGenerator.ContainerFromItem(SelectedItem);

				HitTestResult result = VisualTreeHelper.HitTest(this, pt);
				ListViewItem row = result == null ? null : FindParent<ListViewItem>(result.VisualHit);

				if (row == null)
				{
					return null;
				}
				else
				{
					return row.Content as Package;
				}
			}

			return null;
		}

		private enum ColumnType
		{
			Desc,
			Status,
			PolType,
			LastRun
		}
	}
	/// <summary>
	/// values[0] is a TextBlock whose Text is compared with SortFieldName, and parameter names the
	/// arrow, ascend or descend. Example: field Name, direction Descending, parameter descend gives
	/// Visible; any mismatch gives Collapsed.
	/// </summary>
	class ColumnHeaderSortIndicatorConverter : System.Windows.Data.IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			TextBlock tb = values[0] as TextBlock;
			if (tb.Text == LaunchpadList.SortFieldName)
			{
				if ((LaunchpadList.SortDirection == ListSortDirection.Ascending && parameter.ToString() == "ascend") ||
						(LaunchpadList.SortDirection == ListSortDirection.Descending && parameter.ToString() == "descend"))
				{
					// The first matching arrow passed as values[1] is stored, so a header click
					// can hide it later.
					if (LaunchpadListView.InstalledColNameAscendIndicator == null && values.Count() > 1)
					{
						LaunchpadListView.InstalledColNameAscendIndicator = values[1] as Polygon;
					}

					return Visibility.Visible;
				}
			}

			return Visibility.Collapsed;
		}

		/// <summary>
		/// One-way only; calling it throws.
		/// </summary>
		public System.Object[] ConvertBack(Object value, Type[] targetTypes, Object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
