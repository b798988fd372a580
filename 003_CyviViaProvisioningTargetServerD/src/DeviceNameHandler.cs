/*
 * Provisioning action that asks for a device name and writes the resolved name into the session's
 * ldHostname variable. parseActionData reads the timeout, default naming mode and optional
 * template from the action XML. doAction applies branding, fetches the mapped name and template
 * list from the provisioning web service and fills the form. It then either resolves the default
 * name silently when client UI is off, or shows the dialog and resolves the chosen name on OK.
 * Both web calls wrap a body element in a SOAP 1.2 envelope and post it through the native
 * wrapper, and GetDeviceNamingSequence is also called back by the resolver during resolution.
 */
using System;
using System.Security.Cryptography;
using System.Data;
using System.Xml;
using System.Windows;
using CyviVia.Provisioning.TargetServer.Common;
using CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary;
using System.Windows.Forms;
using System.Drawing;
using CyviVia.ClientRollingLog;

namespace CyviVia.Provisioning.TargetServer.DeviceNameHandler
{
    class DeviceNameHandler : ProvisionHandler
    {
        private int timeout;
        private DefaultType DefaultNameType;

        private String NameTemplate;

        public DeviceNameHandler() : base()
        {
            actionType = "DeviceNamePrompt";
            // parseActionData replaces this 300-second default with the action's timeout when it
            // runs.
            timeout = 300;
            RollingLog.LogPath = ".\\";
            NameTemplate = String.Empty;
        }

        public override void doAction()
        {
            DeviceNameForm form = new DeviceNameForm();

            if (null != sessionData)
            {
                RollingLog.Log("Checking for branding options.");
               
                // Branding values are optional; the colors go through ColorTranslator.FromHtml,
                // which takes forms such as #RRGGBB or named colors.
                if (!String.IsNullOrEmpty(sessionData.GetValue("_provBanner")))
                {
                    form.bannerPath = sessionData.GetValue("_provBanner");
                }

                if (!String.IsNullOrEmpty(sessionData.GetValue("_provBgColor")))
                {
                    form.BackColor = ColorTranslator.FromHtml(sessionData.GetValue("_provBgColor"));
                }

                if (!String.IsNullOrEmpty(sessionData.GetValue("_provFgColor")))
                {
                    form.ForeColor = ColorTranslator.FromHtml(sessionData.GetValue("_provFgColor"));
                }
            }

            RollingLog.Log("Retrieving device naming templates.");
            String MappedHostName;
            String DisplayMember;
            // Gives null and an empty display member when the service returns no template table;
            // the empty member disables template mode in the form.
            DataTable nameTemplates = GetDeviceNaming(out MappedHostName, out DisplayMember);
            form.comboNameTemplatesDisplayMemberName = DisplayMember;
            if (null != nameTemplates)
            {
                form.comboNameTemplatesDataSource = nameTemplates;
            }
            RollingLog.Log("Mapped device name: {0}.", MappedHostName);
            // The mapped and host names are set before DefaultNameType, which reads the mapped
            // name and triggers the handlers that copy these names into the text box.
            form.mappedHostName = MappedHostName;
            form.LDHostName = sessionData.GetValue("ldHostname");
            RollingLog.Log("LDHost Name: {0}.", form.LDHostName);
            form.NameTemplate = this.NameTemplate;
            form.varData = sessionData;

            form.DefaultNameType = DefaultNameType;

            RollingLog.Log("Checking if UI is allowed.");
            if (null != sessionData)
            {
                // Only the exact string "False" suppresses the dialog; any other value shows it.
                if (sessionData.GetValue("_ShowClientUI") == "False")
                {
                    RollingLog.Log("No UI allowed update with defaults from template.");
                    ClientDeviceNameResolver myResolver = new ClientDeviceNameResolver();
                    myResolver.varData = sessionData;
                    myResolver.myHandler = this;
                    // With no dialog, finalDeviceName is whatever DefaultNameType put in the text
                    // box, such as the host name or the default template.
                    string resolvedName = myResolver.resolveTemplate( form.finalDeviceName);
                    RollingLog.Log("Updating LDHostName variable with {0}", resolvedName);
                    sessionData.SetValue("ldHostname", resolvedName);
                    form.Dispose();
                    return;
                }

                // Starts the auto-accept timer; a timeout returns OK just as the OK button does.
                form.countdown = timeout;
                RollingLog.Log("Launching UI.");
                if (DialogResult.OK == form.ShowDialog())
                {
                    RollingLog.Log("User selected OK, or dialog timed out resolving name.");
                    ClientDeviceNameResolver myResolver = new ClientDeviceNameResolver();
                    myResolver.varData = sessionData;
                    myResolver.myHandler = this;
                    // A fresh non-preview resolver with this handler attached, so sequences come
                    // from GetDeviceNamingSequence rather than the form's preview counter.
                    string resolvedName = myResolver.resolveTemplate(form.finalDeviceName);

                    RollingLog.Log("Updating LDHostName variable with {0}", resolvedName);
                    sessionData.SetValue("ldHostname", resolvedName);
                }
                else
                {
                    // On Cancel, ldHostname keeps the value it had before the dialog.
                    RollingLog.Log("User cancelled, nothing to do.  Keeping last state of ldhostname.");
                } 
            }
            form.Dispose();
        }

