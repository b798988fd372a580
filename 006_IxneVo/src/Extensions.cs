/*
 * String and object helpers that turn failures into empty results instead of exceptions. They
 * cover JSON conversion with the JavaScriptSerializer, case-insensitive search and WPF image
 * loading.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace IxneVo
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string s)
        {
            return String.IsNullOrEmpty(s);
        }

        public static bool ContainsIgnoreCase(this String s, string searchText)
        {
            // Culture-invariant and case-insensitive, so "Hello".ContainsIgnoreCase("ELL") finds
            // index 1 and returns true.
            return s.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        public static string ToJSON<T>(this T obj)
        {
            // A value equal to its type's default, such as null for a reference or 0 for an int,
            // gives an empty string.
            if (EqualityComparer<T>.Default.Equals(default(T), obj))
                return String.Empty;

            try
            {
                var s = new JavaScriptSerializer();

                return s.Serialize(obj);
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        public static T FromJSON<T>(this string s)
        {
            // Null or empty input gives default(T) without calling the serializer; malformed JSON
            // does too, through the catch below.
            if (s.IsNullOrEmpty())
                return default(T);

            try
            {
                var deserializer = new JavaScriptSerializer();
                return deserializer.Deserialize<T>(s);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        public static System.Windows.Media.ImageSource ToImageSource(this string s)
        {
            try
            {
                System.Windows.Media.ImageSourceConverter imageConverter = new System.Windows.Media.ImageSourceConverter();
                return imageConverter.ConvertFromString(s) as System.Windows.Media.ImageSource;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static System.Windows.Media.ImageBrush ToImageBrush(this string s)
        {
            try
            {
                System.Windows.Media.ImageBrush brush = new System.Windows.Media.ImageBrush();
                Image imageObject = new Image();
                // new Uri needs an absolute URI or path; a relative one throws, so the result is
                // null.
                imageObject.Source = new BitmapImage(new Uri(s));

                brush.ImageSource = imageObject.Source;

                return brush;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
