/*
 * Holds one catalogue entry for a WPF launcher view and turns its raw state into display text and
 * images. Status, policy mode, type and last-run time are mapped to UIStrings labels, and
 * GetPkgType parses raw type strings. The hover, favourite and selection setters raise
 * PropertyChanged for themselves and for the visibility flags derived from them, and selection is
 * read from the main grid's launchpad list view. Images come from the logo, then from ImagePath,
 * then from a per-type pack URI. Screenshots load lazily from a cached client policy until
 * FreeScreenshotResources drops them, and both constructors end with Init.
 */
using CyviVia.ManagementSuite.Data;
using CymeVia.Resources;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CymeVia {
    public class Package : INotifyPropertyChanged {

        public enum InstallingStatus { IS_NONE, IS_INSTALLING, IS_DOWNLOAD_START, IS_DOWNLOAD_ENDOK, IS_DOWNLOAD_ENDERROR, IS_DOWNLOAD_ENDCANCELLED }
        public enum PackageType { Unknown, Package, Link, Doc, Patch, Installer, AV, ChangeSettings, Reboot, Provisioning }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The default empty name tells WPF bindings that every property may have changed; the
        /// null-conditional call makes raising safe when nothing has subscribed.
        /// </summary>
        private void NotifyPropertyChanged( string propertyName = "" ) => PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );

        #region Properties
        public int AppUIStatus { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string PolicyPath { get; set; }
        public string LinkPolicyPath { get; set; }
        #endregion

        #region Visible Properties
        /// <summary>
        /// Null parts concatenate as empty strings. The three-argument constructor leaves
        /// Description null, which gives "Name\n".
        /// </summary>
        public string NameAndDesc {
            get {
                return Name + "\n" + Description;
            }
        }
        /// <summary>
        /// Any mode other than the three listed yields an empty string, including the Unknown mode
        /// that Init sets.
        /// </summary>
        public string DisplayablePolType {
            get {
                switch( PolType ) {
                    case PolicyOperationMode.Required:
                        return UIStrings.Required;
                    case PolicyOperationMode.Recommended:
                        return UIStrings.Recommended;
                    case PolicyOperationMode.Optional:
                        return UIStrings.Optional;
                    default:
                        return string.Empty;
                }
            }
        }
        internal PolicyOperationMode PolType { get; set; }
        public string DisplayableStatus {
            get {
                // SUCCESS and COMPLETED share the Complete label. UNKNOWN, the Init default, shows
                // nothing.
                switch( Status ) {
                    case PolicyStatusInfo.InstStatus.SUCCESS:
                    case PolicyStatusInfo.InstStatus.COMPLETED:
                        return UIStrings.Complete;
                    case PolicyStatusInfo.InstStatus.WORKING:
                        return UIStrings.Working;
                    case PolicyStatusInfo.InstStatus.FAILED:
                        return UIStrings.Failed;
                    case PolicyStatusInfo.InstStatus.CANCELED:
                        return UIStrings.Stopped;
                    case PolicyStatusInfo.InstStatus.DEFERED:
                        return UIStrings.Deferred;
                    case PolicyStatusInfo.InstStatus.UNKNOWN:
                    default:
                        return string.Empty;
                }
            }
        }
        internal PolicyStatusInfo.InstStatus Status { get; set; }
        /// <summary>
        /// Matching is exact and case-sensitive, so "msi" or a null string falls to Unknown. This
        /// method only ever returns Link, Provisioning, Doc, Package or Unknown.
        /// </summary>
        internal static PackageType GetPkgType( string type ) {
            switch( type ) {
                case "LINK":
                    return PackageType.Link;
                case "PROVISIONING":
                    return PackageType.Provisioning;
                case "DOCUMENT":
                    return PackageType.Doc;
                case "MSI":
                case "GENERIC_EXE":
                case "BATCH_FILE":
                case "WINDOWS_SCRIPT":
                case "POWERSHELL":
                case "PACKAGE_BUNDLE":
                case "ESWD":
                case "WINDOWS_METRO":
                case "THINSTALL":
                case "WINDOWS_ACTIONS":
                    return PackageType.Package;
                default:
                    return PackageType.Unknown;
            }
        }
        public PackageType Type { get; set; }
        /// <summary>
        /// Provisioning shares the Package label, and Unknown shows an empty string.
        /// </summary>
        public string DisplayableType {
            get {
                switch( Type ) {    
                    case PackageType.Doc:
                        return UIStrings.Doc;
                    case PackageType.Link:
                        return UIStrings.Link;
                    case PackageType.Provisioning:
                        return UIStrings.Package;
                    case PackageType.Package:
                        return UIStrings.Package;
                    case PackageType.AV:
                        return UIStrings.AV;
                    case PackageType.ChangeSettings:
                        return UIStrings.ChangeSettings;
                    case PackageType.Installer:
                        return UIStrings.Installer;
                    case PackageType.Patch:
                        return UIStrings.Patch;
                    case PackageType.Reboot:
                        return UIStrings.Reboot;
                    default:
                        return string.Empty;
                }
            }
        }
        internal DateTime LastRun { get; set; }
        /// <summary>
        /// Init sets LastRun to DateTime.FromBinary(0), which is year 1, so a package that never
        /// ran shows blank. Any time up to the end of 1970 is also hidden. "G" formats as general
        /// date with long time in the current culture.
        /// </summary>
        public string DisplayableLastRun {
            get {
                if( LastRun.Year <= 1970 )
                    return string.Empty;
                else
                    return LastRun.ToString( "G" );
            }
        }
        /// <summary>
        /// Only the four finished states block a run. Any other status, UNKNOWN, WORKING and
        /// DEFERED among them, still counts as runnable.
        /// </summary>
        internal bool ShouldRun => Status != PolicyStatusInfo.InstStatus.SUCCESS && Status != PolicyStatusInfo.InstStatus.COMPLETED && Status != PolicyStatusInfo.InstStatus.FAILED && Status != PolicyStatusInfo.InstStatus.CANCELED;
        #endregion
        
        #region UI Related Properties
        /// <summary>
        /// The setter raises notifications even when the value is unchanged. It also notifies
        /// IsFavoriteVisible and IsSelectedVisible because both read the hover state.
        /// </summary>
        public bool MouseIsOver {
            get { return _MouseIsOver; }
            set {
                _MouseIsOver = value;
                NotifyPropertyChanged("MouseIsOver");
                NotifyPropertyChanged("IsFavoriteVisible");
                NotifyPropertyChanged("IsSelectedVisible");
            }
        }

        private bool _MouseIsOver;

        /// <summary>
        /// Also refreshes IsFavoriteVisible, which depends on this flag.
        /// </summary>
        public bool IsFavorite {
            get { return _IsFavorite; }
            set {
                _IsFavorite = value;
                NotifyPropertyChanged( "IsFavorite" );
                NotifyPropertyChanged( "IsFavoriteVisible" );
            }
        }
        private bool _IsFavorite;

        /// <summary>
        /// The favourite marker shows when the package is a favourite or while the pointer is over
        /// it.
        /// </summary>
        public bool IsFavoriteVisible => _IsFavorite || _MouseIsOver;

        /// <summary>
        /// There is no backing field: the getter asks the launchpad list view through the static
        /// MainGrid instance, and the setter ignores its value and only refreshes the bindings.
        /// Reading it requires MainGridInstance to exist.
        /// </summary>
        public bool IsSelected {
            get { return MainGrid.MainGridInstance.LaunchpadListView.IsPkgSelected(this); }
            set {
                NotifyPropertyChanged("IsSelected");
                NotifyPropertyChanged("IsSelectedVisible");
            }
        }
        public bool IsSelectedVisible {
            get { return MainGrid.MainGridInstance.LaunchpadListView.IsPkgSelected(this) || MouseIsOver; }
        }

        /// <summary>
        /// These four are plain auto-properties, so setting them raises no PropertyChanged.
        /// </summary>
        public Visibility ShowPendingBar { get; set; }
        public Visibility ShowProgressBar { get; set; }
        public Visibility ShowInstallingBar { get; set; }
        public int DownloadingPercentage { get; set; }
        #endregion
        #region Image Related Properties
        public string ID { get; set; }
        public string Cat { get; set; }
        /// <summary>
        /// ImageSource consults ImagePath only when Type is not Link and LogoImage is null. It is
        /// parsed as an absolute URI.
        /// </summary>
        internal string ImagePath { get; set; }
        public Image LogoImage { get; set; }
        // Manages cache for ScreenShot Images. It's better to cache the client policy vs re-read it from disk all the time
        private ClientPolicy ClientPolicy => _clientPolicy ?? ( _clientPolicy = ClientPolicy.FromFile( new string[] { "CP.", ".xml" }.All( s => PolicyPath.Contains( s ) ) ? PolicyPath : LinkPolicyPath ) );
        private ClientPolicy _clientPolicy;
        /// <summary>
        /// The first call triggers the policy load. The key names a portal setting, and its value
        /// is passed to PackageManager.LoadImage.
        /// </summary>
        private Image GetImage( string image ) => PackageManager.LoadImage( ClientPolicy.PolicyInfo.PortalInfo.GetSetting( image ) );
        /// <summary>
        /// Each screenshot is cached after a non-null load; a null result is retried on the next
        /// read.
        /// </summary>
        public Image ScreenShotImage0 {
            get {
                if( _screenShotImage0 == null )
                    _screenShotImage0 = GetImage( "ScreenShot_0" );
                return _screenShotImage0;
            }
        }
        public Image ScreenShotImage1 {
            get {
                if( _screenShotImage1 == null )
                    _screenShotImage1 = GetImage( "ScreenShot_1" );
                return _screenShotImage1;
            }
        }
        public Image ScreenShotImage2 {
            get {
                if( _screenShotImage2 == null )
                    _screenShotImage2 = GetImage( "ScreenShot_2" );
                return _screenShotImage2;
            }
        }

        private Image _screenShotImage0;
        private Image _screenShotImage1;
        private Image _screenShotImage2;

        /// <summary>
        /// After this, the next screenshot read reloads the policy from disk. GC.Collect forces a
        /// collection, but images still referenced elsewhere, such as by bound UI elements, are not
        /// reclaimed.
        /// </summary>
        public void FreeScreenshotResources() {
            _clientPolicy = null;
            _screenShotImage0 = null;
            _screenShotImage1 = null;
            _screenShotImage2 = null;

            GC.Collect();
        }

        #endregion
        #region DetailPageProperties
        public string Vendor { get; set; }
        public string EstDownloadTime { get; set; }
        public string EstInstallTime { get; set; }
        public string RebootRequired { get; set; }
        public string Tags { get; set; }
        #endregion
        #region Download Stuff
        /// <summary>
        /// ImageSource owns this stream: it disposes and replaces it on every non-link call that
        /// has a logo.
        /// </summary>
        public MemoryStream LogoStreamData { get; set; }
        public InstallingStatus InstStatus { get; set; }
        public long TotalSize { get; set; }
        public string PrimaryFilePath { get; set; }

        #endregion
        public const int AppLaunchedValue = 100;

        /// <summary>
        /// Any status other than UNKNOWN counts as installed, FAILED included. With UNKNOWN, only a
        /// LastRun after 1970 does.
        /// </summary>
        internal bool IsInstalled => Status == PolicyStatusInfo.InstStatus.UNKNOWN ? LastRun.Year > 1970 : true;

        /// <summary>
        /// Both constructors call this last to set status, policy mode, visibility and image
        /// defaults. It leaves Name, ID, Description and Type to the constructor.
        /// </summary>
        private void Init() {
            this.Cat = string.Empty;
            this.LastRun = DateTime.FromBinary( 0 );
            this.Status = PolicyStatusInfo.InstStatus.UNKNOWN;
            this.PolType = PolicyOperationMode.Unknown;
            ShowInstallingBar = Visibility.Hidden;
            ShowProgressBar = Visibility.Hidden;
            ShowPendingBar = Visibility.Hidden;
            this.DownloadingPercentage = 0;
            this.AppUIStatus = 0;
            this.LogoImage = null;
            this.LogoStreamData = null;
        }

        internal Package() {
            this.Name = string.Empty;
            this.ID = string.Empty;
            this.Description = string.Empty;
            this.Type = PackageType.Package;
            Init();
        }

        /// <summary>
        /// Description is not assigned here, so it stays null.
        /// </summary>
        internal Package( string name, string id, PackageType type ) {
            this.Name = name;
            this.ID = id;
            this.Type = type;
            Init();
        }

        #region GUI Links
        /// <summary>
        /// Each call builds a fresh image, and each of the three image getters calls it on every
        /// read. Links use the logo's stream when there is one, otherwise the icon associated with
        /// the file at PolicyPath. Other types re-encode LogoImage, otherwise load ImagePath,
        /// otherwise return null so the caller falls back.
        /// </summary>
        private object ImageSource() {
            if( Type == PackageType.Link ) {
                ImageSource source = null;
                if( LogoImage != null )
                    source = ( LogoImage ).GetImageStream();

                if( source is null )
                    // https://stackoverflow.com/questions/2208690/invalid-cross-thread-access-was-unhandled-when-converting-bitmap-to-imagesourc
                    source = Imaging.CreateBitmapSourceFromHIcon( System.Drawing.Icon.ExtractAssociatedIcon( PolicyPath ).Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions() );
                return source;
            }
            // Freeze makes the finished BitmapImage immutable and usable from any thread.
            if( LogoImage != null ) {
                var i = new BitmapImage();
                if( LogoStreamData != null ) {
                    LogoStreamData.Dispose();
                    LogoStreamData = null;
                }
                using( var logotmp = new Bitmap( LogoImage ) ) {
                    LogoStreamData = new MemoryStream();
                    i.BeginInit();
                    // Decoded at EndInit, so the image no longer needs the stream the next call
                    // disposes.
                    i.CacheOption = BitmapCacheOption.OnLoad;
                    try {
                        // ImageTools chooses the logo's own format. If saving in that format
                        // throws, the bitmap is saved again as BMP into the same stream.
                        logotmp.Save( LogoStreamData, ImageTools.GetImageFormat( LogoImage ) );
                    } catch( Exception e ) {
                        e.ToString();
                        logotmp.Save( LogoStreamData, ImageFormat.Bmp );
                    }

                    // Save leaves the position at the end, so the stream is rewound before the
                    // decoder reads it.
                    LogoStreamData.Seek( 0, SeekOrigin.Begin );
                    i.StreamSource = LogoStreamData;
                    i.EndInit();
                    i.Freeze();
                }
                return i;

            } else if( ImagePath != null && ImagePath.Length > 0 ) {
                // OnLoad reads the whole file at load, and DelayCreation defers decoding until
                // first use. A setup error gives null, so the getters use the type fallbacks.
                var i = new BitmapImage();
                try {
                    i.BeginInit();
                    i.CacheOption = BitmapCacheOption.OnLoad;
                    i.CreateOptions = BitmapCreateOptions.DelayCreation;
                    i.UriSource = new Uri( ImagePath, UriKind.Absolute );
                    i.EndInit();
                } catch { return null; }
                return i;
            } else
                return null;
        }
        /// <summary>
        /// The fallback strings are pack URIs that WPF binding converts to images. Provisioning
        /// uses the 20x20 application icon at every size, and Unknown and other types get an empty
        /// string.
        /// </summary>
        public object DetailImageSource {
            get {
                var src = ImageSource();
                if( src != null )
                    return src;

                switch( Type ) {
                    case PackageType.Package:
                        return "pack://application:,,,/CymeVia;component/Images/App20x20.png";
                    case PackageType.Link:
                        return "pack://application:,,,/CymeVia;component/Images/Links20x20.png";
                    case PackageType.Provisioning:
                        return "pack://application:,,,/CymeVia;component/Images/App20x20.png";
                    case PackageType.Doc:
                        return "pack://application:,,,/CymeVia;component/Images/Documents20x20.png";
                    default:
                        return string.Empty;
                }
            }
        }
        /// <summary>
        /// Tile sizes are larger: the Package icon is 60x60 and the Link and Doc icons are 80x80.
        /// </summary>
        public object TileImageSource {
            get {
                var src = ImageSource();
                if( src != null )
                    return src;

                switch( Type ) {
                    case PackageType.Package:
                        return "pack://application:,,,/CymeVia;component/Images/App60x60.png";
                    case PackageType.Link:
                        return "pack://application:,,,/CymeVia;component/Images/Links80x80.png";
                    case PackageType.Provisioning:
                        return "pack://application:,,,/CymeVia;component/Images/App20x20.png";
                    case PackageType.Doc:
                        return "pack://application:,,,/CymeVia;component/Images/Documents80x80.png";
                    default:
                        return string.Empty;
                }
            }
        }
        /// <summary>
        /// Icon sizes are 40x40 for Package, Link and Doc.
        /// </summary>
        public object IconImageSource {
            get {
                var src = ImageSource();
                if( src != null )
                    return src;

                switch( Type ) {
                    case PackageType.Package:
                        return "pack://application:,,,/CymeVia;component/Images/App40x40.png";
                    case PackageType.Link:
                        return "pack://application:,,,/CymeVia;component/Images/Links40x40.png";
                    case PackageType.Provisioning:
                        return "pack://application:,,,/CymeVia;component/Images/App20x20.png";
                    case PackageType.Doc:
                        return "pack://application:,,,/CymeVia;component/Images/Documents40x40.png";
                    default:
                        return string.Empty;
                }
            }
        }
        #endregion

        /// <summary>
        /// Link, Unknown and any other unlisted type fall through to Launch.
        /// </summary>
        public string GetPackageActionText {
            get {
                switch( Type ) {
                    case PackageType.Package:
                    case PackageType.Installer:
                        return UIStrings.Install;
                    case PackageType.Patch:
                    case PackageType.AV:
                    case PackageType.ChangeSettings:
                    case PackageType.Reboot:
                    case PackageType.Provisioning:
                        return UIStrings.Execute;
                    case PackageType.Doc:
                        return UIStrings.Open;
                    default:
                        return UIStrings.Launch;
                }
            }
        }

        /// <summary>
        /// The install and execute groups share one action image, Doc gets the document image, and
        /// every other type gets the link image.
        /// </summary>
        public string GetPackageActionIcon {
            get {
                switch( Type ) {
                    case PackageType.Package:
                    case PackageType.Installer:
                        return "pack://application:,,,/CymeVia;component/Images/ActionbarApplication.png";
                    case PackageType.Patch:
                    case PackageType.AV:
                    case PackageType.ChangeSettings:
                    case PackageType.Reboot:
                    case PackageType.Provisioning:
                        return "pack://application:,,,/CymeVia;component/Images/ActionbarApplication.png";
                    case PackageType.Doc:
                        return "pack://application:,,,/CymeVia;component/Images/ActionbarDocument.png";
                    default:
                        return "pack://application:,,,/CymeVia;component/Images/ActionbarLink.png";
                }
            }
        }
    }
}
