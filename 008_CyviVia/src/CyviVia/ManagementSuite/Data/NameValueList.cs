/*
 * Keeps a case-insensitive set of named string settings. Each name is lowercased to form the
 * dictionary key, while the stored NameValuePair keeps the name as it was given. Typed getters
 * read the string back and convert it, and their overloads return the default only when the name
 * is absent. The ICollection members and the Hashtable conversion go through the same lowercasing
 * helpers, so they all share one keying rule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Stores name/value pairs (settings).
    /// </summary>
    [Serializable()]
    public class NameValueList : ICollection<NameValuePair>, IEnumerable<NameValuePair>
    {
        public void AddSetting(string name, string value)
        {
            // Lowercasing makes "Timeout" and "TIMEOUT" the same key, so a later add replaces the
            // whole pair, including the casing of the stored name. A null name throws here.
            string key = name.ToLower();
            _settingsDictionary[key] = new NameValuePair(name, value);
        }

        public void AddSetting(string name, bool value)
        {
            AddSetting(name, value.ToString());
        }

        public void AddSetting(string name, int value)
        {
            AddSetting(name, value.ToString());
        }
        /// <summary>
        /// Adds a setting if it doesn't already exist, because AddSetting will override existing values.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void AddSettingIfDoesntExist(string name, string value)
        {
            // Unlike AddSetting, the first value and the first name casing win. ContainsSetting
            // lowercases the already lowered key again, which gives the same key.
            string key = name.ToLower();
            if (!ContainsSetting(key))
            {
                _settingsDictionary[key] = new NameValuePair(name, value);
            }
        }

        public bool RemoveSetting(string name)
        {
            string key = name.ToLower();
            return _settingsDictionary.Remove(key);
        }

        public string GetSetting(string name, string defaultValue)
        {
            // The default applies only when the name is missing, so a setting that is present with
            // a null value returns null, not the default.
            if (!ContainsSetting(name))
            {
                return defaultValue;
            }

            return GetSetting(name);
        }


        public string GetSetting(string name)
        {
            string key = name.ToLower();
            NameValuePair val;
            if (!_settingsDictionary.TryGetValue(key, out val))
            {
                return null;
            }

            return val.Val;
        }

        public bool GetSettingBool(string name, bool defaultValue)
        {
			if(!ContainsSetting(name))
			{
				return defaultValue;
			}
			return GetSettingBool(name);
        }

        public bool GetSettingBool(string name)
        {
            string s = GetSetting(name);
            if (s == null)
            {
                return false;
            }

            // An empty value counts as true, so a flag stored with a bare name is on. Only "false"
            // in any case and "0" read as false, while "no" or "off" read as true.
            if (s == "")
            {
                return true;
            }

            if (String.Compare(s, "false", true) == 0)
            {
                return false;
            }
			if (String.Compare(s, "0") == 0)
			{
				return false;
			}

            return true;
        }

        public int GetSettingInt(string name, int defaultValue)
        {
            if (!ContainsSetting(name))
            {
                return defaultValue;
            }

            return GetSettingInt(name);
        }

        public int GetSettingInt(string name)
        {
            string s = GetSetting(name);
            if (s == null)
            {
                return 0;
            }

            // TryParse leaves i at 0 on failure, so "abc" or "1.5" gives 0. This also happens
            // through the defaulted overload when the name exists.
            int i = 0;
			int.TryParse(s, out i);

            return i;
        }

        public bool ContainsSetting(string name)
        {
            string key = name.ToLower();
            return _settingsDictionary.ContainsKey(key);
        }

        [XmlIgnore]
        public List<NameValuePair> SettingsAsList
        {
            get
            {
                if (_settingsDictionary == null)
                {
                    return null;
                }

                // Values come out in the dictionary's enumeration order, not sorted by name.
                return _settingsDictionary.Select(x => x.Value).ToList();


            }
        }


        #region ICollection<NameValuePair> Members

        public void Add(NameValuePair item)
        {
            AddSetting(item.Name, item.Val);
        }

        public void Clear()
        {
            _settingsDictionary.Clear();
        }

        /// <summary>
        /// Matches by name only, so a pair with the same name but another value still counts as
        /// contained. Remove likewise deletes by name.
        /// </summary>
        public bool Contains(NameValuePair item)
        {
            return ContainsSetting(item.Name);
        }

        public void CopyTo(NameValuePair[] array, int arrayIndex)
        {
            // No space check is made. If array has fewer than arrayIndex + Count slots, the
            // indexer throws partway through the copy.
            int index = arrayIndex;
            foreach (NameValuePair item in _settingsDictionary.Values)
            {
                array[index++] = item;
            }
        }

        public Hashtable ToHashtable()
        {
            Hashtable h = new Hashtable();
            foreach (NameValuePair item in this)
            {
                // Keys use the stored names with their original casing, so lookups in the
                // Hashtable are case-sensitive even though lookups in this list are not.
                h[item.Name] = item.Val;
            }

            return h;
        }

        public void FromHashtable(Hashtable t)
        {
            // Existing settings are dropped first. Each key must be a string and each value
            // non-null, or the loop throws with the list already cleared.
            Clear();
            foreach (string key in t.Keys)
            {
                AddSetting(key, t[key].ToString());
            }
        }
        public int Count
        {
            get { return _settingsDictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(NameValuePair item)
        {
            return RemoveSetting(item.Name);
        }

        #endregion

        #region IEnumerable<NameValuePair> Members

        public IEnumerator<NameValuePair> GetEnumerator()
        {
            return _settingsDictionary.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _settingsDictionary.Values.GetEnumerator();
        }
		
        #endregion

        [XmlIgnore]
        Dictionary<string, NameValuePair> _settingsDictionary = new Dictionary<string, NameValuePair>();

    }
}
