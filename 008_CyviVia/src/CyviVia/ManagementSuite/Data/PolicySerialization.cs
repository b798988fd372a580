/*
 * Turns an XML-serializable type into XML text and back, and reads or writes that text in files.
 * FromFile runs PolicyFileHelper's UTF-8 check first and then hands the text to FromString.
 * Reading uses serializers cached per type in a locked dictionary, while ToString builds a fresh
 * one on each call.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// This class provides serialization capabilities for policy data
    /// </summary>
    public class PolicySerialization
    {
        /// <summary>
        /// Shared by all threads, so every access goes through the lock in GetSerializer.
        /// </summary>
        internal static Dictionary<Type, XmlSerializer> deserializers = new Dictionary<Type, XmlSerializer>();
        public static Boolean ToFile<T>(String path, T data)
        {
            return DoToFile<T>(path, data, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Writes in Encoding.Default, but the XML declaration still says utf-8 because ToString
        /// uses UTF8StringWriter. A later FromFile rewrites such a file as UTF-8 when its bytes do
        /// not decode as UTF-8.
        /// </summary>
        public static Boolean ToFileAnsi<T>(String path, T data)
        {
            return DoToFile<T>(path, data, System.Text.Encoding.Default);
        }

        /// <summary>
        /// Any failure returns false. If ToString fails it returns an empty string, and the file
        /// is left as it was.
        /// </summary>
        private static Boolean DoToFile<T>(String path, T data, System.Text.Encoding encoding)
        {
            try
            {
                string outString = ToString<T>(data);
                if (outString.Length == 0)
                    return false;
                // The false argument overwrites an existing file rather than appending to it.
                using (StreamWriter w = new StreamWriter(path, false, encoding))
                {
                    w.Write(outString);
                    w.Flush();
                    w.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                return false;
            }
        }
        public static T FromFile<T>(string file, System.Text.Encoding enc)
        {
            T obj = default(T);
            TextReader reader = null;
            try
            {
                // A missing file gives default(T), which is null for classes, without an
                // exception.
                if (!File.Exists(file))
                    return default(T);
                reader = new StreamReader(file, enc);
                obj = FromString<T>(reader.ReadToEnd());
                reader.Close();
                return obj;
            }
            catch (Exception ex)
            {
                // FromString swallows its own errors, so only opening or reading the file reaches
                // here. The reader is closed and the exception goes on to the caller.
                if (reader != null)
                    reader.Close();
                throw ex;
            }
        }
        public static T FromFile<T>(string file)
        {
            // Converts in place, so reading a non-UTF-8 file changes it on disk before it is
            // parsed.
            PolicyFileHelper.ConvertToUTF8IfNecessary(file, file);
            return FromFile<T>(file, System.Text.Encoding.UTF8);
        }
        internal static XmlSerializer GetSerializer(Type type)
        {
            lock (deserializers)
            {
                XmlSerializer ser;
                if (!deserializers.TryGetValue(type, out ser))
                {
                    ser = new XmlSerializer(type);
                    deserializers[type] = ser;
                }
                return ser;
            }
        }
        public static T FromString<T>(string data)
        {
            T obj = default(T);
            try
            {
                using (StringReader sr = new StringReader(data))
                using (var reader = XmlReader.Create(sr))
                {
                    XmlSerializer ser = GetSerializer(typeof(T));
                    // CanDeserialize checks that the root element is the one T maps to. Other XML,
                    // such as a ClientPolicy document read as PolicyStatusInfo, gives default(T)
                    // rather than an exception.
                    if (ser.CanDeserialize(reader))
                    {
                        obj = (T)ser.Deserialize(reader);
                    }
                    else
                    {
                        obj = default(T);
                    }
                }
            }
            catch (Exception)
            {
                // Malformed XML or null data also ends up here and returns default(T).
                return default(T);
            }

            return obj;
        }
        public static string ToString<T>(T data)
        {
            string output = String.Empty;
            try
            {
                XmlSerializer xSer = new XmlSerializer(typeof(T));
                using (StringWriter writer = new UTF8StringWriter())
                {
                    xSer.Serialize(writer, data);
                    output = writer.GetStringBuilder().ToString();
                }
            }
            catch (Exception) { }
            return output;
        }
    }
}
