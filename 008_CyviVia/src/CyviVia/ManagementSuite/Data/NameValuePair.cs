/*
 * Holds one setting's name and string value. XML serialization writes the value through ValXml
 * under the element Val, passing it through Encoder in each direction.
 */
using System;
using System.Text;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
    [Serializable()]
    public class NameValuePair : IComparable
    {
        public NameValuePair(string name, string val)
        {
            this.Name = name;
            this.Val = val;
        }
        public NameValuePair()
        {
            this.Name = null;
            this.Val = null;
        }
        public string Name;

        [XmlIgnore]
        public string Val;

        [XmlElement("Val")]
        public string ValXml {
            get {
                // Writing leaves the text unchanged.
                return Encoder.EscapeText(Val);
            }
            set {
                Val = Encoder.UnescapeText(value);
            }
        }

        public int CompareTo(object obj)
        {
            // Orders by Name with culture-sensitive string comparison.
            return this.Name.CompareTo((obj as NameValuePair).Name);
        }

        public NameValuePair Clone()
        {
            return new NameValuePair() { Name = Name, Val = Val };
        }
        public class Encoder
        {
            public static string EscapeText(string nonXmlReadyText)
            {
                return nonXmlReadyText;
            }

            public static string UnescapeText(string xmlText)
            {
                if (xmlText == null)
                {
                    return null;
                }
                // Text with line feeds but no carriage returns has each \n widened to \r\n, so
                // "a\nb" becomes "a\r\nb". Any bracket tokens in that text are left as they are.
                if (xmlText.IndexOf("\n") >= 0 && xmlText.IndexOf("\r") < 0)
                    return xmlText.Replace("\n", "\r\n");
                return xmlText.Replace("[LF]", "\n").Replace("[CR]", "\r").Replace("[TAB]", "\t");
            }
        }
    }
}
