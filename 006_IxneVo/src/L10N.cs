/*
 * Looks up user-interface strings in the assembly's UIStrings resources, for a culture chosen once
 * from a registry setting. The static constructor reads the language code and maps it to a
 * culture, so a changed setting takes effect only in a new process. The lookup methods differ in
 * what they return for a missing key: an empty string, a marker message or the key itself.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;
using Microsoft.Win32;

namespace IxneVo
{
    public class L10n
    {
        private static ResourceManager resourceManager;
        private static System.Globalization.CultureInfo ci;

        static L10n()
        {
            resourceManager = new ResourceManager(
                "IxneVo.Resources.UIStrings",
                Assembly.GetExecutingAssembly());
            ci = GetCurrentCulture();
        }

        /// <summary>
        /// Gets a string in the current language based on the key.
        /// </summary>
        /// <param name="key">The identifier that references the string in the resource file</param>
        /// <returns>String that relates to the key in the current language</returns>
        public static string GetString(string key)
        {
            // With IgnoreCase set, "okbutton" finds a resource named "OkButton".
            resourceManager.IgnoreCase = true;
            string text;
            try
            {
                // A lookup exception and a missing key both end as an empty string.
                text = resourceManager.GetString(key, ci);
            }
            catch
            {
                text = String.Empty;
            }
            if (text == null)
            {
                text = String.Empty;
            }
            return text;
        }

        public static string GetString(bool stripHotKey, string key)
        {
            resourceManager.IgnoreCase = true;
            // With stripHotKey every ampersand is removed, so "&Open" becomes "Open"; a missing
            // key gives "String not found (key)".
            string text = stripHotKey ? resourceManager.GetString(key, ci)?.Replace("&", "") : resourceManager.GetString(key, ci);
            if (text == null)
                text = "String not found (" + key + ")";
            return text;
        }


        public static string GetStringNoMessage(string key)
        {
            resourceManager.IgnoreCase = true;
            // Looks up without the chosen culture, so the thread's UI culture decides; a missing
            // key returns the key itself.
            string text = resourceManager.GetString(key);
            if (text == null)
            {
                text = key;
            }
            return text;
        }

        public static string GetLocalizedFileName(string fileName)
        {
            // Prefixes the raw language code, so "DEU" and "help.txt" give "DEUhelp.txt"; with no
            // setting the name is unchanged.
            return (GetCurrentLanguageSetting() + fileName);
        }

        public static string GetCurrentLanguageSetting()
        {
            // A missing key or value gives an empty string, which GetCurrentCulture maps to
            // English.
            RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\Cyvivia\ManagementSuite");
            if (k == null)
                return "";
            object languageKeyObject = k.GetValue("CurrentLanguage");
            k.Close();
            if (languageKeyObject == null)
                return "";
            return languageKeyObject.ToString();
        }

        public static System.Globalization.CultureInfo GetCurrentCulture()
        {
            // The code is upper-cased before matching, so "chs" selects zh-CN; any unlisted code,
            // or none, falls back to en-us.
            switch (GetCurrentLanguageSetting().ToUpper())
            {
                case "CHS":
                    return new System.Globalization.CultureInfo("zh-CN");
                case "CHT":
                    return new System.Globalization.CultureInfo("zh-TW");
                case "FRA":
                    return new System.Globalization.CultureInfo("fr-FR");
                case "DEU":
                    return new System.Globalization.CultureInfo("de-DE");
                case "ITA":
                    return new System.Globalization.CultureInfo("it-IT");
                case "JPN":
                    return new System.Globalization.CultureInfo("ja-JP");
                case "PTB":
                    return new System.Globalization.CultureInfo("pt-BR");
                case "ESP":
                    return new System.Globalization.CultureInfo("es-ES");
                case "RUS":
                    return new System.Globalization.CultureInfo("ru-RU");
                case "KOR":
                    return new System.Globalization.CultureInfo("ko-KR");
                default:
                    return new System.Globalization.CultureInfo("en-us");
            }
        }
    }
}
