using System;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;


namespace CyviVia.ManagementSuite.Data
{
    public class BitmapToIconConverter
    {
        /**
         * Converts and saves bitmap to ico format.
         * Supports Vista icons and alpha transparency.
         * The target image size must not exceed 255x255 (Windows limitation).
         */
        public static bool Convert(string inputBitmapFile, string outputIconFile, int iSize, bool keepAspectRatio = false)
        {
            using (FileStream inputStream = File.OpenRead(inputBitmapFile))
            using (FileStream outputStream = new FileStream(outputIconFile, FileMode.Create))
            {
                bool res = Convert(inputStream, outputStream, iSize, keepAspectRatio);
                inputStream.Close();
                outputStream.Close();
                return res;
            }
        }

        /// <summary>
        /// Writes an ICO holding one PNG-encoded entry. Load errors from FromStream propagate to
        /// the caller. oStream is flushed but never closed here, so the caller owns it.
        /// </summary>
        public static bool Convert(Stream iStream, Stream oStream, int size, bool keepAspectRatio = false)
        {
            // Load bitmap
            Bitmap bmpOrig = (Bitmap)System.Drawing.Image.FromStream(iStream);

            if (bmpOrig == null)
            {
                return false;
            }

            // Resize it to desired size
            // normalize width
            int newWidth;
            int newHeight;
            if (keepAspectRatio)
            {
                newWidth = size;
                // Integer math: a 200x100 image at size 64 gives 64x32. A height that rounds to 0
                // falls back to size.
                newHeight = bmpOrig.Height * size / bmpOrig.Width;
                if (newHeight == 0)
                    newHeight = size;
            }
            else
            {
                newHeight = newWidth = size;
            }

			Bitmap bmp = new Bitmap(bmpOrig, new Size(newWidth, newHeight));
            bmpOrig.Dispose();

			if (bmp == null)
            {
                return false;
            }


            // Save data as png for Vista icons and alpha transparency
            // We are not using bmp.Save method because we need to make
            // a stream that contains png (native save method will produce
            //  png stream required byt Vista)
            MemoryStream pngStream = new MemoryStream();
            bmp.Save(pngStream, ImageFormat.Png);
            bmp.Dispose();

            BinaryWriter outfile = new BinaryWriter(oStream);
            if (oStream != null && outfile != null)
            {
                // ICONDIR header: two reserved zero bytes, type 1 for icon, and one entry. Image
                // data starts at 22, which is this 6-byte header plus one 16-byte entry.
                outfile.Write((byte)0);
                outfile.Write((byte)0);
                outfile.Write((short)1);
                outfile.Write((short)1);

				// Write width and height of the resized image.
				outfile.Write((byte)newWidth);
				outfile.Write((byte)newHeight);

                // Specify color count (0 = no palette)
                outfile.Write((byte)0);
                // Reserved
                outfile.Write((byte)0);
                // Specify color planes
                outfile.Write((short)0);
                // Specify Bits per pixel
                outfile.Write((short)32);
                // Specify size of image data
                outfile.Write((int)(pngStream.Length));
                // Specify offset of the image data (that's the size of this structure)
                outfile.Write(22);
                // Write the image data
                outfile.Write(pngStream.ToArray());
                outfile.Flush();
                return true;
            }


            return false;
        }

        /// <summary>
        /// Converts the bitmap image to an icon and saves it in a file.
        /// XP Compatible (lossy)
        /// Does not support transparency
        /// The Windows .ico format is documented online, and details can be found at:
        /// http://www.faqs.org/qa/qa-8602.html  and
        /// http://www.daubnet.com/formats/ICO.html
        /// </summary>
        /// <param name="inputBitmapFile">Original Image</param>
        /// <param name="outputIconFile">Output icon</param>
        public static bool ConvertXPCompatible(string inputBitmapFile, string outputIconFile)
        {
            try
            {
                using (FileStream writer = File.Create(outputIconFile))
                {
                    //Load image and save it as icon.

                    using (FileStream inputStream = File.OpenRead(inputBitmapFile))
                    {
                        Bitmap image = (Bitmap)System.Drawing.Image.FromStream(inputStream);
                        Icon.FromHandle(image.GetHicon()).Save(writer);

                        writer.Close();
                        image.Dispose();
                        inputStream.Close();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
