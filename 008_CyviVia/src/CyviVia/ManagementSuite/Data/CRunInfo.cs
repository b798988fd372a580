/*
 * Holds a policy's run-time settings as name/value pairs in one NameValueList, which XML
 * serialization writes as "p" items. Every typed accessor and the command-line parser only read or
 * write that list, so IgnoreSubsequentAttempts and switches from FromCommandline sit side by side
 * in it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// This class is used to hold run time info about a policy
    /// </summary>
    public class CRunInfo
    {
        /// <summary>
        /// If TRUE, the policy client will not run this task, unless it
        /// has never been run before.
        /// </summary>
        public bool IgnoreSubsequentAttempts
        {
            get
            {
                return GetSettingBool("IgnoreSubsequentAttempts");
            }

            set
            {
                // Stored as the text of bool.ToString, so "True" or "False", in the same list that
                // FromCommandline fills.
                AddSetting("IgnoreSubsequentAttempts", value);
            }
        }
		[XmlArrayItem("p", typeof(NameValuePair))]
		public NameValueList Settings = new NameValueList();
		public void AddSetting(string name, string value)
        {
            Settings.AddSetting(name, value);
        }
        public void AddSetting(string name, bool value)
        {
            AddSetting(name, value.ToString());
        }
        public void AddSettingIfDoesntExist(string name, string value)
        {
            Settings.AddSettingIfDoesntExist(name, value);
        }
        public void RemoveSetting(string name)
        {
            Settings.RemoveSetting(name);
        }
        public string GetSetting(string name)
        {
            return Settings.GetSetting(name);
        }
        public bool GetSettingBool(string name)
        {
            return Settings.GetSettingBool(name);
        }
        public int GetSettingInt(string name)
        {
            return Settings.GetSettingInt(name);
        }
        public bool ContainsSetting(string name)
        {
            return Settings.ContainsSetting(name);
        }
        /// <summary>
        /// Left out of the XML so the pairs are not written a second time beside Settings.
        /// </summary>
        [XmlIgnore()]
        public List<NameValuePair> SettingsAsList
        {
            get
            {
                return this.Settings.SettingsAsList;
            }
        }
        public void FromCommandline(string commandline)
        {
            if (String.IsNullOrEmpty(commandline))
            {
                return;
            }
            // Splitting on single spaces gives empty parts for runs of spaces; those are skipped
            // once trimmed.
            var parts = commandline.Split(new char[] { ' ' });
            for (int i = 0; i < parts.Length; ++i)
            {
                String part = parts[i];
                // A part that opens with a quote is joined to the parts after it until one ends
                // with a quote or the parts run out. For example, in /a=1 "-name=x y" flag the
                // parts "-name=x and y" become one.
                if (part.StartsWith("\""))
                {
                    while (i < parts.Length - 1)
                    {
                        if (part.EndsWith("\""))
                            break;
                        ++i;
                        part = part + " " + parts[i];
                    }
                }
                var cleaned = part.Trim(new char[] { '"', '\r', '\n' });
                cleaned = cleaned.TrimStart(new char[] { '/', '-' });

                if (cleaned.Length == 0)
                    continue;

                // A switch with no "=" is stored as "true"; otherwise the text after the first "="
                // is the value. So "-name=x y" gives name = "x y", and "flag" gives flag = "true".
                // A leading "=" (index 0) keeps the whole text as the name.
                String value = "true";
                var index = cleaned.IndexOf('=');
                if (index > 0)
                {
                    value = cleaned.Substring(index + 1);
                    cleaned = cleaned.Substring(0, index);
                }
                this.AddSetting(cleaned, value);
            }
        }

    }
}
