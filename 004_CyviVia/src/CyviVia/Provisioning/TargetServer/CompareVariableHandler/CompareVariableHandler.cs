/*
 * Runs one provisioning action that reads a named variable and tests its value against one or two
 * configured values. parseActionData fills the fields from the action's XML. doAction then takes
 * the value from session data, or from a ResolveVariable SOAP call to the core when real-time
 * lookup is on, passes it to Compare and records the outcome. CallProvisioningWebService wraps a
 * body in a SOAP 1.2 envelope and sends it through the native wrapper, and DoRealTimeLookup builds
 * that body and unwraps the reply. setSessionData lets a caller seed variables before calling
 * doAction when no action XML is used.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using CyviVia.ClientRollingLog;
using CyviVia.Provisioning.TargetServer.Common;
using CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary;


namespace CyviVia.Provisioning.TargetServer.CompareVariableHandler
{
    public class CompareVariableHandler : ProvisionHandlerLibrary.ProvisionHandler
    {
        public string CompareValue1;

        private string _CompareValue2;

        public string CompareValue2
        {
            get => _CompareValue2;
            set
            {
                _CompareValue2 = value;
                // Recording that a value was assigned, even a null one, is what lets Between run;
                // a handler whose compareValue2 was never read leaves this false.
                CompareValue2Set = true;
            }
        }

        private bool CompareValue2Set;

        public string CompareVariable;

        public string Operation;

        private string VariableIdn = String.Empty;
        /// <summary>
        /// Set only by parseActionData; when true, doAction replaces the session value with the
        /// core's answer.
        /// </summary>
        private bool RealTimeLookup = false;


        public CompareVariableHandler()
        {
            actionType = "Compare_Variable";
            CyviVia.ClientRollingLog.RollingLog.LogPath = ".\\";
        }

        /// <summary>
        /// Maps an operation name to the symbol shown in the saved output; names without a symbol,
        /// such as Contains, come back unchanged.
        /// </summary>
        private string getOperatorSymbol(string OperationString)
        {
            switch (OperationString)
            {
                case "EqualTo":
                    return "=";
                case "GreaterThan":
                    return ">";
                case "LessThan":
                    return "<";
                case "Between":
                    return "<>";
            }
            return OperationString;
        }
        /// <summary>
        /// Returns true only when the operation's test passes; an unrecognised or null Operation,
        /// or an operand that will not convert, falls through to false. Exceptions raised here,
        /// such as Contains on a null value, propagate to doAction, which counts them as a failed
        /// comparison.
        /// </summary>
        public bool Compare(string value)
        {
            bool compareSucceded = false;
            switch (Operation)
            {
                case "EqualTo":
                    CyviVia.ClientRollingLog.RollingLog.Log("Comparing variable {0} ({1}) = {2}", CompareVariable, value,
                        CompareValue1);
                    // Exact, case-sensitive string equality, so "042" does not equal "42".
                    if (value == CompareValue1)
                    {
                        compareSucceded = true;
                    }
                    break;
                case "Contains":
                    CyviVia.ClientRollingLog.RollingLog.Log("Comparing variable {0} ({1}) Contains {2}", CompareVariable, value,
                        CompareValue1);
                    // Case-insensitive substring test: "WinServer" contains "server" is true.
                    compareSucceded = value.ToLower().Contains(CompareValue1.ToLower());
                    break;
                case "GreaterThan":
                    CyviVia.ClientRollingLog.RollingLog.Log("Comparing variable {0} ({1}) > {2}", CompareVariable, value,
                        CompareValue1);
                    // Each operand is converted on its own first so the log says which one failed;
                    // Convert.ToInt32 turns null into 0 and throws for text such as "4.5" or
                    // values outside the Int32 range. The break inside the catch leaves the switch
                    // with the result still false.
                    try
                    {
                        Convert.ToInt32(value);
                    }
                    catch
                    {
                        CyviVia.ClientRollingLog.RollingLog.Log("Not able to convert variable {0} ({1}) to an integer.", CompareVariable, value);
                        break;
                    }
                    try
                    {
                        Convert.ToInt32(CompareValue1);
                    }
                    catch
                    {
                        CyviVia.ClientRollingLog.RollingLog.Log("Not able to convert {0} to an integer.", CompareValue1);
                        break;
                    }
                    // With value "10" and CompareValue1 "7", 10 > 7, so the result is true.
                    if (Convert.ToInt32(value) > Convert.ToInt32(CompareValue1))
                    {
                        compareSucceded = true;
                    }
                    break;
                case "LessThan":
                    CyviVia.ClientRollingLog.RollingLog.Log("Comparing variable {0} ({1}) < {2}", CompareVariable, value,
                        CompareValue1);
                    try
                    {
                        Convert.ToInt32(value);
                    }
                    catch
                    {
                        CyviVia.ClientRollingLog.RollingLog.Log("Not able to convert variable {0} ({1}) to an integer.", CompareVariable, value);
                        break;
                    }
                    try
                    {
                        Convert.ToInt32(CompareValue1);
                    }
                    catch
                    {
                        CyviVia.ClientRollingLog.RollingLog.Log("Not able to convert {0} to an integer.", CompareValue1);
                        break;
                    }
                    if (Convert.ToInt32(value) < Convert.ToInt32(CompareValue1))
                    {
                        compareSucceded = true;
                    }
                    break;
                case "Between":
                    CyviVia.ClientRollingLog.RollingLog.Log("Comparing variable {0} ({1}) is between {2} and {3}",
                        CompareVariable, value, CompareValue1, CompareValue2);
                    // Without a second value the Between test is skipped and the result stays
                    // false.
                    if (CompareValue2Set)
                    {
                        try
                        {
                            Convert.ToInt32(value);
                        }
                        catch
                        {
                            CyviVia.ClientRollingLog.RollingLog.Log("Not able to convert variable {0} ({1}) to an integer.", CompareVariable, value);
                            break;
                        }
                        try
                        {
                            Convert.ToInt32(CompareValue1);
                        }
                        catch
                        {
                            CyviVia.ClientRollingLog.RollingLog.Log("Not able to convert {0} to an integer.", CompareValue1);
                            break;
                        }
                        try
                        {
                            Convert.ToInt32(CompareValue2);
                        }
                        catch
                        {
                            CyviVia.ClientRollingLog.RollingLog.Log("Not able to convert {0} to an integer.", CompareValue2);
                            break;
                        }
                        // Strictly between the two bounds, in either order: with bounds 10 and 20,
                        // or 20 and 10, the value 15 passes, while 10 and 20 themselves fail.
                        if ((Convert.ToInt32(value) > Convert.ToInt32(CompareValue1))
                            && (Convert.ToInt32(value) < Convert.ToInt32(CompareValue2))
                            || (Convert.ToInt32(value) > Convert.ToInt32(CompareValue2))
                            && (Convert.ToInt32(value) < Convert.ToInt32(CompareValue1)))
                        {
                            compareSucceded = true;
                        }
                    }
                    break;
            }
            return compareSucceded;
        }

        /// <summary>
        /// Sends the body to the core's provisioning web service and returns the raw reply; an
        /// exception from the native call is logged and yields an empty string, which callers treat
        /// as no response.
        /// </summary>
        private string CallProvisioningWebService(string sBodyXml)
        {
            string sResponse = string.Empty;
            // Get the name of the calling method and log that for debugging
            StackTrace st = new StackTrace();
            // Frame 1 is the method that called this one; its name is used only in the log
            // message.
            StackFrame sf = st.GetFrame(1);
            string callingMethodName = sf.GetMethod().Name;

            // sBodyXml is spliced in as markup, so it must already be well-formed XML for the
            // envelope to parse.
            string sSoap = string.Format(@"<?xml version=""1.0"" encoding=""utf-8""?>
<soap12:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap12=""http://www.w3.org/2003/05/soap-envelope"">
  <soap12:Body>
" + sBodyXml + @"
  </soap12:Body>
</soap12:Envelope>
");
            string sCoreName = CoreInfo.GetCoreName();
            try
            {
                // POST to wrapper
                int retval = ProxyhostLibWrapperUnmanaged.PostToCoreWrapper(
                    sCoreName,
                    sSoap,
                    "text/xml; charset=utf-8",
                    "/CyviVia/ManagementSuite/Core/ProvisioningWebService/WebService.asmx", // URL
                    "", // Headers
                    "",      // values
                    true, // Direct Only: Essentially NO Proxy appears in header
                    out sResponse);
            }
            catch (Exception ex)
            {
                RollingLog.Log("{0} called CallProvisioningWebService - Exception calling ProxyhostLibWrapperUnmanaged: {1}", callingMethodName, ex.ToString());
            }
            return sResponse;
        }

        /// <summary>
        /// Asks the core to resolve this action's variable, identified by computer, task and action
        /// IDs, and returns the resolved text. Every failure path (no reply, an unparsable reply, a
        /// missing result element) yields an empty string, which Compare then tests like any other
        /// value.
        /// </summary>
        private string DoRealTimeLookup()
        {
            XmlDocument response = new XmlDocument();
            XmlDocument tmpRequest = new XmlDocument();
            XmlElement tmpRootElement = tmpRequest.CreateElement("ResolveVariable");
            tmpRootElement.SetAttribute("xmlns", "http://tempuri.org/");
            tmpRequest.AppendChild(tmpRootElement);
            XmlElement tmpComputerId = tmpRequest.CreateElement("computerId");
            // computerId, ldTaskIdn and actionId come from the base handler.
            tmpComputerId.InnerXml = this.computerId.ToString();
            tmpRootElement.AppendChild(tmpComputerId);
            XmlElement tmpTaskId = tmpRequest.CreateElement("taskId");
            tmpTaskId.InnerXml = this.ldTaskIdn.ToString();
            tmpRootElement.AppendChild(tmpTaskId);
            XmlElement tmpActionId = tmpRequest.CreateElement("actionId");
            tmpActionId.InnerXml = this.actionId.ToString();
            tmpRootElement.AppendChild(tmpActionId);

            string sResponse = string.Empty;
            // InnerXml of the whole document is the ResolveVariable element with its children.
            sResponse = CallProvisioningWebService(tmpRequest.InnerXml);

            if (string.IsNullOrEmpty(sResponse))
            {
                CyviVia.ClientRollingLog.RollingLog.Log("ResolveVariable - Error for response XML");
                return string.Empty;
            }
            else // Non-empty value returned from POST. Need this in try block for exceptions on string manipulation/parsing
            {
                try
                {
                    // Need to parse the response here.
                    XmlDocument tmpResponse = new XmlDocument();
                    tmpResponse.LoadXml(sResponse);
                    // Select AND strip out XML for envelope, leaving just results
                    // All other handlers ignore the body parent class wrapper, so need this too
                    XmlNodeList tmpBody = tmpResponse.GetElementsByTagName("soap:Body");
                    // Matches the element by its qualified name, so the reply must use the soap
                    // prefix; if nothing matches, indexing gives null and the catch below returns
                    // empty.
                    response.LoadXml(tmpBody[0].InnerXml);
                }
                catch (Exception ex)
                {
                    CyviVia.ClientRollingLog.RollingLog.Log("ResolveVariable - Exception parsing response body: " + ex.ToString());
                    return string.Empty;
                }
            }

            // Parsed as it came: Value gives the result's text with its entities (&amp;, &lt;) decoded once.
            XDocument document = XDocument.Parse(response.OuterXml);
            XNamespace ns = "http://tempuri.org/";
            string tmpResult = string.Empty;
            try
            {
                // A missing response or result element makes Element return null, so the chained
                // call throws and the result falls back to empty.
                tmpResult = document.Element(ns + "ResolveVariableResponse").Element(ns + "ResolveVariableResult").Value;
            }
            catch (Exception)
            {
                tmpResult = string.Empty;
            }
            return tmpResult;
        }


        /// <summary>
        /// Gets the value, compares it and records the result. The response status is set to failed
        /// only on a false result, and saveOutput always receives 1 or 0 along with a readable
        /// summary.
        /// </summary>
        public override void doAction()
        {
            CyviVia.ClientRollingLog.RollingLog.Log("Starting comparison of variables.");
            string value = sessionData.GetValue(CompareVariable);
            bool compareSucceded = false;

            // The lookup replaces the session value rather than adding to it; an empty lookup
            // result is still compared.
            if (RealTimeLookup)
            {
                CyviVia.ClientRollingLog.RollingLog.Log("Performing realtime lookup for variable.");
                value = DoRealTimeLookup();
            }

            // Any exception from Compare leaves compareSucceded false, so it counts as a failed
            // comparison.
            try
            {
                compareSucceded = Compare(value);
            }
            catch (Exception ex)
            {
                CyviVia.ClientRollingLog.RollingLog.Log("Comparison operation failed: {0}", ex.Message);
            }
            if (compareSucceded == false)
            {
                this.response.Status(ProvisionCodes.PROVISION_STATUS_FAILED);
                CyviVia.ClientRollingLog.RollingLog.Log("Comparison operation failed.");
            }
            else
            {
                CyviVia.ClientRollingLog.RollingLog.Log("Comparison operation succeeded.");
            }
            // For CompareVariable "Age", value "42", GreaterThan and CompareValue1 "40" with no
            // second value, the text is "Variable Age - (42) > 40  = True"; the unset second value
            // leaves an empty gap.
            this.response.saveOutput(Convert.ToInt32(compareSucceded),
                string.Format("Variable {0} - ({1}) {2} {3} {4} = {5}",
                    CompareVariable, value, getOperatorSymbol(this.Operation), this.CompareValue1, this.CompareValue2,
                    compareSucceded.ToString()));


        }

        /// <summary>
        /// Reads fields from the action XML in order. A missing element makes the indexer return
        /// null and InnerText throw, so every field after it in this block keeps its previous
        /// value.
        /// </summary>
        public override void parseActionData()
        {
            try
            {
                this.CompareVariable = this.actionXMLNode["compareVariable"].InnerText;
                this.CompareValue1 = this.actionXMLNode["compareValue1"].InnerText;
                this.Operation = this.actionXMLNode["operation"].InnerText;
                // Only the exact text "True" enables lookup; "true" or "1" leave it off.
                if (this.actionXMLNode["realTimeLookup"].InnerText == "True")
                {
                    RealTimeLookup = true;
                }
                this.VariableIdn = this.actionXMLNode["variableIdn"].InnerText;
            }
            catch (Exception)
            {
                CyviVia.ClientRollingLog.RollingLog.Log("Could not parse action data");
            }
            // Kept in its own try so that an absent compareValue2, normal for one-value
            // operations, does not disturb the fields above; only a successful read sets the
            // Between flag.
            try
            {
                this.CompareValue2 = this.actionXMLNode["compareValue2"].InnerText;
            }
            catch (Exception)
            {
                // Only operations that need a second value need to log this.
                if (Operation == "Between")
                {
                    CyviVia.ClientRollingLog.RollingLog.Log("Missing second comparison value for Between operation");
                }
            }
        }


        /// <summary>
        /// Creates the variable store on first use, so a handler run without action data can still
        /// be given test values.
        /// </summary>
        public void setSessionData(string variableName, string value)
        {
            if (this.sessionData == null)
            {
                this.sessionData = new ProvisionHandlerLibrary.VariableData();
            }
            this.sessionData.SetValue(variableName, value);
        }
    }
}
