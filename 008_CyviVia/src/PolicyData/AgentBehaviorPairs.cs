using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PolicyData
{
    /// <summary>
    /// This class is used to retrieve AgentBehavior Pair settings
    /// </summary>
    public class AgentBehaviorPairs
    {
        /// <summary>
        /// Holds the name part only, not a full path; it is filled from defaults.txt when empty.
        /// </summary>
        private string AgentBehaviorFile { get; set; }

        private string AgentBehaviorsFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "vulscan"); }
        }

        /// <summary>
        /// Constructor will use "defaults.txt" file to determine which agent file to load
        /// </summary>
        public AgentBehaviorPairs() : this(string.Empty)
        {            
        }

        /// <summary>
        /// This constructor will default to agent behavior file file based on platform
        /// </summary>
        /// <param name="agentBehaviorFile">if empty will call GetDefaultAgentBehaviorFile() to obtain from the "defaults.txt" file</param>
        public AgentBehaviorPairs(string agentBehaviorFile)
        {
            AgentBehaviorFile = agentBehaviorFile;
            LoadAgentBehaviorPairs();
        }

        private XElement PairsElement { get;  set; }
        private XDocument XDoc { get; set; }

        private void LoadAgentBehaviorPairs()
        {
            // Any load or parse failure leaves PairsElement null, and every getter then falls back
            // to its default value.
            try
            {
                // Set the agent behavior file name if it's not provided based on the platform
                if (string.IsNullOrEmpty(AgentBehaviorFile))
                {
                    AgentBehaviorFile = GetDefaultAgentBehaviorFile();
                }

                // If no file to load return
                if (string.IsNullOrEmpty(AgentBehaviorFile))
                {
                    return;
                }                

                // The file name is built as AgentBehavior_<name>.xml under the vulscan folder, so
                // a defaults value of "server" loads AgentBehavior_server.xml.
                var agentBehaviorFilePath = Path.Combine(AgentBehaviorsFolder, "AgentBehavior_" + AgentBehaviorFile + ".xml");

                XDoc = XDocument.Load(agentBehaviorFilePath);

                // Get the "pairs" node
                PairsElement = XDoc.Descendants().FirstOrDefault(e => e.Name.ToString().Contains("pairs"));
            }
            catch (Exception ex)
            {                
            }
        }

        /// <summary>
        /// Get's a specific element string value out of agent behavior file
        /// </summary>
        /// <param name="searchPairName">name of pair element</param>
        /// <returns>empty on exception</returns>
        public string GetPairStringValue(string searchPairName, string defaultValue = "")
        {
            try
            {
                // The pair is found by an element whose text equals the name, and its value is the
                // next sibling element, so the name element must come directly before its value.
                var nameElem = PairsElement.Descendants().FirstOrDefault(element => element.Value == searchPairName);

                if (nameElem == null)
                {
                    return defaultValue;
                }

                // ElementAt(0) throws when no sibling follows; the catch turns that into the
                // default.
                return nameElem.ElementsAfterSelf().ElementAt(0).Value;
            }
            catch(Exception ex)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Get's integer value for pair, if trying to find a Boolean It will not work
        /// </summary>
        /// <param name="searchPairName"></param>
        /// <returns>-1 on exception</returns>
        public int GetPairIntegerValue(string searchPairName, int defaultValue = -1)
        {
            try
            {
                // The default here is not passed down, so a missing pair yields an empty string
                // and then this method's own default.
                var value = GetPairStringValue(searchPairName);

                if (string.IsNullOrEmpty(value))
                {
                    return defaultValue;
                }

                // Non-numeric text such as "true" throws and returns the default, which is why
                // Boolean pairs cannot be read this way.
                return Convert.ToInt32(value);
            }
            catch(Exception ex)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns Boolean
        /// </summary>
        /// <param name="searchPairName"></param>
        /// <returns>false on exception</returns>
        public bool GetPairBooleanValue(string searchPairName, bool defaultValue = false)
        {
            try
            {
                // A missing pair gives an empty string, which fails Convert.ToInt32 and so returns
                // the default.
                var val = GetPairStringValue(searchPairName).ToLower();

                if (val == "false")
                {
                    return false;
                }
                else if (val == "true")
                {
                    return true;
                }

                // if there is some other Boolean like value like 0 = false 1 = true
                if (Convert.ToInt32(val) > 0)
                {
                    return true;
                }
                else if (Convert.ToInt32(val) == 0)
                {
                    return false;
                }

                return defaultValue;
            }
            catch(Exception ex)
            {
                return defaultValue;
            }

        }

        /// <summary>
        /// Loads the "defaults.txt" file from C:\ProgramData\vulscan\defaults.txt
        /// and retrieves the line containing "agentbehavior"
        /// It returns the part after the "=" i.e. server
        /// </summary>
        private string GetDefaultAgentBehaviorFile()
        {
            try
            {
                var defaultsFile = Path.Combine(AgentBehaviorsFolder, "defaults.txt");

                if (!File.Exists(defaultsFile))
                {
                    return string.Empty;
                }

                // Load the text file
                string[] txtLines = File.ReadAllLines(defaultsFile);

                // Get the line that has the "agentbehavior" in the line
                var line = txtLines.FirstOrDefault(l => (l.Contains("agentbehavior")));

                if (string.IsNullOrEmpty(line))
                {
                    return string.Empty;
                }

                // Split by "=" get the part after that
                var pairValue = line.Split(new char[] { '=' })[1];

                // Remove blank spaces
                pairValue = pairValue.Trim();

                if (string.IsNullOrEmpty(pairValue))
                {
                    return string.Empty;
                }

                return pairValue;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }
    }
}
