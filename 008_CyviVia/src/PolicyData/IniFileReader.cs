/*
 * Reads one value from an INI file through the Win32 GetPrivateProfileString call. It returns an
 * empty string when the key is absent or the call fails, and logs failures.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace PolicyData
{
    public class IniFileReader
    {
        #region Fields

        /// <summary>
        /// Buffer length in characters; longer values come back cut to fit.
        /// </summary>
        private static readonly int StringSize = 1024;

        #endregion Fields

        #region Dll-Imports

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultStr,
                                                          StringBuilder builder, int size, string file);

        #endregion Dll-Imports

        #region Public Methods

        public static string GetStringValue(string fullFilePath, string section, string key)
        {
            try
            {
                StringBuilder builder = new StringBuilder(StringSize);
                // The empty default comes back when the file, section or key is missing, so
                // callers cannot tell that from an empty value; the call's return count is not
                // used.
                GetPrivateProfileString(section, key, string.Empty, builder, StringSize, fullFilePath);
                return builder.ToString();
            }
            catch (Exception e)
            {

                new RollingLog().Log("IniFileReader.GetStringValue: Got an error trying to read ini key [" + key + "] from section [" + section + "], error was: [" + e.ToString() + "]");
                return string.Empty;
            }
        }

        #endregion Public Methods
    }
}
