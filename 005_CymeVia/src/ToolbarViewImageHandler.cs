using System.ComponentModel;

namespace CymeVia
{
    /// <summary>
    /// The toolbar's view switch, kept as a resource of MainGrid: ToolbarViewImage is set to the
    /// current view's name ("DetailsView" or "TileView") and read back as that view's icon; the
    /// dropdown offers the other view, whose name ViewTypeSelectedView gives.
    /// </summary>
    public class ToolbarViewImageHandler : INotifyPropertyChanged
    {
        private const string ImageFolder = "pack://application:,,,/CymeVia;component/Images/";
        private string _currentView = "DetailsView";

        public event PropertyChangedEventHandler PropertyChanged;

        public string ToolbarViewImage
        {
            get { return ImageFolder + _currentView + ".png"; }
            set
            {
                _currentView = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            }
        }

        /// <summary>
        /// The icon of the view the dropdown offers; setting it (to any value) only makes bindings
        /// read it again.
        /// </summary>
        public string ViewTypeDropdownImage
        {
            get { return ImageFolder + ViewTypeSelectedView + ".png"; }
            set { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ViewTypeDropdownImage")); }
        }

        public string ViewTypeSelectedView
        {
            get { return _currentView == "DetailsView" ? "TileView" : "DetailsView"; }
        }
    }
}
