using System;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;

namespace CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary
{
    /// <summary>
    /// Summary description for VariableData.
    /// </summary>
    public class VariableData
    {
        // Store the session information.
        private HybridDictionary valueMap;

        /// <summary>
        /// Initialize HybridDictionay.
        /// </summary>
        public VariableData()
        {
            valueMap = new HybridDictionary();
        }

        /// <summary>
        /// Return variable value.
        /// </summary>
        /// <param name="variableName">variable name</param>
        /// <returns>variable value</returns>
        public string GetValue(string variableName)
        {
            // A missing name gives null, and Convert.ToInt32 turns null into 0, so absent numeric
            // handler values read as 0.
            return (string)valueMap[variableName];
        }

        /// <summary>
        /// Set variable.
        /// </summary>
        /// <param name="variableName">variable name</param>
        /// <param name="value">variable value</param>
        public void SetValue(string variableName, string value)
        {
            // SetValue overwrites an existing name, while parseVariableData uses Add and throws on
            // a duplicate name.
            if (Exists(variableName))
            {
                valueMap[variableName] = value;
                return;
            }

            valueMap.Add(variableName, value);
        }

        /// <summary>
        /// Whether a variable exists.
        /// </summary>
        /// <param name="variableName">variable name</param>
        /// <returns>whether a variable exists.</returns>
        public bool Exists(string variableName)
        {
            return valueMap.Contains(variableName);
        }

        /// <summary>
        /// Parse variable data and save it.
        /// </summary>
        /// <param name="sessionXmlNode">variable data node.</param>
        /// <returns>true/false</returns>
        public bool parseVariableData(XmlNode sessionXmlNode)
        {
            foreach (XmlNode variableXmlNode in sessionXmlNode.ChildNodes)
            {
                // Every child node needs a "name" attribute; comment or text nodes, or a repeated
                // name, throw here and stop the rest of the parse.
                valueMap.Add(variableXmlNode.Attributes["name"].Value, variableXmlNode.InnerText);
            }

            return true;
        }

        /// <summary>
        /// Add session variable to the XmlDocument.
        /// </summary>
        /// <param name="xmlDoc">current XmlDocument</param>
        /// <param name="parent">XmlElement passed out as container</param>
        /// <param name="tag">a tag like "session" and so on</param>
        public void AddSessionDAtaToXmlTree(ref XmlDocument xmlDoc, ref XmlElement parent, string tag)
        {
            XmlElement sessionElement = xmlDoc.CreateElement(String.Empty, tag, String.Empty);

            parent.AppendChild(sessionElement);

            // HybridDictionary does not promise insertion order, so the order of the variables in
            // the output XML is not fixed.
            foreach (DictionaryEntry item in valueMap)
            {
                XmlElement variableElement = xmlDoc.CreateElement(String.Empty, "variable", String.Empty);
                variableElement.InnerText = item.Value.ToString();
                variableElement.SetAttribute("name", item.Key.ToString());
                sessionElement.AppendChild(variableElement);
            }
        }

        /// <summary>
        /// Look for a '%' symbol in the value string.
        /// </summary>
        /// <param name="value">raw value string</param>
        /// <param name="offset">offset to value array</param>
        /// <param name="delimeter1">left delimiter index</param>
        /// <param name="delimeter2">right delimiter index</param>
        /// <returns>true</returns>
        public bool FindVariable(ref string value, int offset, int delimeter1, int delimeter2)
        {

            char perCent = '%';
            value.IndexOf(perCent);
            return true;
        }
    }
}
