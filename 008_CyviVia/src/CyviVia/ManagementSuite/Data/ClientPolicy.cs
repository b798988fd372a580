/*
 * Bundles a policy's CPolicyInfo and CRunInfo with the file it came from, and moves the whole
 * object to and from XML text or a file; reading goes through PolicySerialization and writing
 * through its own ToString.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// This class holds all the specifics about policy.
    /// </summary>
    public class ClientPolicy
    {
        private CPolicyInfo _policyInfo;

        public CPolicyInfo PolicyInfo
        {
            get
            {
                // Created on first read, so readers never get null; setting null only makes the
                // next read create a fresh one.
                if (_policyInfo == null)
                    _policyInfo = new CPolicyInfo();
                return _policyInfo;

            }
            set { _policyInfo = value; }
        }

        private CRunInfo _runInfo;

        public CRunInfo RunInfo
        {
            get
            {
                if (_runInfo == null)
                    _runInfo = new CRunInfo();
                return _runInfo;
            }

            set { _runInfo = value; }
        }
        public string AssociatedPolicyFile { get; set; }

        /// <summary>
        /// This converts this class into an XML format string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            try
            {
                // Builds a new serializer on each call, and any failure gives an empty string
                // instead of an exception. UTF8StringWriter makes the XML declaration say utf-8.
                XmlSerializer xSer = new XmlSerializer(typeof(ClientPolicy));
                using (StringWriter writer = new UTF8StringWriter())
                {
                    xSer.Serialize(writer, this);
                    return writer.GetStringBuilder().ToString();
                }
            }
            catch (Exception) { }
            return String.Empty;
        }

        /// <summary>
        /// This generates a policy object from XML data.
        /// </summary>
        /// <param name="policy"></param>
        public static ClientPolicy FromString(string policy)
        {
            return PolicySerialization.FromString<ClientPolicy>(policy);
        }

        /// <summary>
        /// May first rewrite the file on disk as UTF-8 through PolicyFileHelper; a missing file
        /// gives null.
        /// </summary>
        public static ClientPolicy FromFile(string file)
        {
            return PolicySerialization.FromFile<ClientPolicy>(file);
        }
    }
}
