/*
 * Turns a bound string into a WPF image. Null gives no image, an empty string gives the embedded
 * logo decoded from an in-memory BMP, and any other string is loaded as an image URI.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Forms;
using System.IO;
using CyviVia.ClientRollingLog;

namespace rcuser
{
    public class ImageConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            else
            {
                // Any non-null value that is not a string makes this cast throw
                // InvalidCastException.
                string uriString = (string)value;

                if (string.IsNullOrEmpty(uriString))
                {
                    //get the bytes
                    System.Drawing.Bitmap bitmapImage = Properties.Resources.logo;
                    MemoryStream ms = new MemoryStream();
                    bitmapImage.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

                    System.Windows.Media.Imaging.BitmapImage bitmapSource = new System.Windows.Media.Imaging.BitmapImage();
                    bitmapSource.BeginInit();
                    // Save leaves the stream at its end, so it is rewound before decoding;
                    // otherwise the decoder would find no image data.
                    ms.Seek(0, SeekOrigin.Begin);
                    bitmapSource.StreamSource = ms;
                    bitmapSource.EndInit();
                    
                    return (bitmapSource);
                }
                else
                    return new System.Windows.Media.Imaging.BitmapImage(new System.Uri(uriString));
            }
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: edits made on the target are never written back.
            return null;
        }
    }
}
