/*
 * Wraps a Package for the deployment list, giving the UI its name, a size text, a logo and
 * progress-bar state. The constructor sets up the pending state and computes the total-size text
 * once. SizeForDisplay turns a percent of the same total into a size text while progress is shown.
 * Name, ID and TotalSize read straight from the wrapped Package.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CymeVia
{
    public class DeployPackage
    {
        private BitmapSource _deployLogoImage;

        // Call packages to display the app's name
        public string Name
        {
            get { return Pkg.Name; }
        }

        public string Percentage { get; set; }
        public string Description { get; set; }
        public Int32 CurPercent { get; set; }
        public Visibility ShowPendingBar { get; set; }
        public Visibility ShowProgressBar { get; set; }
        public Visibility ShowInstallingBar { get; set; }
        public Visibility ShowCancelButton { get; set; }

        internal string ID { get => Pkg.ID; }

        internal long TotalSize { get => Pkg.TotalSize; }

        internal string SizeUnit { get; private set; }

        internal string TotalSizeForDisplay { get; private set; }

        public BitmapSource DeployLogoImage
        {
            get
            {
                // A null stored image falls back to the built-in default logo on the next read,
                // whether it was never set or the constructor set it to null.
                if (_deployLogoImage == null)
                {
                    _deployLogoImage = new BitmapImage(new Uri("pack://application:,,,/CymeVia;component/Images/App40x40.png"));
                }
                return _deployLogoImage;
            }
            set { _deployLogoImage = value; }
        }

        internal Package Pkg { get; private set; }

        internal DeployPackage(Package p)
        {
            // Stored before anything else, since Name, ID and TotalSize read through it.
            Pkg = p;
            Description = Resources.UIStrings.DeployPending;
            Percentage = "0 %";
            CurPercent = 0;
            this.SetTotalSizeForDisplay(p.TotalSize);
            // Setting this until progress bar is working
            ShowProgressBar = Visibility.Hidden;
            ShowInstallingBar = Visibility.Hidden;
            // A new entry starts as pending, so only the pending bar and the cancel button are
            // visible.
            ShowPendingBar = Visibility.Visible;
            ShowCancelButton = Visibility.Visible;

            if (p.LogoImage != null)
            {
                var stream = p.LogoImage.GetImageStream();
                if (stream != null)
                {
                    DeployLogoImage = stream;
                }
                else
                {
                    DeployLogoImage = null;
                }
            }

            // set the downloadingPercentage to zero to indicate the package isn't being downloaded
            p.DownloadingPercentage = 0;
        }

        internal void SetTotalSizeForDisplay(long totalSize)
        {
            double tsize;
            // Uses decimal units of 1000, and each test is strictly greater. 2,500,000 gives 2.50
            // with unit MB, while exactly 1,000,000 takes the KB branch and gives 1,000.00 in an
            // en-US culture.
            if (totalSize > 1000000)
            {
                const double megabyte = 1000.0f * 1000.0f;
                tsize = totalSize / megabyte;
                this.SizeUnit = "MB";
            }
            else if (totalSize > 1000)
            {
                const double kilobyte = 1000.0f;
                tsize = totalSize / kilobyte;
                this.SizeUnit = "KB";
            }
            else
            {
                // Values up to 1000 are shown as a plain whole number with no unit.
                this.SizeUnit = String.Empty;
                this.TotalSizeForDisplay = totalSize.ToString();
                return;
            }

            // The unit is kept apart in SizeUnit and is not appended to this text.
            this.TotalSizeForDisplay = tsize.ToString("N2");
        }

        internal string SizeForDisplay(int percent)
        {
            double nSize;
           // calcule the output based on the percent
            long curPack = (long)(((float)(percent / 100d)) * TotalSize);
            // The fraction of TotalSize is truncated to whole bytes. With TotalSize 3,000,000 and
            // percent 50, curPack is 1,500,000 and the result is 1.50 MB. Unlike
            // SetTotalSizeForDisplay, this method appends the unit, and sizes up to 1000 return a
            // bare number.
            if (curPack > 1000000)
            {
                const double megabyte = 1000.0f * 1000.0f;
                nSize = curPack / megabyte;
                return nSize.ToString("N2") + " MB";
            }
            else if (curPack > 1000)
            {
                const double kilobyte = 1000.0f;
                nSize = curPack / kilobyte;
                return nSize.ToString("N2") + " KB";
            }

            return curPack.ToString();
        }

        enum InstallStatus
        {
            POL_INST_UNEXPECTED_ERROR = -1, // contact support
            POL_INST_INSTALLING = -2,		/* Task Running */
            POL_INST_DOWNLOAD_START = -3,	/* Scheduled Start,  directory(cache folder) name in text  */
            POL_INST_DOWNLOAD_DONE = -4,	/* Download completed */
            POL_INST_COMPLETE = -5,		    /* Install completed */
            POL_INST_FAILED = -6			/* Install Failed */
        }               
    }
}