        public override void parseActionData()
        {
            RollingLog.Log("Parsing ActionData.");
            // The timeout and default elements must be present and valid here; the mode name is
            // matched ignoring case.
            timeout = System.Convert.ToInt32(actionXMLNode["timeout"].InnerText);
            RollingLog.Log("Timeout: {0}", timeout.ToString());
            DefaultNameType = (DefaultType)Enum.Parse(typeof(DefaultType), actionXMLNode["default"].InnerText, true);
            RollingLog.Log("DefaultNameType: {0}", DefaultNameType.ToString());
            if(null != actionXMLNode["nameTemplate"])
            {
                NameTemplate = actionXMLNode["nameTemplate"].InnerText;
                // Each * becomes %, so PC-*** becomes PC-%%%.
                NameTemplate = NameTemplate.Replace("*","%");
            }

            RollingLog.Log("Default NameTemplate: {0}", NameTemplate.ToString());
        }


        private string CallProvisioningWebService(string sBodyXml)
        {
            // Name of the calling method, used only to label the failure log entry.
            string CallerName = (new System.Diagnostics.StackTrace()).GetFrame(1).GetMethod().Name;

            String response = string.Empty;
            // The body XML is spliced in as text, so it must already be well-formed.
            String txbody = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">\r\n  <soap12:Body>\r\n" + sBodyXml + "\r\n  </soap12:Body>\r\n</soap12:Envelope>\r\n");

            // get core name
            string sCore = CoreInfo.GetCoreName();
            try
            {
                // If the call throws, response stays empty, which both callers treat as a failed
                // call.
                int retVal = ProxyhostLibWrapperUnmanaged.PostToCoreWrapper (sCore,
                                                                             txbody,
                                                                            "text/xml; charset=utf-8",
                                                                            "/CyviVia/ManagementSuite/Core/ProvisioningWebService/WebService.asmx",
                                                                            "",
                                                                            "",
                                                                            true,
                                                                            out response);
            }
            catch (Exception e)
            {
                RollingLog.Log("{0} called CallProvisioningWebService - Exception calling ProxyhostLibWrapperUnmanaged: {1}", CallerName, e.ToString());
            }

            return response;
        }

        ///<summary>
        ///    Returns a datatable containing all matching device naming values
        ///    return a string containing the Mapped Device Name value that is calculated from the asset inventory using hte naming templates
        /// DataMemberName will be the name of the Column containing all display values
        ///</summary>

