using System.IO;

namespace IxneVo
{
    /// <summary>
    /// Per-tool settings used both to start an external program and to load a plugin library.
    /// </summary>
    public class HostParams
    {
        private string _Apptext;
        /// <summary>
        /// Text to show on the portal for the application
        /// </summary>
        public string AppText
        {
            get { return _Apptext; }
            set { _Apptext = value; }
        }

        private string _ToolTip;
        /// <summary>
        /// Text that shows when hovering over the button with the mouse
        /// </summary>
        public string ToolTip
        {
            get { return _ToolTip; }
            set { _ToolTip = value; }
        }

        private string _ImagePath;
        /// <summary>
        /// Path to the Icon/image file
        /// </summary>
        public string ImagePath
        {
            get { return _ImagePath; }
            set { _ImagePath = value; }
        }

        private string _ProgramFileFullPath;
        /// <summary>
        /// The full path to the main program to launch/include if it's 
        /// a library inside of the portal.  Any directories need to be in quotes if launching
        /// an applet.
        /// </summary>
        public string ProgramFileFullPath
        {
            get { return _ProgramFileFullPath; }
            set
            {
                // A value must not be null. Paths containing the case-sensitive ".exe" after the
                // first character are wrapped in double quotes, e.g. C:\Tools\a b.exe becomes
                // "C:\Tools\a b.exe". ".EXE" is left unquoted.
                _ProgramFileFullPath = value.IndexOf(".exe") > 0 ? $"\"{value}\"" : value;
                // The derived names come from the unquoted value, e.g. C:\Tools\a.exe gives
                // "a.exe" and "a". They change only through this setter.
                _ProgramEXE = Path.GetFileName(value);
                _ProgramEXENoExtension = Path.GetFileNameWithoutExtension(value);
            }
        }

        private string _ProgramFileParams;
        /// <summary>
        /// Command line parameters to include when launching the program
        /// </summary>
        public string ProgramFileParams
        {
            get { return _ProgramFileParams; }
            set { _ProgramFileParams = value; }
        }

        private string _ProgramEXE;
        public string ProgramEXE
        {
            get { return _ProgramEXE; }
        }

        private string _ProgramEXENoExtension;
        public string ProgramEXENoExtension
        {
            get { return _ProgramEXENoExtension; }
        }

        /// <summary>
        /// The full name of the class to create when the library is added into the portal manager,
        /// normally is :  typeof(PluginName.PluginClass).
        /// </summary>
        public string ClassName { get; set; }

        /// <summary>
        /// Property inherited from hosted application for Jammer to show fav's
        /// </summary>
        public bool ShowFavorites { get; set; }

        /// <summary>
        /// Property inherited from hosted application for Jammer to show custom background for Selfservice
        /// </summary>
        public string ApplicationBackground { get; set; }

        /// <summary>
        /// Property inherited from hosted application for Jammer to value for 'autoopensearch to navigate to path
        /// </summary>
        public bool AutoOpenSearch { get; set; }

        /// <summary>
        /// Property inherited from hosted application for Jammer to value for 'DefaultViewType to navigate to path
        /// </summary>
        public string DefaultViewType { get; set; }
    }
}
