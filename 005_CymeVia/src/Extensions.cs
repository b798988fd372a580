using System;
using System.IO;
using System.Net;
using System.Windows.Media.Imaging;

namespace CymeVia
{
    /// <summary>
    /// Helpers the launchpad calls that neither PolicyData's nor IxneVo's Extensions hold.
    /// </summary>
    internal static class Extensions
    {
        /// <summary>
        /// The image as a frozen WPF bitmap, or null when there is no image or it cannot be
        /// converted.
        /// </summary>
        internal static BitmapSource GetImageStream(this System.Drawing.Image image)
        {
            if (image == null)
                return null;

            try
            {
                var stream = new MemoryStream();
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Seek(0, SeekOrigin.Begin);

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A byte count for display, in the decimal units DeployPackage uses: 2500000 gives
        /// "2.50 MB", 1500 gives "1.50 KB", 1000 or less the plain number.
        /// </summary>
        internal static string ToSize(this long size)
        {
            if (size > 1000000)
                return (size / 1000000d).ToString("N2") + " MB";
            if (size > 1000)
                return (size / 1000d).ToString("N2") + " KB";
            return size.ToString();
        }

        /// <summary>
        /// A policy setting as display text: character references the core writes (such as
        /// "&amp;#233;" or "&amp;amp;") become the characters they stand for; null stays null.
        /// </summary>
        internal static string ToUnicodeString(this string s)
        {
            return s == null ? null : WebUtility.HtmlDecode(s);
        }
    }
}