        protected DataTable GetDeviceNaming(out String MappedDeviceName, out String DataMemberName)
        {
            //Make Web service call to get values
            XmlDocument wsResponseXML = new XmlDocument();

            //Build Soap Envelope
            XmlDocument wsEnvelopeXML = new XmlDocument();
            // Builds GetDeviceNaming with computerIdn and taskIdn children. InnerXml serializes
            // just this element, with no XML declaration, for splicing into the envelope.
            XmlElement ndMain = wsEnvelopeXML.CreateElement("GetDeviceNaming");
            ndMain.SetAttribute("xmlns", "http://tempuri.org/");
            wsEnvelopeXML.AppendChild(ndMain);
            //Add parameters--------------------------------------------------
            XmlElement ndID = wsEnvelopeXML.CreateElement("computerIdn");
            ndID.InnerXml = computerId.ToString();
            ndMain.AppendChild(ndID);

            XmlElement ndTaskID = wsEnvelopeXML.CreateElement("taskIdn");
            ndTaskID.InnerXml = ldTaskIdn.ToString();
            ndMain.AppendChild(ndTaskID);
            //------------------------------------------------------------------
            // Lets Call the Web Service
            string sResponse = string.Empty;
            sResponse = CallProvisioningWebService(wsEnvelopeXML.InnerXml);
            if (string.IsNullOrEmpty(sResponse))
            {
                RollingLog.Log("GetDeviceNaming - Error for response XML");
            }
            else
            {
                try
                {
                    // Need to parse body content out of the retuend envelope
                    XmlDocument xmlDocAll = new XmlDocument();
                    xmlDocAll.LoadXml(sResponse);
                    // The body is found by the literal name soap:Body. A reply without it leaves
                    // wsResponseXML empty, and the failure is logged by the catch below.
                    XmlNodeList xmlNodeListBody = xmlDocAll.GetElementsByTagName("soap:Body");
                    wsResponseXML.LoadXml(xmlNodeListBody[0].InnerXml);
                }
                catch (Exception e)
                {
                    RollingLog.Log("GetDeviceNaming - Exception parsing response body: " + e.ToString());
                }
            }
            //read the returned information into a dataset
            DataSet outputDataSet = new DataSet();
            // With no parsed body, the data set has no tables: no mapped name and no templates.
            XmlNodeReader wsReader = new XmlNodeReader(wsResponseXML);
            // DataSet infers its tables from the body's element structure.
            outputDataSet.ReadXml(wsReader);
            //inspect the returned dataset to get the calculated mapped name and all valid template values
            MappedDeviceName = outputDataSet.Tables.Count == 0 ? String.Empty : outputDataSet.Tables[0].Rows[0]["MappedDeviceName"].ToString();
            DataTable result;
            if (outputDataSet.Tables.Count == 3)
            {
                result = outputDataSet.Tables[2];
                DataMemberName = outputDataSet.Tables[2].Columns[0].ColumnName;
            }
            else if (outputDataSet.Tables.Count == 2)
            {
                result = outputDataSet.Tables[1];
                DataMemberName = outputDataSet.Tables[1].Columns[0].ColumnName;
            }
            else
            {
                DataMemberName = String.Empty;
                // Any other table count means no template list.
                return null;
            }
            return result;
        }

        /// <summary>
        /// Returns the server's sequence for the template, or -1 when the response is empty or its
        /// body can't be parsed.
        /// </summary>
        public int GetDeviceNamingSequence(String NameTemplate)
        {
            //Make Web service call to get values
            XmlDocument wsResponseXML = new XmlDocument();

            //Build Soap Envelope
            XmlDocument wsEnvelopeXML = new XmlDocument();
            XmlElement ndMain = wsEnvelopeXML.CreateElement("GetDeviceNamingSequence");
            ndMain.SetAttribute("xmlns", "http://tempuri.org/");
            wsEnvelopeXML.AppendChild(ndMain);
            //Add parameters--------------------------------------------------
            XmlElement ndID = wsEnvelopeXML.CreateElement("computerIdn");
            ndID.InnerXml = computerId.ToString();
            ndMain.AppendChild(ndID);

            XmlElement ndTaskID = wsEnvelopeXML.CreateElement("taskIdn");
            ndTaskID.InnerXml = ldTaskIdn.ToString();
            ndMain.AppendChild(ndTaskID);

            XmlElement ndNameTemplate = wsEnvelopeXML.CreateElement("nameTemplate");
            // The template is assigned as InnerXml, so it is parsed as markup, not escaped as
            // text.
            ndNameTemplate.InnerXml = NameTemplate;
            ndMain.AppendChild(ndNameTemplate);
            //------------------------------------------------------------------
            // Lets Call the Web Service
            string sResponse = string.Empty;
            sResponse = CallProvisioningWebService(wsEnvelopeXML.InnerXml);
            if (string.IsNullOrEmpty(sResponse))
            {
                RollingLog.Log("GetDeviceNamingSequence - Error for response XML");
                return (-1);
            }
            else
            {
                try
                {
                    // Need to parse body content out of the retuend envelope
                    XmlDocument xmlDocAll = new XmlDocument();
                    xmlDocAll.LoadXml(sResponse);
                    XmlNodeList xmlNodeListBody = xmlDocAll.GetElementsByTagName("soap:Body");
                    wsResponseXML.LoadXml(xmlNodeListBody[0].InnerXml);
                }
                catch (Exception e)
                {
                    RollingLog.Log("GetDeviceNamingSequence - Exception parsing response body: " + e.ToString());
                    return (-1); // Sequence start with 1
                }
            }

            DataSet ds = new DataSet();
            XmlNodeReader nodeReader = new XmlNodeReader(wsResponseXML);
            ds.ReadXml(nodeReader);

            // The sequence is read from the result column in the first row of the first inferred
            // table.
            return System.Convert.ToInt32(ds.Tables[0].Rows[0]["GetDeviceNamingSequenceResult"]);
        }
    }
}
