using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Drawing.Imaging;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Static helpers for resizing, encoding, loading, downloading and saving images. When GDI+
    /// fails a save, the image goes to a folder under the setup path read from the registry.
    /// </summary>
    public class ImageTools
    {
        /// <summary>
        /// Filled on the first read of CoreSetupPath and kept for the process. It stays null when
        /// the registry key or value is missing, so the lookup is repeated on every call.
        /// </summary>
        private static string _setupPath = null;


        /// <summary>
        /// Resize the size contraining it withi maximum height and/or width by preserving its aspect ratio.
        /// </summary>
        /// <param name="img"> Image to be resized </param>
        /// <param name="maxWidth">  </param> 
        /// <param name="maxHeight"></param>
        /// <returns> Returns resized size using the specified aspect ratio </returns>
        private static Size ResizeWithAspectRatio(Image img, int maxWidth, int maxHeight)
        {
            // The smaller factor keeps both sides inside the bounds. Example: 800x400 into 200x200
            // gives min(0.25, 0.5) = 0.25, so 200x100. A factor above 1 enlarges images that are
            // smaller than the bounds.
            float r = System.Linq.Enumerable.Min(new List<float>() { (float)maxWidth / (float)img.Width, (float)maxHeight / (float)img.Height });
            // Flooring keeps each side at or below its bound.
            return new Size(((int)Math.Floor((float)img.Width * r)), ((int)Math.Floor((float)img.Height * r)));
        }


        /// <summary>
        /// Generate thumbnail image and returns string encoded version it. The image resized using its aspect ratio to make sure it is correctly displayed.
        /// </summary>
        /// <param name="source">Base64 encoded image</param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static string GenerateThumbnailImageToSource(string source, int width, int height)
        {
            // The thumbnail is stretched to exactly width x height when it is larger, so aspect
            // ratio is not kept on this path.
            return DataCompression.ImageToCompressedBase64String(GenerateThumbnailImage(source, width, height));
        }
        public static string GenerateThumbnailImageToSource(string source, Size size)
        {
            return GenerateThumbnailImageToSource(source, size.Width, size.Height);
        }

        /// <summary>
        /// Resize image by keeping its aspect ratio and it contains the images into the specified size.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Image ResizeImageAndPreserveAspectRatio(Image img, int maxWidth, int maxHeight)
        {
            Size resize = ResizeWithAspectRatio(img, maxWidth, maxHeight);
            return ResizeImage(img, resize);
        }
        public static Image ResizeImageAndPreserveAspectRatio(Image img, Size size)
        {
            return ResizeImageAndPreserveAspectRatio(img, size.Width, size.Height);
        }

        /// <summary>
        /// Resize the image to the specified width and height.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Image ResizeImage(Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            // Bitmap(int, int) creates a 32bpp ARGB surface whatever the source pixel format is.
            var destImage = new Bitmap(width, height);

            // Copying the DPI lets the result report the same physical size per pixel as the
            // source.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                // SourceCopy writes pixels, alpha included, straight onto the transparent
                // destination instead of blending them over it.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new ImageAttributes())
                {
                    // TileFlipXY mirrors pixels past the edge while sampling, so bicubic filtering
                    // does not pull a dark or transparent fringe into the borders.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height,
                        GraphicsUnit.Pixel, wrapMode);
                }
            }

            // GDI+ reads the returned image from ms for as long as the image lives, so ms stays open.
            MemoryStream ms = new MemoryStream();
            using (destImage)
            {
                // Re-encoding in the source format gives the returned image that RawFormat instead
                // of MemoryBmp, which GetImageFormat and SaveImage look at.
                destImage.Save(ms, image.RawFormat);
            }
            return System.Drawing.Image.FromStream(ms);
        }

        public static Image ResizeImage(Image image, Size size)
        {
            return ResizeImage(image, size.Width, size.Height);
        }


        /// <summary>
        /// Generate thumbnail image and returns. It doesn't resize the image keeping aspect ratio.
        /// </summary>
        /// <param name="source">Base64 encoded image</param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Image GenerateThumbnailImage(string source, int width, int height)
        {
            try
            {
                Image image = DataCompression.ImageFromCompressedBase64String(source);
                // Only shrinks; an image already within both bounds is returned unchanged. A
                // decode or resize failure yields null.
                if (image.Width > width || image.Height > height)
                    return ResizeImage(image, width, height);
                else
                    return image;
            }
            catch (Exception) { return null; }
        }
        public static Image GenerateThumbnailImage(string source, Size size)
        {
            return GenerateThumbnailImage(source, size.Width, size.Height);
        }


        /// <summary>
        /// Get image encoder info based on mime type
        /// </summary>
        /// <param name="mimeType"></param>
        /// <returns></returns>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            // Null when no installed encoder has this MIME type.
            return System.Linq.Enumerable.FirstOrDefault(ImageCodecInfo.GetImageEncoders(), encoder => encoder.MimeType == mimeType);
        }


        /// <summary>
        /// Returns an equivalent static image format for the given image object. 
        /// Falls back to the image's raw format when it matches none of the known formats.
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public static ImageFormat GetImageFormat(Image img)
        {
            if (img == null)
                return null;

            // Equals is used because RawFormat is a separate instance that matches by Guid.
            // Returning the static instance lets callers compare with ==, as SaveImage and
            // EncodeJpeg do.
            if (ImageFormat.Jpeg.Equals(img.RawFormat))
                return ImageFormat.Jpeg;
            if (ImageFormat.Png.Equals(img.RawFormat))
                return ImageFormat.Png;
            if (ImageFormat.Gif.Equals(img.RawFormat))
                return ImageFormat.Gif;
            if (ImageFormat.Tiff.Equals(img.RawFormat))
                return ImageFormat.Tiff;
            if (ImageFormat.Bmp.Equals(img.RawFormat))
                return ImageFormat.Bmp;
            if (ImageFormat.Icon.Equals(img.RawFormat))
                return ImageFormat.Icon;
            if (ImageFormat.MemoryBmp.Equals(img.RawFormat))
                return ImageFormat.MemoryBmp;
            if (ImageFormat.Emf.Equals(img.RawFormat))
                return ImageFormat.Emf;
            if (ImageFormat.Exif.Equals(img.RawFormat))
                return ImageFormat.Exif;
            if (ImageFormat.Wmf.Equals(img.RawFormat))
                return ImageFormat.Wmf;

            // An unmatched format is returned as is and is never == to any static ImageFormat.
            return img.RawFormat;
        }


        #region GDI+ error handling when saving Image
        private static string CoreSetupPath
        {
            get
            {
                if (String.IsNullOrEmpty(_setupPath))
                {
                    RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CyviVia\\ManagementSuite\\Setup");
                    if (rk != null)
                    {
                        object o = rk.GetValue("LdmainPath");
                        if (o != null)
                        {
                            _setupPath = o.ToString();
                        }
                    }
                }
                return _setupPath;
            }
        }

        /// <summary>
        /// Saves a quality-100 re-encode. On a GDI+ error it retries once in the fallback folder,
        /// using the HighRes subfolder when the path contains "HighRes". img must be a JPEG,
        /// otherwise copy is null, the Bitmap constructor throws and the result is false.
        /// </summary>
        private static bool SaveJpeg(string imagePath, Image img)
        {
            Image copy = EncodeJpeg(img);
            try
            {
                using (Bitmap b = new Bitmap(copy))
                {
                    b.Save(imagePath, ImageFormat.Jpeg);
                }
            }
            catch (Exception ex)
            {
                // GDI+ reports failures such as an unwritable path as "A generic error occurred in
                // GDI+", so this text routes them to the fallback. Other exceptions, or no setup
                // path for the fallback, give false.
                if (ex.Message.Contains("GDI+") && CoreSetupPath != null)
                {
                    // The part after the last backslash, or the whole path when there is none.
                    string fileName = imagePath.Substring(imagePath.LastIndexOf("\\")+1);
                    string setupDir = CoreSetupPath;
                    string imageDir = string.Empty;
                    // Case-sensitive match anywhere in the path, including the file name.
                    if (imagePath.Contains("HighRes"))
                        imageDir = Path.Combine(setupDir, "CyviVia" + "\\" + "files" + "\\" + "SWDPolicyImages" + "\\" + "HighRes");
                    else
                        imageDir = Path.Combine(setupDir, "CyviVia" + "\\" + "files" + "\\" + "SWDPolicyImages");

                   

                    string sSaveAs = String.Empty;

                    try
                    {
                        sSaveAs = Path.Combine(imageDir, fileName);
                        // An existing fallback file is left as it is and still counts as success.
                        if (!File.Exists(sSaveAs))
                        {
                            using (Bitmap b = new Bitmap(copy))
                            {
                                b.Save(sSaveAs, ImageFormat.Jpeg);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        var copyErrorReasonToClipboardDISABLE = e.Message;
                        return false;
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Encode jpeg image by setting its quality to 100 for lossless saving.
        /// Saving a jpeg image does not preserve 100 quality of the image.
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        private static Image EncodeJpeg(Image img)
        {
            //if not jpeg, return
            if (img == null || (ImageFormat.Jpeg != GetImageFormat(img)))
                return null;

            ImageCodecInfo jpgEncoder = GetEncoderInfo("image/jpeg");
            System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;

            EncoderParameter myEncoderParameter;
            EncoderParameters myEncoderParameters = new EncoderParameters(1);

            // Quality 100 is the least lossy JPEG setting, but JPEG stays lossy, so each pass can
            // still change pixels.
            myEncoderParameter = new EncoderParameter(myEncoder, 100L);
            myEncoderParameters.Param[0] = myEncoderParameter;

            // Encode the jpeg. The returned image reads from stream for as long as it lives, so
            // stream stays open.
            var stream = new MemoryStream();
            using (Bitmap b = new Bitmap(img))
            {
                b.Save(stream, jpgEncoder, myEncoderParameters);
                return Image.FromStream(stream);
            }
        }

        #endregion


        /// <summary>
        /// Save the image to the give path.
        /// </summary>
        /// <param name="imagePath"></param>
        /// <param name="img"></param>
        /// <returns></returns>
        public static bool SaveImage(string imagePath, Image img)
        {
            // Null image or empty path gives false without touching the disk.
            if (img == null || string.IsNullOrEmpty(imagePath))
                return false;

            try
            {
                //Save the Image with same quality as the original image. JPEG gets compressed.
                if (ImageFormat.Jpeg == GetImageFormat(img))
                {
                    return SaveJpeg(imagePath, img);
                }
                else
                {
                    // A fresh Bitmap is saved instead of img. An image opened with Image.FromFile
                    // keeps its file locked, so saving it straight back to that path fails.
                    using (Bitmap b = new Bitmap(img))
                        b.Save(imagePath, img.RawFormat);
                }
                return true;
            }
            catch (Exception ex)
            {
                // On a GDI+ failure the image goes to the fallback SWDPolicyImages folder. It also
                // goes to its HighRes subfolder unless a file with that name is already there.
                // Without the setup path there is no fallback folder, and the result is false.
                if (ex.Message.Contains("GDI+") && CoreSetupPath != null)
                {
                    string fileName = imagePath.Substring(imagePath.LastIndexOf("\\") + 1);
                    string imageDir = Path.Combine(CoreSetupPath, "CyviVia" + "\\" + "files" + "\\" + "SWDPolicyImages");
                    string sSaveAs = String.Empty;
                    try
                    {
                        sSaveAs = Path.Combine(imageDir, fileName);
                        if (ImageFormat.Jpeg == GetImageFormat(img))
                        {
                            if (!SaveJpeg(sSaveAs, img))
                                return false;
                            //High Res High quality image
                            sSaveAs = Path.Combine(imageDir, "HighRes", fileName);
                            if (!System.IO.File.Exists(sSaveAs))
                            {
                                if (!SaveJpeg(sSaveAs, img))
                                    return false;
                            }
                        }
                        else
                        {
                            using (Bitmap b = new Bitmap(img))
                            {
                                b.Save(sSaveAs, img.RawFormat);
                                //High Res High quality image
                                sSaveAs = Path.Combine(imageDir, "HighRes", fileName);
                                if (!System.IO.File.Exists(sSaveAs))
                                {
                                    b.Save(sSaveAs, img.RawFormat);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        var copyErrorReasonToClipboardDISABLE = e.Message;
                        return false;
                    }

                    return true;
                }
                else
                {
                    return false;
                }

            }
        }


        /// <summary>
        /// Load image from the give file path.
        /// </summary>
        /// <param name="imagePath"></param>
        /// <returns></returns>
        public static Image LoadImage(string imagePath)
        {
            if (String.IsNullOrEmpty(imagePath))
                return null;

            try
            {
                // The file stays locked until the returned image is disposed. Passing true applies
                // embedded color management. A missing or unreadable file gives null.
                return Image.FromFile(imagePath, true);
            }
            catch (Exception e)
            {
                var copyErrorReasonToClipboardDISABLE = e.Message;
                return null;
            }
        }


        /// <summary>
        /// Converts image to byte array.
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public static byte[] ImageBytes(Image img)
        {
            if (img == null)
                return null;

            try
            {
                using (var stream = new MemoryStream())
                {
                    // Save the file with the same raw format
                    Bitmap b = new Bitmap(img);
                    // Formats without an encoder, such as MemoryBmp or an unmatched raw format,
                    // make Save throw. The bytes are then written as BMP instead.
                    try { b.Save(stream, GetImageFormat(img)); }
                    // If we get an exception with the raw format, try the default BMP
                    catch (Exception) { b.Save(stream, ImageFormat.Bmp); }
                    return stream.ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Converts byte array to image.
        /// </summary>
        /// <param name="imageBytes"></param>
        /// <returns></returns>
        public static Image ImageFromBytes(byte[] imageBytes)
        {
            if (imageBytes == null)
                return null;

            try
            {
                // An empty array or undecodable data throws inside, so the result is null. The
                // image reads from the stream for as long as it lives, so the stream stays open.
                return Image.FromStream(new MemoryStream(imageBytes), true);
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Convert image to Base64 encoded string.
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public static string ToBase64String(Image img)
        {
            // Null or a failed encode gives an empty string, never null.
            if (img == null)
                return string.Empty;

            try
            {
                Bitmap imgbmp = new Bitmap(img);
                MemoryStream imageStream = new MemoryStream();
                imgbmp.Save(imageStream, GetImageFormat(img));
                imageStream.Position = 0;
                byte[] imageBytes = imageStream.ToArray();
                imageStream.Close();
                return Convert.ToBase64String(imageBytes);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Convert Base64 encoded string to image object.
        /// </summary>
        /// <param name="encodedImage"></param>
        /// <returns></returns>
        public static Image FromBase64String(string encodedImage)
        {
            // Invalid Base64 or undecodable image data gives null.
            if (String.IsNullOrEmpty(encodedImage))
                return null;

            try
            {
                // The image reads from the stream for as long as it lives, so the stream stays open.
                return Image.FromStream(new MemoryStream(Convert.FromBase64String(encodedImage)));
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Convert byte array to image object.
        /// </summary>
        /// <param name="imageBytes"></param>
        /// <returns></returns>
        private static Image ByteArrayToImage(byte[] imageBytes)
        {
            // Throws on null or bad data. GetImageFromImageURL catches this. The image reads from
            // the stream for as long as it lives, so the stream stays open.
            return Image.FromStream(new MemoryStream(imageBytes));
        }


        /// <summary>
        /// A 56x56 opaque white placeholder that stands in for an image that could not be
        /// downloaded.
        /// </summary>
        private static Image BlankWhiteImage()
        {
            Bitmap emptyBmp = new Bitmap(56, 56);
            for (int i = 0; i < emptyBmp.Width; i++)
            {
                for (int j = 0; j < emptyBmp.Height; j++)
                {
                    emptyBmp.SetPixel(i, j, Color.White);
                }
            }

            return emptyBmp;
        }


        /// <summary>
        /// An empty URL always gives the placeholder, whatever the flag. A failed download or
        /// decode gives null only when bReturnNullOnException is true.
        /// </summary>
        public static Image GetImageFromImageURL(string url, bool bReturnNullOnException = false)
        {
            if (!string.IsNullOrEmpty(url))
            {
                using (WebClient wc = new WebClient())
                {
                    try
                    {
                        // Sends the current Windows user's credentials to servers that use
                        // integrated authentication.
                        wc.UseDefaultCredentials = true;
                        return ByteArrayToImage(wc.DownloadData(url));
                    }
                    catch (Exception)
                    {
                        return bReturnNullOnException ? null : BlankWhiteImage();
                    }
                }
            }

            return BlankWhiteImage();
        }


    }
}
