/*
 * Decides whether a policy file is UTF-8, first by a byte-order mark and then by decoding the
 * whole file strictly, and rewrites files that fail both tests as UTF-8 from the system default
 * code page. UTF8StringWriter lets XML written to a string declare utf-8.
 */
using System;
using System.IO;
using System.Text;

namespace CyviVia.ManagementSuite.Data
{
    //making the results always be UTF8 is now
    //necessary because we lost encoding
    //support when we moved from native toMSXML
    class UTF8StringWriter : StringWriter
    {
        /// <summary>
        /// StringWriter reports UTF-16 by default, and XmlSerializer writes the writer's encoding
        /// into the XML declaration; this override makes the declaration say utf-8.
        /// </summary>
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }

    /// <summary>
    /// This class provides encoding helpers for policy files
    /// </summary>
    public class PolicyFileHelper
    {
        static private Byte[] Utf8Bom = new byte[] { 0xef, 0xbb, 0xbf };

        static private Boolean LooksLikeUtf8(String fileName)
        {
            Boolean lookslikeutf8 = true;
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            Byte[] rawBytes = new Byte[fs.Length];
            int bytesToRead = (int)fs.Length;
            int n = 0;
            // Read may return fewer bytes than asked, so the loop repeats until the whole file is
            // in rawBytes.
            while (bytesToRead > 0)
            {
                int read = br.Read(rawBytes, n, bytesToRead);
                bytesToRead -= read;
                n += read;
            }
            br.Close();
            fs.Close();
            // The second argument makes any invalid byte sequence throw, and that exception is the
            // "not UTF-8" signal; plain ASCII and an empty file pass.
            UTF8Encoding utf8 = new UTF8Encoding(false, true);
            try
            {
                utf8.GetChars(rawBytes);
            }
            catch (Exception)
            {
                lookslikeutf8 = false;
            }
            return lookslikeutf8;
        }

        static private Boolean IsUtf8(String fileName)
        {
            // The three-byte mark check runs first, so a file with a BOM is not read in full.
            if (HasUtf8Bom(fileName))
                return true;
            if (LooksLikeUtf8(fileName))
                return true;
            return false;
        }

        static private Boolean HasUtf8Bom(String fileName)
        {
            return HasBom(fileName, Utf8Bom);
        }

        static private Boolean HasBom(String fileName, Byte[] bom)
        {
            BinaryReader br = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read));
            Byte[] bytefrmFile = new byte[bom.Length];
            int bytesread = br.Read(bytefrmFile, 0, bom.Length);
            br.Close();
            // A file shorter than the mark cannot carry it.
            if (bytesread != bom.Length)
                return false;
            for (int i = 0; i < bom.Length; i++)
            {
                if (bom[i] != bytefrmFile[i])
                    return false;
            }
            return true;
        }

        static public void ConvertToUTF8IfNecessary(String infile, String outfile)
        {
            try
            {
                if (IsUtf8(infile)) //if it is utf8 with or without bom
                    return;
                // Text is read in Encoding.Default and written with Encoding.UTF8, which adds a
                // BOM. Any error is swallowed and the file stays as it was, and infile may equal
                // outfile, as FromFile calls it.
                String filetext = File.ReadAllText(infile, Encoding.Default);
                File.WriteAllText(outfile, filetext, Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }

    }
}
